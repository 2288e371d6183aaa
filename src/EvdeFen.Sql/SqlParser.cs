// Entry point of the SQL library: classifies and parses SQL text into the syntax tree.
using System;
using System.Collections.Generic;
using DataProvider;

namespace EvdeFen.Sql {
    public class SqlParser : ISqlCloneable {
        private static IDialect registered;
        private readonly string original;
        private readonly IDialect dialect;
        private StatementType type;
        private SqlStatement statement;
        private Exception failed;

        public SqlParser(string text, IDialect dialect, StatementType type) {
            original = text ?? ""; this.dialect = dialect ?? registered; this.type = type;
        }

        public static void RegisterDialectProcessor(IDialect processor) { registered = processor; }

        public static SqlParser Parse(string text) {
            SqlParser p = new SqlParser(text, null, StatementType.UNPARSED);
            p.Run();
            return p;
        }

        public static SqlParser[] ParseAll(string text) {
            SqlLexer lx;
            try { lx = new SqlLexer(text); } catch (Exception) { return new SqlParser[] { Parse(text) }; }
            List<SqlParser> list = new List<SqlParser>();
            int first = 0, depth = 0;
            for (int i = 0; ; i++) {
                SqlToken t = lx.At(i);
                if (i == 0 && t.Equals("<")) return new SqlParser[] { Parse(text) };
                // a BEGIN ... END block (routine body) and the CASE ... END inside it keep their ';'
                if ((t.Equals("BEGIN") && i > first) || (t.Equals("CASE") && depth > 0)) depth++;
                else if (t.Equals("END") && depth > 0) {
                    SqlToken n = lx.At(i + 1);
                    if (n.Equals("IF") || n.Equals("LOOP") || n.Equals("WHILE") || n.Equals("REPEAT")) i++;
                    else { depth--; if (n.Equals("CASE")) i++; }
                }
                if (t.Kind != SqlToken.End && (!t.Equals(";") || depth > 0)) continue;
                if (i > first) list.Add(Parse(text.Substring(lx.At(first).Start, lx.At(i - 1).Stop - lx.At(first).Start)));
                if (t.Kind == SqlToken.End) break;
                first = i + 1;
            }
            if (list.Count == 0) list.Add(Parse(text));
            return list.ToArray();
        }

        public static bool IsSelect(string text) { return Parse(text).GetSelect() != null; }

        private void Run() {
            SqlLexer lx;
            try { lx = new SqlLexer(original); } catch (Exception e) {
                failed = e;
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(original, @"^\s*(\{?)\s*(\w*)\s*(\w*)");
                SqlLexer head = new SqlLexer(m.Groups[1].Value + " " + m.Groups[2].Value + " " + m.Groups[3].Value);
                type = Classify(head.At(0), head.At(1));
                return;
            }
            type = Classify(lx.At(0), lx.At(1));
            if (type == StatementType.UNKNOWNORSP) { failed = new ProviderException("SqlParser", "Unrecognized SQL statement: " + original); return; }
            if (type == StatementType.XML) { statement = new SqlXmlStatement { xml = original }; return; }
            try {
                statement = new SqlReader(lx, dialect).Statement();
                if (statement is SqlSelectIntoStatement) type = StatementType.SELECTINTO;
            } catch (Exception e) { failed = e; statement = null; }
        }

        private static StatementType Classify(SqlToken t, SqlToken next) {
            if (t.Equals("{")) { t = next; if (!t.Equals("CALL")) return StatementType.UNKNOWNORSP; }
            if (t.Equals("<")) return StatementType.XML;
            switch (t.Kind == SqlToken.Word ? t.Text.ToUpperInvariant() : "") {
                case "SELECT": return StatementType.SELECT;
                case "INSERT": return StatementType.INSERT;
                case "UPSERT": return StatementType.UPSERT;
                case "UPDATE": return StatementType.UPDATE;
                case "DELETE": return StatementType.DELETE;
                case "EXEC": case "EXECUTE": return StatementType.EXEC;
                case "CALL": return StatementType.CALL;
                case "CREATE": return next.Equals("TABLE") ? StatementType.CREATE : StatementType.UNKNOWNORSP;
                case "DROP": return next.Equals("TABLE") ? StatementType.DROP : StatementType.UNKNOWNORSP;
                case "CACHE": return StatementType.CACHE;
                case "REPLICATE": return StatementType.REPLICATE;
                case "GETDELETED": return StatementType.GETDELETED;
                case "RESET": return StatementType.RESET;
                case "COMMIT": return StatementType.COMMIT;
                case "META": return StatementType.METAQUERY;
                case "MEMORY": return StatementType.MEMORYQUERY;
                case "LOAD": return next.Equals("MEMORY") ? StatementType.LOADMEMORYQUERY : StatementType.UNKNOWNORSP;
                case "QUERY": return next.Equals("CACHE") ? StatementType.QUERYCACHE : StatementType.UNKNOWNORSP;
                default: return StatementType.UNKNOWNORSP;
            }
        }

