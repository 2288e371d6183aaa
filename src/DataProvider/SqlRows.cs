/*
 * Turns row changes into parameterized SQL text. Each SqlSyncBuilder holds a table name and two
 * column-to-value maps, one for the row's before state and one for its after state. BuildCommand
 * picks DELETE, INSERT or UPDATE by which of those maps have entries, or builds an insert into the
 * table's "#Temp" counterpart when the before flag is set. SyncBlock keeps builders in order and
 * checks whether their set-based statements from BuildUpdateOrDelete all match. Parameter names
 * come from the running size of parameterMap, so successive calls on one builder keep numbering
 * onward instead of restarting.
 */
using System;

namespace DataProvider {
    /// <summary>
    /// Ordered collection of SqlSyncBuilder instances created through AddCommand.
    /// </summary>
    class SyncBlock {
        public int GetCount() {
            return commands.GetCount();
        }

        public SqlSyncBuilder GetCommand(int i) {
            return commands.GetItem(i);
        }

        /// <summary>
        /// The new builder is stored before it is returned, so the caller fills its table name and
        /// value maps in place afterwards.
        /// </summary>
        public SqlSyncBuilder AddCommand() {
            SqlSyncBuilder rc = new SqlSyncBuilder();
            commands.Add(rc);
            return rc;
        }

        /// <summary>
        /// Compares each adjacent pair's BuildUpdateOrDelete text with ValueHelper.EqualsIgnoreCase
        /// and returns false at the first mismatch. With zero or one command the loop never runs
        /// and the result is true.
        /// </summary>
        public bool IsConsistent() {
            int i = 0;
            while (i < commands.GetCount() - 1) {
                if (!ValueHelper.EqualsIgnoreCase(commands.GetItem(i).BuildUpdateOrDelete(),
                                   commands.GetItem(i + 1).BuildUpdateOrDelete())) {
                    return false;
                }
                i++;
            }
            return true;
        }
        private ExpressionList<SqlSyncBuilder> commands = new ExpressionList<SqlSyncBuilder>();
        public SqlSyncBuilder pendingCommand = null;
    }

    class SqlSyncBuilder {
        /// <summary>
        /// Both maps empty throws. With beforeFlag set, it inserts into the temp table the after
        /// values if any exist, else the before values. Otherwise no after values gives DELETE,
        /// after values only gives INSERT, and both gives UPDATE. Each call adds entries to
        /// parameterMap.
        /// </summary>
        public string BuildCommand(bool beforeFlag) {
            string rc;
            if (afterValues.GetCount() == 0 && beforeValues.GetCount() == 0) {
                throw new System.Exception(
                    "Unable to execute the command." +
                    " Either 'after' or 'before' element must be presented.");
            }
            if (afterValues.GetCount() == 0) {
                if (beforeFlag) {
                    rc = BuildTempInsert(false);
                }
                else {
                    rc = BuildDelete();
                }
            }
            else { // has <after> rows.
                if (beforeFlag) {
                    rc = BuildTempInsert(true);
                }
                else {
                    if (beforeValues.GetCount() == 0) {
                        rc = BuildInsert();
                    }
                    else {
                        rc = BuildUpdate();
                    }
                }
            }
            return rc;
        }

