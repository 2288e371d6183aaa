/*
 * Adapts an underlying IResultSet to the statement's column list. At construction, MapColumns
 * matches each statement column to a result-set position by lowercased, optionally table-qualified
 * names. ReadValue and ReadTypedValue then go through GetValue, which reads that position,
 * evaluates a client-side formula when no position was found, or substitutes a constant. Cursor
 * moves are passed through and mirrored in rowIndex, and exceptions from the underlying set are
 * rethrown as ProviderException. Cursor and converter state are only available when the underlying
 * set is a QueryResultSet.
 */
using EvdeFen.Sql;
using System;

namespace DataProvider {
    sealed class ResultSetWrapper : CacheResultSetBase {
        protected internal IResultSet resultSet;
        /// <summary>
        /// Holds one entry per statement column, in the same order. A position of -1 means the
        /// column was not found in the result set.
        /// </summary>
        private ColumnMapping[] columnMappings;
        /// <summary>
        /// When true, general columns are matched by their alias rather than by their column name.
        /// </summary>
        private bool useAliases;

        public ResultSetWrapper(IResultSet resultSet, SqlStatement statement, BaseConnection connection) : this(resultSet, statement, connection, false) { }

        /// <summary>
        /// Stays at -1 until a move succeeds, and GetValue refuses to read while it is -1. A first
        /// successful Next makes it 0.
        /// </summary>
        protected internal int rowIndex = -1;

        public ResultSetWrapper(IResultSet resultSet, SqlStatement statement, BaseConnection connection, bool useAliases) : base(statement, connection, null) {
            this.useAliases = useAliases;
            this.resultSet = resultSet;
            // Mapping needs both Statement and resultSet, so it can only run after the base
            // constructor and the field assignment above.
            MapColumns();
        }

        public override void AddNextPageWatcher(EvdeFen.Sql.INextPageWatcher watcher) {
            resultSet.AddNextPageWatcher(watcher);
        }

        /// <summary>
        /// A type of -1 means none was requested, and GetValue then uses the column's metadata
        /// type.
        /// </summary>
        public override object ReadValue(int a) {
            object rc = GetValue(a, -1);
            return rc;
        }

        public override Object ReadTypedValue(int a, int b) {
            Object rc = GetValue(a, b);
            return rc;
        }

        /// <summary>
        /// rowIndex changes only when the underlying move succeeds, so a failed move leaves
        /// GetPosition unchanged.
        /// </summary>
        public override bool Previous() {
            bool rc;
            try {
                rc = this.resultSet.Previous();
                if (rc) {
                    this.rowIndex--;
                }
            } catch (Exception ex) {
                throw new ProviderException("WrapperResultSet", ExceptionFormatter.GetMessage(ex));
            }
            return rc;
        }
        public override bool Next() {
            bool rc;
            try {
                rc = this.resultSet.Next();
                if (rc) {
                    this.rowIndex++;
                }
            } catch (Exception ex) {
                throw new ProviderException("WrapperResultSet", ExceptionFormatter.GetMessage(ex));
            }
            return rc;
        }
        /// <summary>
        /// The position is set to j exactly as passed. For example, a successful Absolute(5) makes
        /// GetPosition return 5.
        /// </summary>
        public override bool Absolute(int j) {
            bool rc;
            try {
                rc = this.resultSet.Absolute(j);
                if (rc) {
                    this.rowIndex = j;
                }
            } catch (Exception ex) {
                throw new ProviderException("WrapperResultSet", ExceptionFormatter.GetMessage(ex));
            }
            return rc;
        }
        public override void Close() {
            try {
                this.resultSet.Close();
            } catch (Exception ex) {
                throw new ProviderException("WrapperResultSet", ExceptionFormatter.GetMessage(ex));
            }
        }

        public override int GetPosition() {
            int rc = this.rowIndex;
            return rc;
        }