        public SqlStatement GetStatement() { return statement; }
        internal void SetStatement(SqlStatement value) { statement = value; }
        public StatementType GetStatementType() { return type; }
        public string GetOriginal() { return original; }
        public Exception GetFailedParseException() { return failed; }
        public bool IsStoredProcedure() { return type == StatementType.EXEC || type == StatementType.CALL || type == StatementType.UNKNOWNORSP; }

        private T Of<T>(StatementType t) where T : SqlStatement { return type == t ? statement as T : null; }
        public SqlQueryStatement GetSelect() { return Of<SqlQueryStatement>(StatementType.SELECT); }
        public SqlInsertStatement GetInsert() { return Of<SqlInsertStatement>(StatementType.INSERT); }
        public SqlUpsertStatement GetUpsert() { return Of<SqlUpsertStatement>(StatementType.UPSERT); }
        public SqlUpdateStatement GetUpdate() { return Of<SqlUpdateStatement>(StatementType.UPDATE); }
        public SqlDeleteStatement GetDelete() { return Of<SqlDeleteStatement>(StatementType.DELETE); }
        public SqlSelectIntoStatement GetSelectInto() { return Of<SqlSelectIntoStatement>(StatementType.SELECTINTO); }
        public SqlCreateTableStatement GetCreateTable() { return Of<SqlCreateTableStatement>(StatementType.CREATE); }
        public SqlDropStatement GetDrop() { return Of<SqlDropStatement>(StatementType.DROP); }
        public SqlExecStatement GetExec() { return Of<SqlExecStatement>(StatementType.EXEC); }
        public SqlExecStatement GetCallable() { return Of<SqlExecStatement>(StatementType.CALL); }
        public SqlGetDeletedStatement GetGetDeleted() { return Of<SqlGetDeletedStatement>(StatementType.GETDELETED); }
        public SqlCacheStatement GetCache() { return Of<SqlCacheStatement>(StatementType.CACHE); }
        public SqlReplicateStatement GetReplicate() { return Of<SqlReplicateStatement>(StatementType.REPLICATE); }
        public SqlMetaQueryStatement GetMetaQuery() { return Of<SqlMetaQueryStatement>(StatementType.METAQUERY); }
        public SqlMemoryQueryStatement GetMemoryQuery() { return Of<SqlMemoryQueryStatement>(StatementType.MEMORYQUERY); }
        public SqlLoadMemoryQueryStatement GetLoadMemoryQuery() { return Of<SqlLoadMemoryQueryStatement>(StatementType.LOADMEMORYQUERY); }
        public SqlQueryCacheStatement GetQueryCacheQuery() { return Of<SqlQueryCacheStatement>(StatementType.QUERYCACHE); }
        public SqlResetStatement GetReset() { return Of<SqlResetStatement>(StatementType.RESET); }
        public SqlCommitStatement GetCommit() { return Of<SqlCommitStatement>(StatementType.COMMIT); }
        public SqlXmlStatement GetXml() { return Of<SqlXmlStatement>(StatementType.XML); }

        public void Normalize(NormalizationOption option) {
            if (statement != null) statement = SqlNormalizer.Normalize(option, statement);
        }

        public object Clone() { return MemberwiseClone(); }

        public override bool Equals(object obj) {
            SqlParser o = obj as SqlParser;
            return o != null && o.original == original && ReferenceEquals(o.statement, statement);
        }

        public override int GetHashCode() { return original.GetHashCode(); }
    }

    internal sealed class SqlReader {
        private static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "SELECT", "FROM", "WHERE", "GROUP", "ORDER", "HAVING", "LIMIT", "OFFSET", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS",
            "NATURAL", "OUTER", "ON", "AND", "OR", "NOT", "UNION", "INTO", "VALUES", "SET", "AS", "IS", "NULL", "LIKE", "IN", "BETWEEN",
            "EXISTS", "ASC", "DESC", "BY", "WITH", "FETCH", "ESCAPE", "DISTINCT", "CASE", "WHEN", "THEN", "ELSE", "END" };
        private readonly SqlLexer lx;
        private readonly IDialect dialect;
        private readonly SqlCollection<SqlValueExpression> parameters = new SqlCollection<SqlValueExpression>();

        internal SqlReader(SqlLexer lexer, IDialect dialect) { lx = lexer; this.dialect = dialect; }

        private SqlToken Peek { get { return lx.PeekToken(); } }
        private SqlToken PeekAt(int k) { return lx.At(lx.GetPosition() + k); }
        private SqlToken Next() { return lx.NextToken(); }
        private bool Is(string w) { return Peek.Equals(w); }
        private bool Accept(string w) { if (!Is(w)) return false; Next(); return true; }
        private void Expect(string w) { if (!Accept(w)) throw Error("Expected '" + w + "'"); }

        private Exception Error(string what) {
            SqlToken t = Peek;
            return new ProviderException("SqlParser", "Malformed SQL Statement: " + what + (t.Kind == SqlToken.End ? " but reached the end of the statement." : " near '" + t.Text + "' at position " + t.Start + "."));
        }

        private bool IsName(SqlToken t) { return t.Kind == SqlToken.Quoted || (t.Kind == SqlToken.Word && !Reserved.Contains(t.Text)); }