        /// <summary>
        /// Builds a statement against the "#Temp" table that uses no parameters. The bracketed
        /// column list comes from the after keys when there are any, else from the before keys. The
        /// statement kind follows the same empty or non-empty rules as BuildCommand; for after keys
        /// a and b the list is "[a],[b]".
        /// </summary>
        public string BuildUpdateOrDelete() {
            SqlTextBuilder b = new SqlTextBuilder();
            NodeEnumerator iterator;
            if (afterValues.GetCount() == 0) {
                iterator = beforeValues.GetKeys();
            }
            else {
                iterator = afterValues.GetKeys();
            }
            SqlTextBuilder b2 = new SqlTextBuilder();
            while (iterator.MoveNext()) {
                if (b2.GetLength() > 0) {
                    b2.Append(",");
                }
                string key = (string) iterator.GetCurrent();
                b2.Append("[").Append(EscapeIdentifier(Unquote(key))).Append("]");
            }
            if (afterValues.GetCount() == 0) {
                b.Append("DELETE FROM ").Append(tableName).Append(" WHERE EXISTS SELECT ");
                b.Append(b2.ToString()).Append(" FROM ").Append(tableName).Append("#Temp");
            }
            else if (beforeValues.GetCount() == 0) {
                b.Append("INSERT INTO ").Append(tableName).Append(" (").Append(b2.ToString()).Append(" ) SELECT ");
                b.Append(b2.ToString()).Append(" FROM ").Append(tableName).Append("#Temp");
            }
            else {
                b.Append("UPDATE ").Append(tableName).Append(" (").Append(b2.ToString()).Append(" ) SELECT ");
                b.Append(b2.ToString()).Append(" FROM ").Append(tableName).Append("#Temp");
            }
            return b.ToString();
        }

        private string BuildUpdate() {
            string parml = BuildWhereClause();
            SqlTextBuilder b = new SqlTextBuilder();
            NodeEnumerator iterator = afterValues.GetKeys();
            while (iterator.MoveNext()) {
                string key = (string) iterator.GetCurrent();
                // Columns whose after value equals the before value are left out of SET.
                if (beforeValues.ContainsKey(key)) {
                    if (beforeValues.Get(key).Equals(afterValues.Get(key))) {
                        continue;
                    }
                }
                if (b.GetLength() > 0) {
                    b.Append(",");
                }
                int count_paraml = parameterMap.GetCount();
                b.Append("[").Append(EscapeIdentifier(Unquote(key))).Append("]");
                b.Append("=").Append("@_").Append(count_paraml);
                parameterMap.Put(
                    "_" + count_paraml, Unquote(afterValues.Get(key)));
            }
            // When every column was unchanged the SET list would be empty, so the first after
            // column is assigned to itself to keep the statement well-formed.
            if (b.GetLength() == 0) {
                iterator = afterValues.GetKeys();
                if (iterator.MoveNext()) {
                    string key = (string) iterator.GetCurrent();
                    b.Append("[").Append(EscapeIdentifier(Unquote(key))).Append("]");
                    b.Append("=").Append("[").Append(EscapeIdentifier(Unquote(key))).Append("]");
                }
            }
            SqlTextBuilder b2 = new SqlTextBuilder();
            b2.Append("UPDATE ").Append("[").Append(EscapeIdentifier(tableName)).Append("]");
            b2.Append(" SET ").Append(b).Append(" WHERE ").Append(parml);
            return b2.ToString();
        }

        /// <summary>
        /// Adds one parameter per after column in key order. The commas go into the column list and
        /// the placeholder list together, so the two stay aligned.
        /// </summary>
        private string BuildInsert() {
            SqlTextBuilder fields = new SqlTextBuilder();
            SqlTextBuilder values = new SqlTextBuilder();
            NodeEnumerator iterator;
            iterator = afterValues.GetKeys();
            while (iterator.MoveNext()) {
                if (fields.GetLength() > 0) {
                    fields.Append(",");
                    values.Append(",");
                }
                string key = (string) iterator.GetCurrent();
                // The map size before Put is the next number, so with distinct keys the names run
                // _0, _1, _2. The map stores each name without the "@".
                int count_paraml = parameterMap.GetCount();
                fields.Append("[").Append(EscapeIdentifier(Unquote(key))).Append("]");
                values.Append("@_").Append(count_paraml);
                parameterMap.Put(
                    "_" + count_paraml, Unquote(afterValues.Get(key)));
            }
            SqlTextBuilder b2 = new SqlTextBuilder();
            b2.Append("INSERT INTO [").Append(EscapeIdentifier(tableName)).Append("] ")
                .Append("(").Append(fields.ToString()).Append(") ")
                .Append("VALUES(").Append(values.ToString()).Append(")");
            return b2.ToString();
        }

