/*
 * Pairs a parsed query with its command type, and can also hold a prepared result set together
 * with its column schemas keyed by string. SetPrepared records both values in one step.
 */
using DataProvider;


namespace EvdeFen.Sql
{
	public class SQLQuery
	{
		private readonly SqlParser _query;
		private readonly int _commandType;
		private IResultSet _preparedResults;
		private TypedHashtable<string, ExpressionList<ColumnInfo>> _preparedSchemas;

		public SQLQuery(SqlParser query, int commandType)
		{
			_query = query;
			_commandType = commandType;
		}

		public SqlParser GetQuery()
		{
			return _query;
		}

		public int GetCommandType()
		{
			return _commandType;
		}

		public IResultSet GetPreparedResult()
		{
			return _preparedResults;
		}

		public TypedHashtable<string, ExpressionList<ColumnInfo>> GetPreparedSchema()
		{
			return _preparedSchemas;
		}

		public void SetPrepared(IResultSet rs, TypedHashtable<string, ExpressionList<ColumnInfo>> schemas)
		{
			_preparedResults = rs;
			_preparedSchemas = schemas;
		}

		public bool IsPrepared()
		{
			// Only the result set is checked, so a call to SetPrepared with a null result set and
			// non-null schemas still reports not prepared.
			return _preparedResults != null;
		}
	}
}
