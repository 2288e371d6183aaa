using System;

namespace DataProvider {
    class SyncBlock {
        public int GetCount() {
            return commands.GetCount();
        }

        public SqlSyncBuilder GetCommand(int i) {
            return commands.GetItem(i);
        }

        public SqlSyncBuilder AddCommand() {
            SqlSyncBuilder rc = new SqlSyncBuilder();
            commands.Add(rc);
            return rc;
        }

        public bool IsConsistent() {
            int i = 0;
            while (i < commands.GetCount() - 1) {
                if (!ValueHelper.g(commands.GetItem(i).BuildUpdateOrDelete(),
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
            while (iterator.rI()) {
                if (b2.T() > 0) {
                    b2.rY(",");
                }
                string key = (string) iterator.rj();
                b2.rY("[").rY(EscapeIdentifier(Unquote(key))).rY("]");
            }
            if (afterValues.GetCount() == 0) {
                b.rY("DELETE FROM ").rY(tableName).rY(" WHERE EXISTS SELECT ");
                b.rY(b2.ToString()).rY(" FROM ").rY(tableName).rY("#Temp");
            }
            else if (beforeValues.GetCount() == 0) {
                b.rY("INSERT INTO ").rY(tableName).rY(" (").rY(b2.ToString()).rY(" ) SELECT ");
                b.rY(b2.ToString()).rY(" FROM ").rY(tableName).rY("#Temp");
            }
            else {
                b.rY("UPDATE ").rY(tableName).rY(" (").rY(b2.ToString()).rY(" ) SELECT ");
                b.rY(b2.ToString()).rY(" FROM ").rY(tableName).rY("#Temp");
            }
            return b.ToString();
        }

        private string BuildUpdate() {
            string parml = BuildWhereClause();
            SqlTextBuilder b = new SqlTextBuilder();
            NodeEnumerator iterator = afterValues.GetKeys();
            while (iterator.rI()) {
                string key = (string) iterator.rj();
                if (beforeValues.ContainsKey(key)) {
                    if (beforeValues.Get(key).Equals(afterValues.Get(key))) {
                        continue;
                    }
                }
                if (b.T() > 0) {
                    b.rY(",");
                }
                int count_paraml = parameterMap.GetCount();
                b.rY("[").rY(EscapeIdentifier(Unquote(key))).rY("]");
                b.rY("=").rY("@_").rY(count_paraml);
                parameterMap.Put(
                    "_" + count_paraml, Unquote(afterValues.Get(key)));
            }
            if (b.T() == 0) {
                iterator = afterValues.GetKeys();
                if (iterator.rI()) {
                    string key = (string) iterator.rj();
                    b.rY("[").rY(EscapeIdentifier(Unquote(key))).rY("]");
                    b.rY("=").rY("[").rY(EscapeIdentifier(Unquote(key))).rY("]");
                }
            }
            SqlTextBuilder b2 = new SqlTextBuilder();
            b2.rY("UPDATE ").rY("[").rY(EscapeIdentifier(tableName)).rY("]");
            b2.rY(" SET ").rY(b).rY(" WHERE ").rY(parml);
            return b2.ToString();
        }

        private string BuildInsert() {
            SqlTextBuilder fields = new SqlTextBuilder();
            SqlTextBuilder values = new SqlTextBuilder();
            NodeEnumerator iterator;
            iterator = afterValues.GetKeys();
            while (iterator.rI()) {
                if (fields.T() > 0) {
                    fields.rY(",");
                    values.rY(",");
                }
                string key = (string) iterator.rj();
                int count_paraml = parameterMap.GetCount();
                fields.rY("[").rY(EscapeIdentifier(Unquote(key))).rY("]");
                values.rY("@_").rY(count_paraml);
                parameterMap.Put(
                    "_" + count_paraml, Unquote(afterValues.Get(key)));
            }
            SqlTextBuilder b2 = new SqlTextBuilder();
            b2.rY("INSERT INTO [").rY(EscapeIdentifier(tableName)).rY("] ")
                .rY("(").rY(fields.ToString()).rY(") ")
                .rY("VALUES(").rY(values.ToString()).rY(")");
            return b2.ToString();
        }

        private static string Unquote(string s) {
            if (s.Length > 2 && s.StartsWith("\"") && s.EndsWith("\"")) {
                return StringHelper.N(s, 1, s.Length - 1);
            }
            return s;
        }

        private static string EscapeIdentifier(string s) {
            return s == null ? s : s.Replace("]", "]]");
        }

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
            while (iterator.rI()) {
                if (b1.T() > 0) {
                    b1.rY(",");
                    values.rY(",");
                }
                string key = (string) iterator.rj();
                int count_paraml = parameterMap.GetCount();
                b1.rY("[").rY(EscapeIdentifier(Unquote(key))).rY("]");
                values.rY("@_").rY(count_paraml);
                parameterMap.Put(
                    "_" + count_paraml, Unquote(map.Get(key)));
            }
            b2.rY("INSERT INTO [").rY(EscapeIdentifier(tableName)).rY("#Temp").rY("] ")
                .rY("(").rY(b1.ToString()).rY(") ")
                .rY("VALUES(").rY(values.ToString()).rY(")");
            return b2.ToString();
        }

        private string BuildDelete() {
            string param = BuildWhereClause();
            SqlTextBuilder b = new SqlTextBuilder();
            b.rY("DELETE FROM [").rY(EscapeIdentifier(tableName)).rY("] ")
                .rY("WHERE ").rY(param);
            return b.ToString();
        }

        private string BuildWhereClause() {
            SqlTextBuilder b = new SqlTextBuilder();
            NodeEnumerator iterator = beforeValues.GetKeys();
            while (iterator.rI()) {
                if (b.T() > 0) {
                    b.rY(" AND ");
                }
                string key = (string) iterator.rj();
                int count_paraml = parameterMap.GetCount();
                b.rY("[").rY(EscapeIdentifier(Unquote(key))).rY("]");
                b.rY("=").rY("@_").rY(count_paraml);
                parameterMap.Put(
                    "_" + count_paraml, Unquote(beforeValues.Get(key)));
            }
            return b.ToString();
        }
        public String tableName = "";
        public TypedHashtable<string, string> beforeValues = new TypedHashtable<string, string>();
        public TypedHashtable<string, string> afterValues = new TypedHashtable<string, string>();
        public TypedHashtable<string, string> parameterMap = new TypedHashtable<string, string>();
    }
}