        private string Ident() {
            if (!IsName(Peek) && !(Peek.Kind == SqlToken.Word)) throw Error("Expected an identifier");
            return Next().Value;
        }

        private List<string> QualifiedName() {
            List<string> parts = new List<string> { Ident() };
            while (Is(".") && (PeekAt(1).Kind == SqlToken.Word || PeekAt(1).Kind == SqlToken.Quoted)) { Next(); parts.Add(Ident()); }
            return parts;
        }

        private static SqlTable TableOf(List<string> parts, int count, string alias) {
            if (count <= 0) return null;
            string name = parts[count - 1];
            return count == 1 ? new SqlTable(null, null, name, alias) : new SqlTable(parts[count > 2 ? count - 3 : 0], count > 2 ? parts[count - 2] : null, name, alias);
        }

        private string Alias() {
            if (Accept("AS")) { if (Peek.Kind == SqlToken.Literal) return Next().Value; return Ident(); }
            return IsName(Peek) ? Next().Value : null;
        }

        internal SqlStatement Statement() {
            SqlStatement s = null;
            if (dialect != null) {
                int p = lx.GetPosition();
                s = dialect.Parse(lx);
                if (s == null) lx.SetPosition(p);
            }
            bool brace = Accept("{");
            if (s == null) s = Dispatch(Peek.Text.ToUpperInvariant());
            if (brace) Expect("}");
            Accept(";");
            if (!lx.IsAtEnd()) throw Error("Unexpected token");
            s.dialect = dialect;
            if (s.parameters.Size() == 0) s.parameters = parameters;
            return s;
        }

        private SqlStatement Dispatch(string word) {
            switch (word) {
                case "SELECT": {
                    SqlSelectStatement sel = new SqlSelectStatement();
                    SqlSelectIntoStatement into = new SqlSelectIntoStatement();
                    Select(sel, into);
                    if (into.into == null) return Is("UNION") ? Union(sel) : sel;
                    into.select = sel;
                    return into;
                }
                case "INSERT": return Insert(new SqlInsertStatement(null));
                case "UPSERT": return Insert(new SqlUpsertStatement(null));
                case "UPDATE": return Update();
                case "DELETE": {
                    Next(); Accept("FROM");
                    SqlDeleteStatement d = new SqlDeleteStatement { table = TablePrimary() };
                    if (Accept("WHERE")) {
                        if (Is("EXISTS") && PeekAt(1).Equals("SELECT")) { Next(); d.select = SubSelect(); }  // the #Temp batch form
                        else d.criteria = Condition();
                    }
                    return d;
                }
                case "EXEC": case "EXECUTE": case "CALL": return Exec();
                case "CREATE": return CreateTable();
                case "DROP": {
                    Next(); Expect("TABLE");
                    SqlDropStatement d = new SqlDropStatement();
                    if (Accept("IF")) { Expect("EXISTS"); d.ifExists = true; }
                    List<string> n = QualifiedName();
                    d.table = TableOf(n, n.Count, null);
                    return d;
                }
                case "CACHE": case "REPLICATE": return Cache(word == "CACHE" ? new SqlCacheStatement() : new SqlReplicateStatement());
                case "GETDELETED": return GetDeleted();
                case "RESET": {
                    Next();
                    SqlResetStatement r = new SqlResetStatement();
                    if (Accept("SCHEMA")) { Accept("CACHE"); r.schemaCache = true; }
                    else {
                        if (Accept("MAX")) Expect("CONNECTIONS"); else Expect("MAXCONNECTIONS");
                        Accept("=");
                        if (Peek.Kind != SqlToken.Number) throw Error("Expected a number");
                        r.maxConnections = int.Parse(Next().Text);
                    }
                    return r;
                }
                case "COMMIT": Next(); if (!Accept("TRANSACTION")) Accept("WORK"); return new SqlCommitStatement();
                case "META": Next(); return Rest(new SqlMetaQueryStatement());
                case "MEMORY": Next(); return Rest(new SqlMemoryQueryStatement());
                case "LOAD": Next(); Next(); return Rest(new SqlLoadMemoryQueryStatement());
                case "QUERY": Next(); Next(); return Rest(new SqlQueryCacheStatement());
                default: throw Error("Unrecognized statement");
            }
        }

        private SqlStatement Rest(SqlQueryCacheStatement s) {
            s.query = lx.Source.Substring(Peek.Start).Trim();
            if (s.query.EndsWith(";")) s.query = s.query.Substring(0, s.query.Length - 1).Trim();
            SqlStatement inner = SqlParser.Parse(s.query).GetStatement();
            s.table = inner == null ? null : inner.GetTable();
            while (!lx.IsAtEnd()) Next();
            return s;
        }

