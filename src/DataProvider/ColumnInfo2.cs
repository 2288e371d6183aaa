// A column name split into its namespace prefix and local name ("rss:title").
namespace DataProvider
{
    public class ColumnInfo2
    {
        public string Prefix;
        public string Name;

        public ColumnInfo2(string prefix, string name)
        {
            Prefix = prefix;
            Name = name;
        }

        public string g { get { return Prefix; } }
        public string e { get { return Name; } }
    }
}