        public override int GetRowsAffected() {
            // Returns -1 when there is no underlying result set.
            int rc = (this.resultSet != null) ? this.resultSet.GetRowsAffected() : -1;
            return rc;
        }
        /// <summary>
        /// Example: if column i is mapped to position 3 and the requested type is -1, the value at
        /// position 3 is read with the metadata data type, or untyped when the metadata has no
        /// info.
        /// </summary>
        private object GetValue(int i, int jdbcType) {
            if (this.rowIndex == -1) {
                throw new ProviderException(
                    "CBaseResultSet",
                    ErrorFactory3.Format(
                        "You must iterate through the result set and check for the next row before reading from it.",
                        new object[0]
                    )
                );
            }
            // i indexes the statement columns, and the same index is used for columnMappings.
            SqlColumn column = this.Statement.GetColumns().Get(i);
            SqlColumnMeta mdata = column.GetMetadata();
            if (mdata == null || this.resultSet == null || this.rowIndex == -1) {
                return null;
            }
            ColumnMapping mapping = this.columnMappings[i];
            int index = mapping.GetPosition();
            Object value = null;
            // A position of -1 comes from a column that MapColumns could not match, such as a
            // formula that is evaluated on the client.
            if (index > -1) {
                try {
                    if (jdbcType == -1) {
                        ColumnInfo info = mdata.GetInfo();
                        if (info != null) {
                            value = this.resultSet.GetValue(index, info.GetDataType());
                        } else {
                            value = this.resultSet.GetValue(index);
                        }
                    } else {
                        value = this.resultSet.GetValue(index, jdbcType);
                    }
                } catch (Exception ex) {
                    throw new ProviderException("WrapperResultSet", ExceptionFormatter.GetMessage(ex));
                }
            }
            else if (mdata.Formula != null && mdata.EvaluateFormula) {
                if (jdbcType == -1) {
                    ColumnInfo info = mdata.GetInfo();
                    if (info != null) {
                        jdbcType = info.GetDataType();
                    }
                }
                IFunction function = mdata.Formula.GetFunction();
                int dataType;
                if (function != null) {
                    dataType = function.GetReturnDataType();
                } else {
                    // Without a function, dataType takes the fixed value 16 for the type
                    // comparison below.
                    dataType = 16;
                }
                try {
                    value = mdata.Formula.Evaluate(this.resultSet);

                    ColumnInfo info = mdata.GetInfo();
                    // Conversion goes through text: the formula result is turned into a string,
                    // then converted to the requested type at the column's scale. When no type was
                    // requested, or the types already match, the evaluated value is returned as
                    // is.
                    if (jdbcType != -1 && jdbcType != dataType) {
                        value = Converter.ToText(value);
                        int scale = info.GetScale();
                        value = Converter.ConvertTo((string)value, jdbcType, scale);
                    }
                } catch (Exception ex) {
                    throw new ProviderException("WrapperResultSet", ExceptionFormatter.GetMessage(ex));
                }
            }
            // This check runs after both earlier branches, so an evaluated constant replaces any
            // value already read. Its string form is converted to the requested type, or to the
            // metadata type when none was requested.
            if (mdata.SqlConstant != null && mdata.EvaluateConstant) {
                value = mdata.SqlConstant.GetValueAsString(null);
                ColumnInfo info = mdata.GetInfo();
                if (jdbcType == -1) {
                    jdbcType = info.GetDataType();
                }
                int scale = info.GetScale();
                value = Converter.ConvertTo((string)value, jdbcType, scale);
            }
            return value;
        }

        internal override int GetCursorState() {
            // For sets that are not a QueryResultSet, this returns -1, GetConverterState returns
            // null and SetConverterState does nothing.
            int rc = resultSet is QueryResultSet ? ((QueryResultSet)resultSet).GetCursorState() : -1;
            return rc;
        }

        internal override QueryContext GetConverterState() {
            QueryContext rc = resultSet is QueryResultSet ? ((QueryResultSet)resultSet).GetConverterState() : null;
            return rc;
        }

        internal override void SetConverterState(QueryContext state) {
            if (resultSet is QueryResultSet) ((QueryResultSet)resultSet).SetConverterState(state);
        }