        internal SqlQueryStatement Select(SqlQueryStatement s, SqlSelectIntoStatement into) {
            Expect("SELECT");
            s.distinct = Accept("DISTINCT");
            if (!s.distinct) Accept("ALL");
            if (Accept("TOP")) s.limit = Primary();
            do s.columns.Add(SelectColumn()); while (Accept(","));
            if (into != null && Accept("INTO")) {
                List<string> n = QualifiedName();
                into.into = TableOf(n, n.Count, null);
                if (Accept("IN")) into.database = Next().Value;
            }
            if (Accept("FROM")) {
                if (Is("LAST") && IsName(PeekAt(1))) { Next(); s.fromLast = true; }
                do s.tables.Add(JoinedTable()); while (Accept(","));
            }
            if (Accept("WHERE")) s.criteria = Condition();
            if (Accept("GROUP")) { Expect("BY"); do s.groupBy.Add(Expr()); while (Accept(",")); }
            if (Accept("HAVING")) s.having = Condition();
            if (Accept("ORDER")) { Expect("BY"); do s.orderBy.Add(OrderSpec(s)); while (Accept(",")); }
            if (Accept("LIMIT")) {
                SqlExpression a = Expr();
                if (Accept(",")) { s.offset = a; s.limit = Expr(); }
                else { s.limit = a; if (Accept("OFFSET")) s.offset = Expr(); }
            } else if (Accept("OFFSET")) {
                s.offset = Expr();
                if (!Accept("ROWS")) Accept("ROW");
                if (Accept("FETCH")) {
                    if (!Accept("FIRST")) Expect("NEXT");
                    s.limit = Expr();
                    if (!Accept("ROWS")) Accept("ROW");
                    Expect("ONLY");
                }
            }
            s.parameters = parameters;
            s.dialect = dialect;
            return s;
        }

        private SqlQueryStatement SubSelect() { return Select(new SqlSelectStatement(), null); }

        // SELECT ... UNION [ALL] SELECT ...: each further UNION nests in the second part
        private SqlUnionStatement Union(SqlQueryStatement first) {
            Expect("UNION");
            SqlUnionStatement u = new SqlUnionStatement { first = first, type = Accept("ALL") ? UnionType.UNION_ALL : UnionType.UNION, columns = first.columns };
            SqlQueryStatement second = SubSelect();
            u.second = Is("UNION") ? Union(second) : second;
            return u;
        }

        private SqlOrderSpec OrderSpec(SqlQueryStatement s) {
            SqlExpression e = Expr();
            // a select-list alias stands for its column
            SqlColumn named = e as SqlGeneralColumn, aliased = named == null || named.GetTable() != null ? null : s.GetResolvedColumn(null, named.GetColumnName());
            if (aliased != null && aliased.HasAlias()) e = aliased;
            SortOrder order = Accept("DESC") ? SortOrder.Desc : SortOrder.Asc;
            if (order == SortOrder.Asc) Accept("ASC");
            bool hasNulls = false, first = false;
            if (Accept("NULLS")) { hasNulls = true; first = Accept("FIRST"); if (!first) Expect("LAST"); }
            return new SqlOrderSpec(e, order, first, hasNulls);
        }

        private SqlColumn SelectColumn() {
            if (dialect != null) {
                int p = lx.GetPosition();
                SqlColumn c = dialect.ReadColumn(lx);
                if (c != null) { string a = Alias(); return a == null ? c : ToColumn(c, a); }
                lx.SetPosition(p);
            }
            if (Accept("*")) return new SqlWildcardColumn();
            int k = 0;
            while ((PeekAt(k).Kind == SqlToken.Word || PeekAt(k).Kind == SqlToken.Quoted) && PeekAt(k + 1).Equals(".")) k += 2;
            if (k > 0 && PeekAt(k).Equals("*")) {
                List<string> parts = new List<string>();
                for (int i = 0; i < k; i += 2) { parts.Add(Next().Value); Next(); }
                Next();
                return new SqlWildcardColumn(TableOf(parts, parts.Count, null));
            }
            return ToColumn(Expr(), Alias());
        }

        private SqlColumn ToColumn(SqlExpression e, string alias) {
            if (e is SqlWildcardColumn) return (SqlColumn)e;
            if (e is SqlGeneralColumn) { SqlColumn c = (SqlColumn)e; return new SqlGeneralColumn(c.GetTable(), c.GetColumnName(), alias ?? (c.HasAlias() ? c.GetAlias() : null), c.GetValueExpr()); }
            if (e is SqlFormulaColumn) { SqlFormulaColumn f = (SqlFormulaColumn)e; return new SqlFormulaColumn(f.GetColumnName(), alias, f.GetParameters()); }
            if (e is SqlValueExpression) return new SqlConstantColumn(alias, (SqlValueExpression)e);
            if (e is SqlOperationExpression) return new SqlOperationColumn(alias, (SqlOperationExpression)e);
            if (e is SqlSubQueryExpression) return new SqlSubQueryColumn(alias, (SqlSubQueryExpression)e);
            throw Error("Unsupported column expression");
        }

        private SqlTable JoinedTable() { return Joins(TablePrimary()); }

