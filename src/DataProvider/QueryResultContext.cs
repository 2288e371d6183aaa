/*
 * Holds a connection, command text and parser, plus two result sets assigned after construction.
 * Rows come only from a second result set that is an EmptyResultWrapper. GetLastResults returns
 * those rows for a non-empty name when there is at least one row, and otherwise returns a new
 * empty list. CloseResultSets releases both sets.
 */
using System;

namespace DataProvider {
	internal class QueryResultContext {
		private BaseConnection connection;
		private string commandText;
		private EvdeFen.Sql.SqlParser parser;
		private EvdeFen.Sql.IResultSet firstResultSet;
		private EvdeFen.Sql.IResultSet secondResultSet;
		public QueryResultContext(BaseConnection conn, String text, EvdeFen.Sql.SqlParser sqlParser) {
			connection = conn;
			commandText = text;
			parser = sqlParser;
		}

		public string GetCommandText() {
			string text = commandText;
			return text;
		}

		public void SetSecondResultSet(EvdeFen.Sql.IResultSet resultSet) {
			secondResultSet = resultSet;
		}

		public void SetFirstResultSet(EvdeFen.Sql.IResultSet resultSet) {
			firstResultSet = resultSet;
		}

		public ExpressionList<IValueBag> GetResults() {
			// Any other kind of result set, including null, yields null rather than rows.
			if (secondResultSet is EmptyResultWrapper) {
				return ((EmptyResultWrapper)secondResultSet).GetRows();
			}
			return null;
		}

		public ExpressionList<IValueBag> GetLastResults(string name) {
			ExpressionList<IValueBag> results = GetResults();
			if (!ValueHelper.IsNullOrEmpty(name) && results != null && results.GetCount() > 0) {
				if (name == null || name.Equals("") || StringHelper.EqualsIgnoreCase(name, name)) {
					int verbosity = connection.GetIntProperty("Verbosity", 1);
					string logFile = connection.GetLogFile();
					if (verbosity >= 5 && !ValueHelper.IsNullOrEmpty(logFile)) {
						// A ProviderException while reading the row or writing the log is
						// swallowed, so the results are still returned.
						try {
							string text = "";
							IValueBag last = results.GetItem(results.GetCount() - 1);
							string[] keys = last.GetKeys();
							for (int index = 0; index < keys.Length; ++index) {
								if (text.Length > 0) {
									text += " ; ";
								}
								// Keys a and b give "a : x ; b : y"; the separator goes only
								// before the second and later pairs.
								text = text + keys[index] + " : " + last.GetValue(keys[index], 0);
							}
							connection.WriteLog("[LastResults] " + text + "\r\n", 5);
						} catch (ProviderException) {
						}
					}
					return results;
				}
			}
			var empty = new ExpressionList<IValueBag>();
			return empty;
		}

		public void CloseResultSets() {
			if (firstResultSet != null) {
				// Each close is tried on its own, so a failure on the first set cannot skip the
				// second.
				try {
					firstResultSet.Close();
				} catch (System.Exception) {
				}
			}
			if (secondResultSet != null) {
				try {
					secondResultSet.Close();
				} catch (System.Exception) {
				}
			}
			return;
		}
	}
}
