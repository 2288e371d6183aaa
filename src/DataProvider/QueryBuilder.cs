using EvdeFen.Sql;

namespace DataProvider
{
    class QueryBuilder
    {

    }
}