        private SqlTable Joins(SqlTable left) {
            JoinType type;
            bool outer = false;
            if (Accept("JOIN")) type = JoinType.INNER;
            else if (Accept("INNER")) { Expect("JOIN"); type = JoinType.INNER; }
            else if (Is("LEFT") || Is("RIGHT") || Is("FULL")) {
                string w = Next().Text.ToUpperInvariant();
                type = w == "LEFT" ? JoinType.LEFT : w == "RIGHT" ? JoinType.RIGHT : JoinType.FULL;
                outer = Accept("OUTER");
                Expect("JOIN");
            } else if (Accept("CROSS")) { Expect("JOIN"); type = JoinType.CROSS; }
            else if (Accept("NATURAL")) { Expect("JOIN"); type = JoinType.NATURAL; }
            else return left;
            SqlTable right = TablePrimary();
            SqlConditionNode cond = Accept("ON") ? Condition() : null;
            if (cond == null && type != JoinType.CROSS && type != JoinType.NATURAL) throw Error("Expected 'ON'");
            return left.WithJoin(new SqlJoin(type, Joins(right), cond, false, outer));
        }

        private SqlTable TablePrimary() {
            if (Accept("(")) {
                if (Is("SELECT")) {
                    SqlQueryStatement q = SubSelect();
                    Expect(")");
                    string a = Alias();
                    return new SqlTable(null, null, a, a, null, null, q, null);
                }
                SqlTable inner = JoinedTable();
                Expect(")");
                string al = Alias();
                return new SqlTable(null, null, al, al, null, inner, null, null);
            }
            List<string> n = QualifiedName();
            SqlFormulaColumn function = Is("(") ? Function(n[n.Count - 1]) : null;
            return TableOf(n, n.Count, Alias()).WithFunction(function);
        }

        private SqlFormulaColumn Function(string name) {
            Expect("(");
            SqlCollection<SqlExpression> args = new SqlCollection<SqlExpression>();
            if (!Accept(")")) {
                if (Accept("DISTINCT") && name.Equals("COUNT", StringComparison.OrdinalIgnoreCase)) name = "COUNT_DISTINCT";
                do {
                    if (Accept("*")) { args.Add(new SqlWildcardColumn()); continue; }
                    args.Add(Argument());
                    if (args.Size() == 1 && name.Equals("CAST", StringComparison.OrdinalIgnoreCase) && Accept("AS")) {
                        int start = Peek.Start;
                        Ident();
                        if (Accept("(")) { while (!Accept(")")) { if (lx.IsAtEnd()) throw Error("Expected ')'"); Next(); } }
                        args.Add(new SqlValueExpression(SqlValueType.STRING, lx.Source.Substring(start, lx.GetCurrentToken().Stop - start)));
                    }
                } while (Accept(","));
                Expect(")");
            }
            return new SqlFormulaColumn(name, args);
        }

        private SqlExpression Argument() {
            int p = lx.GetPosition();
            SqlExpression e = Expr();
            foreach (string w in new string[] { "=", "==", "<>", "!=", "<", "<=", ">", ">=", "IS", "LIKE", "IN", "NOT", "BETWEEN", "AND", "OR" })
                if (Is(w)) { lx.SetPosition(p); return Condition(); }
            return e;
        }

        private SqlExpression Case() {
            SqlCollection<SqlExpression> args = new SqlCollection<SqlExpression>();
            SqlExpression operand = Is("WHEN") ? null : Expr();
            while (Accept("WHEN")) {
                args.Add(operand == null ? (SqlExpression)Condition() : new SqlCriteria(operand, ComparisonType.EQUAL, Expr()));
                Expect("THEN");
                args.Add(Expr());
            }
            if (args.Size() == 0) throw Error("Expected 'WHEN'");
            if (Accept("ELSE")) args.Add(Expr());
            Expect("END");
            return new SqlFormulaColumn("CASE", args);
        }

        internal SqlExpression Expr() {
            SqlExpression l = Term();
            while (true) {
                SqlOperationType op;
                if (Is("+")) op = SqlOperationType.PLUS;
                else if (Is("-")) op = SqlOperationType.MINUS;
                else if (Is("||")) op = SqlOperationType.CONCAT;
                else return l;
                Next();
                l = new SqlOperationExpression(op, l, Term());
            }
        }

        private SqlExpression Term() {
            SqlExpression l = Unary();
            while (true) {
                SqlOperationType op;
                if (Is("*")) op = SqlOperationType.MULTIPLY;
                else if (Is("/")) op = SqlOperationType.DIVIDE;
                else if (Is("%")) op = SqlOperationType.MODULUS;
                else return l;
                Next();
                l = new SqlOperationExpression(op, l, Unary());
            }
        }

        private SqlExpression Unary() {
            if (Accept("+")) return Unary();
            if (!Accept("-")) return Primary();
            SqlExpression e = Unary();
            SqlValueExpression v = e as SqlValueExpression;
            if (v != null && v.type == SqlValueType.NUMBER && !v.IsParameter())
                return new SqlValueExpression(SqlValueType.NUMBER, v.text.StartsWith("-") ? v.text.Substring(1) : "-" + v.text);
            return new SqlOperationExpression(SqlOperationType.MINUS, new SqlValueExpression(SqlValueType.NUMBER, "0"), e);
        }

