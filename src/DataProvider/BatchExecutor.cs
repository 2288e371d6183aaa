/*
 * Collects SQL commands into a batch and runs them over one connection, recording rows affected
 * per entry. Parameterized commands remember the first insert, update and delete parser seen, and
 * at execution each of those is built and prepared once, then reused for every entry whose
 * original SQL text matches it; other entries get a fresh statement. After a run the batch is
 * marked executed: a second run returns an empty array, and adding a command first clears the old
 * entries. BatchEntry holds each command's parser, its parameter copies and its rows-affected
 * count.
 */
using System;

namespace DataProvider {
	internal class BatchExecutor : IQueryExecutor {
		private BaseConnection connection;
		private ExpressionList<BatchEntry> entries;
		private EvdeFen.Sql.SqlParser insertParser;
		private EvdeFen.Sql.SqlParser updateParser;
		private EvdeFen.Sql.SqlParser deleteParser;
		private bool executed;
		public BatchExecutor(BaseConnection conn) {
			connection = conn;
			entries = new ExpressionList<BatchEntry>();
			insertParser = null;
			updateParser = null;
			deleteParser = null;
			executed = false;
		}

		public void AddCommand(EvdeFen.Sql.SqlParser parser) {
			// Adding to an already executed batch starts a new batch rather than appending to the
			// old entries.
			if (executed) {
				Reset();
			}
			entries.Add(new BatchEntry(parser, null));
		}

		public void AddParameterizedCommand(EvdeFen.Sql.SqlParser parser, ExpressionList<EvdeFen.Sql.QueryParameter> parameters) {
			if (executed) {
				Reset();
			}
			// Only the first parser of each kind is kept as the shared template; later ones of the
			// same kind are still queued, and at execution they are matched to it by SQL text.
			if (parser.GetInsert() != null && insertParser == null) {
				insertParser = parser;
			} else if (parser.GetUpdate() != null && updateParser == null) {
				updateParser = parser;
			} else if (parser.GetDelete() != null && deleteParser == null) {
				deleteParser = parser;
			}
			// Each parameter is cloned into a new list, so the entry holds its own parameter
			// objects rather than the caller's list.
			ExpressionList<EvdeFen.Sql.QueryParameter> copies = new ExpressionList<EvdeFen.Sql.QueryParameter>();
			for (int index = 0; index < parameters.GetCount(); ++index) {
				copies.Add((EvdeFen.Sql.QueryParameter)parameters.GetItem(index).Clone());
			}
			entries.Add(new BatchEntry(parser, copies));
		}

		public void Reset() {
			entries.Clear();
			insertParser = null;
			updateParser = null;
			deleteParser = null;
			executed = false;
		}

		public int[] ExecuteBatch() {
			// An executed batch is not run again until Reset or a newly added command clears it;
			// the caller gets an empty array instead.
			if (executed) {
				return new int[0];
			}
			StatementFactory factory = new StatementFactory();
			if (insertParser != null || updateParser != null || deleteParser != null) {
				StatementBase insertStatement = null;
				StatementBase updateStatement = null, deleteStatement = null;
				if (insertParser != null) {
					insertStatement = factory.CreateFromParser(connection, insertParser);
					insertStatement.PrepareStatement();
				}
				if (updateParser != null) {
					updateStatement = factory.CreateFromParser(connection, updateParser);
					updateStatement.PrepareStatement();
				}
				if (deleteParser != null) {
					deleteStatement = factory.CreateFromParser(connection, deleteParser);
					deleteStatement.PrepareStatement();
				}
				using (var enumerator = entries.GetEnumerator2()) {
					while (enumerator.MoveNext()) {
						BatchEntry entry = enumerator.Current;
						StatementBase statement = null;
						string sqlText = entry.GetParser().GetOriginal();
						// Matching uses exact original SQL text, so a command that differs only in
						// whitespace or letter case does not reuse the prepared statement and gets
						// its own.
						if (insertParser != null && sqlText == insertParser.GetOriginal()) {
							statement = insertStatement;
						} else if (updateParser != null && sqlText == updateParser.GetOriginal()) {
							statement = updateStatement;
						} else if (deleteParser != null && sqlText == deleteParser.GetOriginal()) {
							statement = deleteStatement;
						}
						if (statement == null) {
							statement = factory.CreateFromParser(connection, entry.GetParser());
						}
						if (statement != null) {
							EvdeFen.Sql.IResultSet result = statement.ExecuteQuery2(entry.GetParameters());
							entry.SetRowsAffected(result.GetRowsAffected());
							result.Close();
						}
					}
				}
			} else {
				using (var enumerator = entries.GetEnumerator2()) {
					while (enumerator.MoveNext()) {
						BatchEntry entry = enumerator.Current;
						StatementBase statement = factory.CreateFromParser(connection, entry.GetParser());
						EvdeFen.Sql.IResultSet result = statement.ExecuteQuery2(entry.GetParameters());
						entry.SetRowsAffected(result.GetRowsAffected());
						result.Close();
					}
				}
			}
			// Results are read back from the entries in insertion order, so index i of the array
			// is the count for the i-th added command.
			int count = 0;
			if (entries != null) {
				count = entries.GetCount();
			}
			int[] rowsAffected = new int[count];
			for (int index = 0; index < count; ++index) {
				rowsAffected[index] = entries.GetItem(index).GetRowsAffected();
			}
			executed = true;
			return rowsAffected;
		}

		public int GetRowsAffected(int index) {
			// Out-of-range indexes give 0 rather than throwing, here and in the error and
			// parameter getters below.
			if (index > -1 && index < entries.GetCount()) {
				return entries.GetItem(index).GetRowsAffected();
			}
			return 0;
		}

		public Exception GetError(int index) {
			if (index > -1 && index < entries.GetCount()) {
				return entries.GetItem(index).GetError();
			}
			return null;
		}

		public ExpressionList<EvdeFen.Sql.QueryParameter> GetParameters(int index) {
			if (index > -1 && index < entries.GetCount()) {
				return entries.GetItem(index).GetParameters();
			}
			return null;
		}

		public int Count() {
			int count = entries.GetCount();
			return count;
		}
	}

	internal class BatchEntry {
		private EvdeFen.Sql.SqlParser parser;
		private ExpressionList<EvdeFen.Sql.QueryParameter> parameters;
		private int rowsAffected;
		private Exception error;
		public BatchEntry(EvdeFen.Sql.SqlParser sqlParser, ExpressionList<EvdeFen.Sql.QueryParameter> queryParameters) {
			parser = sqlParser;
			parameters = queryParameters;
			rowsAffected = 0;
		}

		public EvdeFen.Sql.SqlParser GetParser() {
			EvdeFen.Sql.SqlParser result = parser;
			return result;
		}

		public void SetRowsAffected(int count) {
			rowsAffected = count;
		}

		public void SetError(System.Exception exception) {
			error = exception;
		}

		public int GetRowsAffected() {
			int result = rowsAffected;
			return result;
		}

		public Exception GetError() {
			Exception result = error;
			return result;
		}

		public ExpressionList<EvdeFen.Sql.QueryParameter> GetParameters() {
			ExpressionList<EvdeFen.Sql.QueryParameter> result = parameters;
			return result;
		}
	}
}
