/*
 * Declares a source that supplies a value reader, a document writer and key values, plus path,
 * method and role checks.
 */
namespace DataProvider {
	internal interface IDocumentSource {
		string GetPath();
		IValueReader GetReader();
		IDocumentWriter GetWriter();
		IKeyValueSource GetKeyValues();
		string GetMethod();
		bool IsSecure();
    bool IsInRole(string role);
    string MapPath(string path);
    IValueReader Q();
    IDocumentWriter Y();
    bool Y(string role);
    string X();
    void Initialize();
	}
}