        private SqlExpression Primary() {
            SqlToken t = Peek;
            switch (t.Kind) {
                case SqlToken.Number: Next(); return new SqlValueExpression(SqlValueType.NUMBER, t.Text);
                case SqlToken.Literal: Next(); return new SqlValueExpression(SqlValueType.STRING, t.Value);
                case SqlToken.Param: {
                    Next();
                    if (t.Text.StartsWith("@@")) return new SqlGeneralColumn(t.Text);
                    SqlValueExpression p = new SqlValueExpression(t.Text);
                    parameters.Add(p);
                    return p;
                }
            }
            if (Accept("(")) {
                if (Is("SELECT")) { SqlQueryStatement q = SubSelect(); Expect(")"); return new SqlSubQueryExpression(q); }
                SqlExpression e = Expr();
                Expect(")");
                return e;
            }
            if (Accept("{")) {
                SqlExpression e;
                if (Accept("fn")) e = Expr();
                else if (Accept("d") || Accept("t") || Accept("ts")) {
                    if (Peek.Kind != SqlToken.Literal) throw Error("Expected a date literal");
                    e = new SqlValueExpression(SqlValueType.STRING, Next().Value);
                } else throw Error("Unsupported escape sequence");
                Expect("}");
                return e;
            }
            if (Accept("NULL")) return new SqlValueExpression(SqlValueType.NULL, null);
            if (Accept("CASE")) return Case();
            if (Is("TRUE") || Is("FALSE")) return new SqlValueExpression(SqlValueType.BOOLEAN, Next().Text.ToLowerInvariant());
            if ((t.Equals("LEFT") || t.Equals("RIGHT")) && PeekAt(1).Equals("(")) return Function(Next().Text);
            if (t.Equals("INTERVAL")) {  // INTERVAL expr unit (DATE_ADD, d + INTERVAL ...); else a column or the INTERVAL() function
                int p = lx.GetPosition();
                try {
                    Next();
                    SqlExpression n = Expr();
                    if (IsName(Peek) && Peek.Kind == SqlToken.Word) return new SqlFormulaColumn("INTERVAL", new SqlCollection<SqlExpression>(new SqlExpression[] { n, new SqlValueExpression(SqlValueType.UNKNOWN, Next().Text.ToUpperInvariant()) }));
                } catch (ProviderException) { }
                lx.SetPosition(p);
            }
            if (!IsName(t)) throw Error("Expected an expression");
            List<string> parts = QualifiedName();
            if (Is("(")) return Function(parts[parts.Count - 1]);
            return new SqlGeneralColumn(TableOf(parts, parts.Count - 1, null), parts[parts.Count - 1]);
        }

        internal SqlConditionNode Condition() {
            SqlConditionNode l = AndCondition();
            while (Accept("OR")) l = new SqlCondition(l, SqlLogicalOperator.Or, AndCondition());
            return l;
        }

        private SqlConditionNode AndCondition() {
            SqlConditionNode l = NotCondition();
            while (Accept("AND")) l = new SqlCondition(l, SqlLogicalOperator.And, NotCondition());
            return l;
        }

        private SqlConditionNode NotCondition() {
            if (Accept("NOT")) return new SqlConditionNot(NotCondition());
            if (Accept("EXISTS")) {
                Expect("(");
                SqlQueryStatement q = SubSelect();
                Expect(")");
                return new SqlConditionExists(q);
            }
            if (Is("(") && !PeekAt(1).Equals("SELECT")) {
                int p = lx.GetPosition();
                try {
                    Next();
                    SqlConditionNode c = Condition();
                    Expect(")");
                    return c;
                } catch (ProviderException) {
                    lx.SetPosition(p);
                }
            }
            return Predicate();
        }

        private SqlConditionNode Predicate() {
            SqlExpression left = Expr();
            bool not = Accept("NOT");
            SqlConditionNode c;
            if (!not && Accept("IS")) {
                bool isNot = Accept("NOT");
                Expect("NULL");
                return new SqlCriteria(left, isNot ? ComparisonType.IS_NOT : ComparisonType.IS, new SqlValueExpression(SqlValueType.NULL, null));
            }
            if (Accept("LIKE")) {
                SqlExpression pattern = Expr();
                string escape = Accept("ESCAPE") ? Next().Value : null;
                c = new SqlCriteria(left, ComparisonType.LIKE, null, pattern, escape);
            } else if (Accept("IN")) {
                Expect("(");
                if (Is("SELECT")) {
                    SqlQueryStatement q = SubSelect();
                    Expect(")");
                    return new SqlConditionInSelect(left, q, false, not ? ComparisonType.NOT_IN : ComparisonType.IN);
                }
                List<SqlExpression> list = new List<SqlExpression>();
                do list.Add(Expr()); while (Accept(","));
                Expect(")");
                return new SqlCriteria(left, not ? ComparisonType.NOT_IN : ComparisonType.IN, new SqlExpressionList(list.ToArray()));
            } else if (Accept("BETWEEN")) {
                SqlExpression low = Expr();
                Expect("AND");
                c = new SqlCondition(new SqlCriteria(left, ComparisonType.BIGGER_EQUAL, low), SqlLogicalOperator.And, new SqlCriteria(left, ComparisonType.SMALLER_EQUAL, Expr()));
            } else {
                if (not) throw Error("Expected LIKE, IN or BETWEEN");
                return Comparison(left);
            }
            return not ? new SqlConditionNot(c) : c;
        }

