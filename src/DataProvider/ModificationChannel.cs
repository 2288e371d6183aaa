namespace DataProvider
{
    /// <summary>
    /// Stores and synchronizes a batch of modification commands for a table and performs the syncronization.
    /// </summary>
    internal class ModificationChannel
    {
        // Table name for this modification.
        private string tableName;

        // Temporary table name for this modification.
        private string tempTableName;

        // Modification type (1 - Insert, 2 - Update, 3 - Delete).
        private int type;

        // HashMap of column name (uppercase):(column name).
        private TypedHashtable<string, string> columnNames = new TypedHashtable<string, string>();

        // Related columns list.
        private ExpressionList<string> columns = new ExpressionList<string>();

        // Count of queries (for resultCount).
        private int queryCount = 0;

        // Channel ModQuery collection.
        private ExpressionList<BatchEntry> queries = new ExpressionList<BatchEntry>();

        /// <summary>
        /// Creates a new channel for the given table, temporary table and modification type.
        /// </summary>
        public ModificationChannel(string table, string tempTable, int queryType)
        {
            tableName = table;
            tempTableName = tempTable;
            type = queryType;
        }

        /// <summary>
        /// Appends a ModQuery for this channel.
        /// </summary>
        public void AddQuery(BatchEntry query)
        {
            queries.Add(query);
        }

        /// <summary>
        /// Gets the channel key for this modification query.
        /// </summary>
        public string GetKey()
        {
            // The key is the upper-cased temp table name. Since that name carries the type,
            // inserts and updates on one table get separate channels.
            string lower = tempTableName;

            string upper = lower.ToUpper();

            return upper;
        }

        /// <summary>
        /// Gets the temporary table name.
        /// </summary>
        public string GetTempTableName()
        {
            string name = tempTableName;
            return name;
        }

        /// <summary>
        /// Gets the query type (1 - Insert, 2 - Update or 3 - Delete).
        /// </summary>
        public int GetQueryType()
        {
            int queryType = type;
            return queryType;
        }

        /// <summary>
        /// Appends a column to this channel.
        /// </summary>
        public void AddColumn(string name)
        {
            // Duplicates are detected ignoring case. The first spelling is kept, in order of first
            // appearance.
            string n = name.ToUpper();

            if (!columnNames.ContainsKey(n))
            {
                columnNames.Put(n, name);

                // Also add to the list.
                columns.Add(name);
            }
        }

        /// <summary>
        /// Increments the count of the queries.
        /// </summary>
        public void IncrementQueryCount()
        {
            queryCount++;
        }

        /// <summary>
        /// Builds a SQL query depending on the type of the channel.
        /// </summary>
        public string BuildQuery()
        {
            SqlTextBuilder cols = new SqlTextBuilder();

            // Columns Id and Name give "[Id], [Name]".
            int i = 0;

            while (i < columns.GetCount())
            {
                if (cols.GetLength() > 0)
                {
                    cols.Append(", ");
                }

                cols.Append("[").Append(columns.GetItem(i)).Append("]");

                i++;
            }

            string query;

            // For table Orders, type 1 and columns Id and Name, this gives "INSERT INTO [Orders]
            // ([Id], [Name]) SELECT [Id], [Name] FROM [Orders_1#Temp]".
            if (type == 1)
            {
                // Inserts into the real_table all the rows of the temp table.
                SqlTextBuilder q = new SqlTextBuilder();

                q.Append("INSERT INTO [").Append(tableName).Append("] (").Append(cols.ToString()).Append(") ");
                q.Append("SELECT ").Append(cols.ToString()).Append(" FROM [").Append(tempTableName).Append("]");

                query = q.ToString();
            }
            else if (type == 2)
            {
                // Updates the real_table with the rows of the temp table.
                SqlTextBuilder q = new SqlTextBuilder();

                q.Append("UPDATE [").Append(tableName).Append("] (").Append(cols.ToString()).Append(") ");
                q.Append("SELECT ").Append(cols.ToString()).Append(" FROM [").Append(tempTableName).Append("]");

                query = q.ToString();
            }
            else if (type == 3)
            {
                // Deletes the data in the temp table from the real table.
                SqlTextBuilder q = new SqlTextBuilder();

                q.Append("DELETE FROM [").Append(tableName).Append("] ");
                q.Append("WHERE EXISTS SELECT ").Append(cols.ToString()).Append(" FROM [").Append(tempTableName).Append("]");

                query = q.ToString();
            }
            else
            {
                // Any type other than 1, 2 or 3 throws.
                throw new System.Exception(ErrorFactory3.Format("Invalid query [{0}].", tableName));
            }

            return query;
        }

        /// <summary>
        /// Returns the queries of this channel.
        /// </summary>
        public BatchEntry[] GetQueries()
        {
            // Entries stay in the order added. SyncChannels pairs entry i with result row i.
            BatchEntry[] result = queries.ToTypedArray(typeof(BatchEntry));

            return result;
        }
    }
}