        /// <summary>
        /// Only strings longer than two characters that both start and end with a double quote are
        /// passed to StringHelper.Substring. Any other string, including a lone pair of quotes,
        /// comes back unchanged.
        /// </summary>
        private static string Unquote(string s) {
            if (s.Length > 2 && s.StartsWith("\"") && s.EndsWith("\"")) {
                return StringHelper.Substring(s, 1, s.Length - 1);
            }
            return s;
        }

        /// <summary>
        /// Doubles each closing bracket so a name stays inside its [...] delimiters, so a]b becomes
        /// a]]b. Null passes through unchanged.
        /// </summary>
        private static string EscapeIdentifier(string s) {
            return s == null ? s : s.Replace("]", "]]");
        }

        /// <summary>
        /// Same shape as BuildInsert, but targets the table name with "#Temp" appended inside the
        /// brackets. Values come from the after map when fAfter is true and from the before map
        /// otherwise.
        /// </summary>
        private string BuildTempInsert(bool fAfter) {
            SqlTextBuilder b2 = new SqlTextBuilder();
            SqlTextBuilder b1 = new SqlTextBuilder();
            SqlTextBuilder values = new SqlTextBuilder();
            TypedHashtable<string, string> map = null;
            NodeEnumerator iterator;
            if (fAfter) {
                iterator = afterValues.GetKeys();
                map = afterValues;
            }
            else {
                iterator = beforeValues.GetKeys();
                map = beforeValues;
            }
            while (iterator.MoveNext()) {
                if (b1.GetLength() > 0) {
                    b1.Append(",");
                    values.Append(",");
                }
                string key = (string) iterator.GetCurrent();
                int count_paraml = parameterMap.GetCount();
                b1.Append("[").Append(EscapeIdentifier(Unquote(key))).Append("]");
                values.Append("@_").Append(count_paraml);
                parameterMap.Put(
                    "_" + count_paraml, Unquote(map.Get(key)));
            }
            b2.Append("INSERT INTO [").Append(EscapeIdentifier(tableName)).Append("#Temp").Append("] ")
                .Append("(").Append(b1.ToString()).Append(") ")
                .Append("VALUES(").Append(values.ToString()).Append(")");
            return b2.ToString();
        }

        /// <summary>
        /// The row is matched on every before column through BuildWhereClause.
        /// </summary>
        private string BuildDelete() {
            string param = BuildWhereClause();
            SqlTextBuilder b = new SqlTextBuilder();
            b.Append("DELETE FROM [").Append(EscapeIdentifier(tableName)).Append("] ")
                .Append("WHERE ").Append(param);
            return b.ToString();
        }

        private string BuildWhereClause() {
            SqlTextBuilder b = new SqlTextBuilder();
            NodeEnumerator iterator = beforeValues.GetKeys();
            while (iterator.MoveNext()) {
                if (b.GetLength() > 0) {
                    b.Append(" AND ");
                }
                string key = (string) iterator.GetCurrent();
                int count_paraml = parameterMap.GetCount();
                b.Append("[").Append(EscapeIdentifier(Unquote(key))).Append("]");
                b.Append("=").Append("@_").Append(count_paraml);
                parameterMap.Put(
                    "_" + count_paraml, Unquote(beforeValues.Get(key)));
            }
            return b.ToString();
        }
        /// <summary>
        /// Used as-is in BuildUpdateOrDelete, but escaped and bracketed in the other builders.
        /// </summary>
        public String tableName = "";
        public TypedHashtable<string, string> beforeValues = new TypedHashtable<string, string>();
        public TypedHashtable<string, string> afterValues = new TypedHashtable<string, string>();
        /// <summary>
        /// Maps names such as "_0" to unquoted values. It is never cleared here, so it accumulates
        /// entries across calls on the same builder.
        /// </summary>
        public TypedHashtable<string, string> parameterMap = new TypedHashtable<string, string>();
    }
}