        public override CacheResultSetBase Clone() {
            CacheResultSetBase rc = null;
            return rc;
        }
        /// <summary>
        /// First builds a dictionary from result-set names to positions, then resolves each
        /// statement column against it, so both key formats must stay in step.
        /// </summary>
        protected internal void MapColumns() {
            HeaderCollection dictionary = null;
            bool isJoinQuery = this.Statement.IsJoinQuery();
            if (this.resultSet != null) {
                try {
                    ColumnInfo[] metas = this.resultSet.GetMetadata();
                    if (metas != null && metas.Length > 0) {
                        dictionary = new HeaderCollection();
                        int i = 0;
                        // i counts every metadata entry, so the stored values are column indexes
                        // of the result set even when a duplicate name is skipped.
                        foreach (ColumnInfo meta in metas) {
                            String name = meta.GetColumnAlias().ToLower();
                            // Join queries qualify the name with the InternalTableName extra info,
                            // else the column's table alias, else the statement table's alias. For
                            // example, alias "ID" from table "O" becomes "o.id".
                            if (isJoinQuery) {//get key values
                                string tableName = meta.GetExtraInfo("InternalTableName");
                                string key;

                                if (!ValueHelper.IsNullOrEmpty(tableName)) {
                                    key = tableName;
                                }
                                else {
                                    key = meta.GetTableAlias();
                                    if (ValueHelper.IsNullOrEmpty(key)) {
                                        SqlTable table = this.Statement.GetTable();
                                        key = (table != null)?table.GetAlias():null;
                                    }
                                }
                                if (!ValueHelper.IsNullOrEmpty(key)) {
                                    name = key.ToLower() + "." + name;
                                }
                                // Only the first column with a given key is recorded, so later
                                // duplicates are unreachable by name.
                                if (!dictionary.ContainsKey(name)) {
                                    dictionary.Put(name, i);
                                }
                            } else {
                                if (!dictionary.ContainsKey(name)) {
                                    dictionary.Put(name, i);
                                }
                            }
                            i++;
                        }
                    }
                } catch (Exception ex) {
                    throw new ProviderException("WrapperResultSet", ExceptionFormatter.GetMessage(ex));
                }
            }
            SqlTable statementTable = this.Statement.GetTable();
            this.columnMappings = new ColumnMapping[this.Statement.GetColumns().Size()];
            for (int i = 0; i < this.Statement.GetColumns().Size(); i++) {
                Object value = null;
                SqlColumn column = this.Statement.GetColumns().Get(i);
                SqlColumnMeta meta = column.GetMetadata();

                string tableName = null;
                if (meta != null && meta.GetInfo() != null) {
                    tableName = meta.GetInfo().GetExtraInfo("InternalTableName");
                }

                string columnName = column.GetColumnName();
                // When the result set has no metadata, dictionary stays null and every column gets
                // position -1.
                if (dictionary != null) {
                    if (column is SqlGeneralColumn) {
                        // General columns with a formula that is evaluated on the client skip the
                        // lookup, which leaves them for GetValue's formula path.
                        if (meta == null || !meta.EvaluateFormula || meta.Formula == null) {
                            String ckey = this.useAliases ? column.GetAlias() : column.GetColumnName();
                            // The column's InternalTableName wins, then the column's own table
                            // alias, then the statement table alias. For example, column "id" on
                            // table alias "o" looks up "o.id".
                            if (isJoinQuery) {
                                if (ValueHelper.IsNullOrEmpty(tableName)) {
                                    SqlTable table = column.GetTable();
                                    if (table == null) {
                                        table = statementTable;
                                    }
                                    if (table != null) {
                                        String prefTableName = table.GetAlias();
                                        if (!ValueHelper.IsNullOrEmpty(prefTableName))
                                        {
                                            ckey = prefTableName.ToLower() + "." + ckey;
                                        }
                                    }
                                } else {
                                    ckey = tableName.ToLower() + "." + ckey;
                                }
                            }
                            if (ckey != null) {
                                value = dictionary.Get(ckey.ToLower());
                            }
                        }
                    } else if (column is SqlConstantColumn) {
                        String ckey = column.GetAlias();
                        if (ckey != null) {
                            value = dictionary.Get(ckey.ToLower());
                        }
                    } else if (column is SqlFormulaColumn) {
                        // Formula columns whose function is not evaluated on the server get no
                        // position. The others are matched by alias, qualified in joins like
                        // general columns but without falling back to a column-level table.
                        if (meta != null && meta.Formula != null && meta.Formula.GetFunction() != null &&
                            !meta.Formula.GetFunction().IsEvaluatedOnServer()) {
                            value = null;
                        } else {
                            String ckey = column.GetAlias();
                            if (isJoinQuery) {
                                if (ValueHelper.IsNullOrEmpty(tableName)) {
                                    if (statementTable != null) {
                                        String prefTableName = statementTable.GetAlias();
                                        if (!ValueHelper.IsNullOrEmpty(prefTableName))
                                        {
                                            ckey = prefTableName.ToLower() + "." + ckey;
                                        }
                                    }
                                } else {
                                    ckey = tableName.ToLower() + "." + ckey;
                                }
                            }
                            value = dictionary.Get(ckey.ToLower());
                        }
                    } else if (column is SqlSubQueryColumn) {
                        // Subquery columns are matched by their alias only, without a table
                        // prefix.
                        String ckey = column.GetAlias();
                        value = dictionary.Get(ckey.ToLower());
                    }
                }
                int index = -1;
                // Positions are stored boxed, so a found key unboxes to its column index and a
                // missing key leaves -1.
                if (value != null) {
                    index = (int)value;
                }
                this.columnMappings[i] = new ColumnMapping(index, columnName);
            }
        }

        internal sealed class ColumnMapping {
            private readonly int position;
            private readonly string columnName;

            public ColumnMapping(int position, string columnName) {
                this.position = position;
                this.columnName = columnName;
            }

            public int GetPosition() {
                int rc = this.position;
                return rc;
            }
        }
    }
}
