// What a script request is run for.
namespace DataProvider
{
    public enum AuthTrigger { None, NA, GA, Query, NextPage, Metadata, Info, Internal, Scripted, DataAccess, Ddl }
}