        private SqlConditionNode Comparison(SqlExpression left) {
            ComparisonType op;
            if (Is("=") || Is("==")) op = ComparisonType.EQUAL;
            else if (Is("<>") || Is("!=")) op = ComparisonType.NOT_EQUAL;
            else if (Is(">")) op = ComparisonType.BIGGER;
            else if (Is(">=")) op = ComparisonType.BIGGER_EQUAL;
            else if (Is("<")) op = ComparisonType.SMALLER;
            else if (Is("<=")) op = ComparisonType.SMALLER_EQUAL;
            else {
                if (dialect != null && !lx.IsAtEnd()) {
                    int p = lx.GetPosition();
                    Next();
                    string custom = dialect.GetCustomCompareOp(lx);
                    if (custom != null) return new SqlCriteria(left, custom, Expr());
                    lx.SetPosition(p);
                }
                throw Error("Expected a comparison operator");
            }
            Next();
            if (Is("ALL") || Is("ANY") || Is("SOME")) {
                bool all = Next().Equals("ALL");
                Expect("(");
                SqlQueryStatement q = SubSelect();
                Expect(")");
                return new SqlConditionInSelect(left, q, all, op);
            }
            return new SqlCriteria(left, op, Expr());
        }

        private SqlStatement Insert(SqlInsertStatement s) {
            Next();
            Accept("INTO");
            List<string> n = QualifiedName();
            s.table = TableOf(n, n.Count, null);
            List<string> names = new List<string>();
            if (Is("(") && !PeekAt(1).Equals("SELECT")) {
                Next();
                do { List<string> c = QualifiedName(); names.Add(c[c.Count - 1]); } while (Accept(","));
                Expect(")");
            }
            if (Accept("VALUES")) {
                do {  // the first row fills the columns, each further row goes to rows
                    Expect("(");
                    List<SqlExpression> values = new List<SqlExpression>();
                    do values.Add(Expr()); while (Accept(","));
                    Expect(")");
                    if (names.Count == 0) foreach (SqlExpression v in values) names.Add(null);
                    if (names.Count != values.Count) throw new ProviderException("SqlParser", "Malformed SQL Statement: The number of columns (" + names.Count + ") does not match the number of values (" + values.Count + ").");
                    if (s.columns.Size() > 0) s.rows.Add(new SqlExpressionList(values.ToArray()));
                    else for (int i = 0; i < names.Count; i++) s.columns.Add(new SqlGeneralColumn(names[i], values[i]));
                } while (Accept(","));
            } else if (Is("SELECT") || Is("(")) {
                bool paren = Accept("(");
                s.select = SubSelect();
                if (paren) Expect(")");
                foreach (string name in names) s.columns.Add(new SqlGeneralColumn(name));
            } else throw Error("Expected VALUES or SELECT");
            return s;
        }

        private SqlStatement Update() {
            Next();
            List<string> tn = QualifiedName();
            SqlUpdateStatement s = new SqlUpdateStatement { table = TableOf(tn, tn.Count, Is("(") ? null : Alias()) };
            if (Accept("(")) {  // the #Temp batch form: UPDATE t (cols) SELECT cols FROM t#Temp
                do { List<string> c = QualifiedName(); s.columns.Add(new SqlGeneralColumn(c[c.Count - 1])); } while (Accept(","));
                Expect(")");
                s.select = SubSelect();
                return s;
            }
            Expect("SET");
            do {
                List<string> n = QualifiedName();
                Expect("=");
                s.columns.Add(new SqlGeneralColumn(TableOf(n, n.Count - 1, null), n[n.Count - 1], Expr()));
            } while (Accept(","));
            if (Accept("WHERE")) s.criteria = Condition();
            return s;
        }

        private SqlStatement Exec() {
            bool call = Next().Equals("CALL");
            SqlExecStatement s = new SqlExecStatement { call = call };
            List<string> n = QualifiedName();
            s.table = TableOf(n, n.Count, null);
            bool paren = Accept("(");
            if (!(paren && Is(")")) && !lx.IsAtEnd() && !Is(";") && !Is("}")) {
                do {
                    string name = "@p" + (s.columns.Size() + 1);
                    if (!call && Peek.Kind == SqlToken.Param && PeekAt(1).Equals("=")) { name = Next().Text; Next(); }
                    else if (!call && IsName(Peek) && PeekAt(1).Equals("=")) { name = "@" + Next().Value; Next(); }
                    s.columns.Add(new SqlGeneralColumn(name, Expr()));
                } while (Accept(","));
            }
            if (paren) Expect(")");
            return s;
        }

