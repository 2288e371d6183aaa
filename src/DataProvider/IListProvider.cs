/*
 * A chained lookup that also exposes ExportOptions.
 */
namespace DataProvider {
	internal interface IListProvider : IChainedLookup {
		ExportOptions GetExportOptions();
	}
}
