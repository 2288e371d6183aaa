/*
 * Rewrites a parsed select statement before it goes to the data source. In ORDER BY, GROUP BY,
 * HAVING and criteria clauses, a plain column named like a formula column's alias is replaced by
 * that formula unless its function runs on the server. In the select list, client-side formulas
 * and operation columns are expanded into the plain columns they read, and constant columns are
 * dropped. The constructor takes one snapshot of the statement's general and formula columns, and
 * the Visit overrides read it while the base SqlModifier walks each clause with _clause and
 * _statement set. When the source does not resolve aliases itself, columns are also qualified
 * against the snapshot.
 */
using System;

using EvdeFen.Sql;

namespace DataProvider {
    //
    // Summary:
    //     Rewrites column references that point to formula aliases and expands formula
    //     and expression columns of a query.
    internal sealed class FormulaAliasModifier : SqlModifier {
        /// <summary>
        /// Decides, per table name and function name, whether a formula is left for the server or
        /// handled on the client.
        /// </summary>
        private IFunctionResolver functionResolver;

        private DbOption options;

        /// <summary>
        /// Plain select-list columns captured at construction; they are the target for
        /// qualification and the source for expansion.
        /// </summary>
        private SqlCollection<SqlColumn> columns;

        /// <summary>
        /// Formula columns of the select list, searched by alias when a clause refers to one.
        /// </summary>
        private SqlCollection<SqlFormulaColumn> formulaColumns;

        private SqlParser parser;

        /// <summary>
        /// Collects columns at once, so the parser must already hold its statement; later changes
        /// to the select list are not seen by the snapshots.
        /// </summary>
        protected internal FormulaAliasModifier(SqlParser sqlParser, IFunctionResolver resolver, DbOption dbOption) {
            functionResolver = resolver;
            options = dbOption;
            parser = sqlParser;
            CollectColumns();
        }

        /// <summary>
        /// Constant, operation and other column kinds go into neither list.
        /// </summary>
        private void CollectColumns() {
            columns = new SqlCollection<SqlColumn>();
            formulaColumns = new SqlCollection<SqlFormulaColumn>();
            SqlCollectionEnum<SqlColumn> enumt = parser.GetStatement().GetColumns().GetEnumerator();
            try {
                while (enumt.MoveNext()) {
                    SqlColumn newColumn = enumt.Current;
                    if (newColumn is SqlGeneralColumn) {
                        columns.Add(newColumn);
                    } else if (newColumn is SqlFormulaColumn) {
                        formulaColumns.Add((SqlFormulaColumn) newColumn);
                    }
                }
            } finally {
                // Disposes the enumerator even when an Add throws.
                if (enumt != null) {
                    ((IDisposable)enumt).Dispose();
                }
            }
        }

        private bool ShouldQualifyColumns() {
            // Qualifying is needed only when the source cannot resolve aliases, hence the inverted
            // option.
            bool result = !options.GetSourceResolvesAliases();
            return result;
        }

        //
        // Summary:
        //     Decides whether the function of the formula column is evaluated on the server.
        private bool IsServerSideFunction(string t, SqlFormulaColumn w) {
            // The formula column's name is the function name looked up.
            return functionResolver.IsServerSideFunction(t, w.GetColumnName());
        }

        protected override SqlColumn Visit(SqlColumn column) {
            // In the select list columns are only qualified; alias substitution happens only in
            // the other clauses.
            if (_clause == SqlModifier.CLAUSE_TYPE.COLUMNS) {
                if (ShouldQualifyColumns()) {
                    column = SqlNormalizer.QualifyColumn(column, columns);
                }
            } else if (_clause == SqlModifier.CLAUSE_TYPE.ORDERBY || _clause == SqlModifier.CLAUSE_TYPE.GROUPBY || _clause == SqlModifier.CLAUSE_TYPE.HAVING || _clause == SqlModifier.CLAUSE_TYPE.CRITERIA) {
                // Only a plain column can refer to an alias; the first formula whose alias matches
                // case-insensitively wins, so of TOTAL and total the earlier one is used.
                bool found = false;
                SqlFormulaColumn formula = null;
                if (column is SqlGeneralColumn) {
                    SqlCollectionEnum<SqlFormulaColumn> r = formulaColumns.GetEnumerator();
                    try {
                        while (r.MoveNext()) {
                            SqlFormulaColumn w = r.Current;
                            if (w.HasAlias() && ValueHelper.EqualsIgnoreCase(w.GetAlias(), column.GetColumnName())) {
                                found = true;
                                formula = w;
                                break;
                            }
                        }
                    } finally {
                        if (r != null) {
                            ((IDisposable)r).Dispose();
                        }
                    }
                }
                if (found) {
                    // A server-side formula keeps the alias reference unqualified for the server
                    // to resolve; otherwise the formula replaces it, so the clause no longer
                    // depends on an alias the source cannot see.
                    if (!IsServerSideFunction(_statement.GetTableName(), formula)) {
                        column = formula;
                    }
                } else {
                    // Unmatched columns, and any non-plain column, are qualified as in the select
                    // list.
                    if (ShouldQualifyColumns()) {
                        column = SqlNormalizer.QualifyColumn(column, columns);
                    }
                }
            }
            return column;
        }