        private SqlStatement CreateTable() {
            Next(); Expect("TABLE");
            SqlCreateTableStatement s = new SqlCreateTableStatement(null);
            if (Accept("IF")) { Expect("NOT"); Expect("EXISTS"); s.ifNotExists = true; }
            List<string> n = QualifiedName();
            s.table = TableOf(n, n.Count, null);
            Expect("(");
            do {
                if (Accept("PRIMARY")) {
                    Expect("KEY"); Expect("(");
                    do { string key = Ident(); foreach (SqlColumnDefinition d in s.definitions) if (SqlExpression.Same(d.ColumnName, key)) d.IsKey = true; } while (Accept(","));
                    Expect(")");
                    continue;
                }
                if (Is("CONSTRAINT") || Is("UNIQUE") || Is("KEY") || Is("INDEX") || Is("FOREIGN")) { SkipItem(); continue; }
                SqlColumnDefinition def = new SqlColumnDefinition { ColumnName = Ident(), DataType = Ident() };
                if (Accept("(")) {
                    def.ColumnSize = Next().Text;
                    if (Accept(",")) def.Scale = Next().Text;
                    Expect(")");
                }
                while (!Is(",") && !Is(")") && !lx.IsAtEnd()) {
                    if (Accept("NOT")) { Expect("NULL"); def.IsNullable = false; }
                    else if (Accept("NULL")) def.IsNullable = true;
                    else if (Accept("PRIMARY")) { Expect("KEY"); def.IsKey = true; }
                    else if (Is("AUTO_INCREMENT") || Is("AUTOINCREMENT") || Is("IDENTITY")) {
                        def.AutoIncrement = Next().Text;
                        if (Accept("(")) while (!Accept(")")) Next();
                    } else if (Accept("DEFAULT")) def.DefaultValue = Unary().Evaluate().GetValueAsString(null);
                    else if (Accept("COMMENT") || Accept("COLLATE")) Next();
                    else if (Accept("CHARACTER")) { Expect("SET"); Next(); }
                    else Next();
                }
                s.definitions.Add(def);
            } while (Accept(","));
            Expect(")");
            while (!lx.IsAtEnd() && !Is(";")) Next();
            return s;
        }

        private void SkipItem() {
            int depth = 0;
            while (!lx.IsAtEnd() && !(depth == 0 && (Is(",") || Is(")")))) {
                if (Is("(")) depth++; else if (Is(")")) depth--;
                Next();
            }
        }

        private SqlStatement Cache(SqlCacheStatement s) {
            Next();
            if (Is("OPEN") || Is("COMMIT") || Is("ROLLBACK")) {
                string w = Next().Text.ToUpperInvariant();
                s.openTransaction = w == "OPEN"; s.commitTransaction = w == "COMMIT"; s.rollbackTransaction = w == "ROLLBACK";
                Accept("TRANSACTION");
                s.transactionId = Next().Value;
                return s;
            }
            if (Accept("RENAME")) {
                List<string> from = QualifiedName();
                s.table = TableOf(from, from.Count, null);
                Expect("TO");
                s.renameTo = Ident();
                return s;
            }
            while (BareCacheOption(s)) { }
            if (!Is("WITH") && !Is("SELECT") && !Is("GETDELETED")) { List<string> n = QualifiedName(); s.table = TableOf(n, n.Count, null); }
            while (BareCacheOption(s)) { }
            if (Accept("WITH")) {
                do {
                    string opt = Next().Text.ToUpperInvariant();
                    switch (opt) {
                        case "TRUNCATE": s.truncate = true; break;
                        case "AUTOCOMMIT": s.autoCommit = true; break;
                        case "SCHEMAONLY": s.schemaOnly = true; break;
                        case "DROPEXISTING": s.dropExisting = true; break;
                        case "ALTERSCHEMA": s.alterSchema = true; break;
                        case "CONTINUEONERROR": s.continueOnError = true; break;
                        case "SKIPDELETED": s.skipDeleted = true; break;
                        case "TRANSACTIONID": Accept("="); s.transactionId = Next().Value; break;
                        default: throw new ProviderException("SqlParser", "Malformed SQL Statement: Unknown CACHE option '" + opt + "'.");
                    }
                } while (Accept(","));
            }
            if (Is("SELECT")) s.inner = SubSelect();
            else if (Is("GETDELETED")) s.inner = (SqlQueryStatement)GetDeleted();
            return s;
        }

        // the bare forms SCHEMA ONLY and ALTER SCHEMA
        private bool BareCacheOption(SqlCacheStatement s) {
            if (Is("SCHEMA") && PeekAt(1).Equals("ONLY")) s.schemaOnly = true;
            else if (Is("ALTER") && PeekAt(1).Equals("SCHEMA")) s.alterSchema = true;
            else return false;
            Next(); Next();
            return true;
        }

        private SqlStatement GetDeleted() {
            Next(); Expect("FROM");
            SqlGetDeletedStatement s = new SqlGetDeletedStatement();
            s.columns.Add(new SqlWildcardColumn());
            s.tables.Add(TablePrimary());
            if (Accept("WHERE")) s.criteria = Condition();
            s.parameters = parameters;
            s.dialect = dialect;
            return s;
        }
    }
}
