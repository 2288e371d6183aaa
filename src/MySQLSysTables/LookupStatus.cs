// Where the metadata of a table comes from, and which pseudo columns a rule applies to.
namespace DataProvider
{
    public enum LookupStatus { Direct, Backend, Metadata, Script }

    public enum PseudoColumnMode { All, Include, Exclude }
}
