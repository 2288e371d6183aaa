/*
 * Declares the output side: callers add or replace headers, set a status code with or without a
 * description, read it back, choose content type and buffering, write text, redirect or reset.
 */
namespace DataProvider {
	internal interface IDocumentWriter {
		void AddHeader(string name, string value);
		void SetHeader(string name, string value);
		void Reset();
    void SetStatus(int code, string description);
    bool IsCommitted();
    void SetStatusCode(int code);
    int GetStatusCode();
    void SetContentType(string contentType);
		void Write(string text);
		void Redirect(string url);
		void SetBuffered(bool buffered);
		string GetContentType();
    int i();
    void h(int code);
    void H(int code, string description);
	}
}
