/*
 * Declares callbacks for running SQL: the start and end of a statement, result sets, output
 * parameters and return values as IResultSet, error codes and leveled messages, and inserted,
 * deleted or updated rows tagged by change set.
 */
using System;
using EvdeFen.Sql;
namespace DataProvider {
	internal interface IResultSetHandler {
		void OnStatementStart(string sql, Boolean isQuery);
		void OnStatementEnd(string sql, Boolean success);
		void OnResultSet(string sql, IResultSet results);
		void OnOutputParameters(string sql, IResultSet results);
		void OnReturnValue(string sql, IResultSet results);
		void OnError(int code, string message);
		void OnMessage(int level, string message);
		void OnInsert(string changeSet, IResultSet row);
		void OnDelete(string changeSet, IResultSet row);
		void OnUpdate(string changeSet, IResultSet row);
	}
}