        protected override SqlOrderSpec Visit(SqlOrderSpec it) {
            // Order specs are rewritten only in ORDER BY and only when qualifying is required, so
            // with alias-resolving sources an ORDER BY alias stays as written.
            if (_clause == SqlModifier.CLAUSE_TYPE.ORDERBY && ShouldQualifyColumns()) {
                if (it.GetExpr() is SqlColumn) {
                    SqlColumn newColumn = Visit((SqlColumn) it.GetExpr());
                    // Keeps the sort direction and null-ordering flags of the old spec.
                    it = new SqlOrderSpec(newColumn, it.GetOrder(), it.IsNullsFirst(), it.HasNulls());
                }
            }
            return it;
        }

        /// <summary>
        /// Builds a new collection and tracks in tF whether any item differs; when nothing changed
        /// the original collection is returned unchanged.
        /// </summary>
        protected override SqlCollection<P> Visit<P>(SqlCollection<P> t) {
            SqlCollection<P> results = new SqlCollection<P>();
            bool tF = false;
            SqlCollectionEnum<P> enu = t.GetEnumerator();
            
            try {
                while (enu.MoveNext()) {
                    P entry = enu.Current;
                    SqlColumn newC;
                    if (entry is SqlColumn) {
                        newC = Visit((SqlColumn)(object) entry);
                        // Any replacement by reference, even an equal column, counts as a change.
                        if ((object)newC != (object)entry) {
                            tF = true;
                        }
                        // A client-side formula is replaced by the plain columns it reads, so the
                        // source returns its inputs instead of the formula.
                        if (_clause == SqlModifier.CLAUSE_TYPE.COLUMNS && newC is SqlFormulaColumn) {
                            bool wF = IsServerSideFunction(_statement.GetTableName(), (SqlFormulaColumn) newC);
                            if (!wF) {
                                SqlCollection<SqlColumn> colls = SqlNormalizer.ExpandFormulaColumns(newC, columns);
                                SqlCollectionEnum<SqlColumn> ir = colls.GetEnumerator();
                                try {
                                    while (ir.MoveNext()) {
                                        SqlColumn SC = ir.Current;
                                        results.Add((P)(object) SC);
                                    }
                                } finally {
                                    if (ir != null) {
                                        ((IDisposable)ir).Dispose();
                                    }
                                }
                                tF = true;
                            } else {
                                // Server-side formulas stay in the select list.
                                results.Add((P)(object) newC);
                            }
                        } else if (_clause == SqlModifier.CLAUSE_TYPE.COLUMNS && newC is SqlOperationColumn) {
                            // Operation columns are expanded without asking the function resolver.
                            SqlCollection<SqlColumn> colls = SqlNormalizer.ExpandFormulaColumns(newC, columns);
                            SqlCollectionEnum<SqlColumn> ir = colls.GetEnumerator();
                            try {
                                while (ir.MoveNext()) {
                                    SqlColumn SC = ir.Current;
                                    results.Add((P)(object) SC);
                                }
                            } finally {
                                if (ir != null) {
                                    ((IDisposable)ir).Dispose();
                                }
                            }
                            tF = true;
                        } else if (_clause == SqlModifier.CLAUSE_TYPE.COLUMNS && newC is SqlConstantColumn) {
                            // Constant columns are removed without replacement.
                            tF = true;
                        } else {
                            results.Add((P)(object) newC);
                        }
                    } else if (entry is SqlOrderSpec) {
                        SqlOrderSpec newSpec = Visit((SqlOrderSpec)(object) entry);
                        if ((object)newSpec != (object)entry) {
                            // A null spec is dropped from the collection.
                            if (newSpec != null) {
                                results.Add((P)(object) newSpec);
                            }
                            tF = true;
                        } else {
                            results.Add(entry);
                        }
                    } else {
                        results.Add(entry);
                    }
                }
            } finally {
                if (enu != null) {
                    ((IDisposable)enu).Dispose();
                }
            }
            if (tF) {
                // If every item was removed, e.g. a select list of one constant only, COLUMN1 with
                // value 1 keeps the select list non-empty.
                if (_clause == SqlModifier.CLAUSE_TYPE.COLUMNS && 0 == results.Size()) {
                    SqlConstantColumn newColumn = new SqlConstantColumn("COLUMN1", new SqlValueExpression(SqlValueType.NUMBER, "1"));
                    results.Add((P)(object) newColumn);
                }
                return results;
            } else {
                return t;
            }
        }
    }
}
