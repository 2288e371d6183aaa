/*
 * Declares read access to an incoming request: method and post check, path, URL and raw URL, query
 * string and values, form fields and file names, headers, cookies and server variables, content
 * type and length, client address, user agent, host, user name, the body as text or as a
 * ResponseStream, and a setter for the path.
 */
namespace DataProvider {
	internal interface IValueReader {
    bool IsPost();
    bool HasParameter(string name);
    string GetMethod();
		string[] GetHeaderNames();
		string GetHeader(string name);
		string GetPath();
		string[] GetQueryNames();
		string GetQueryValue(string name);
		string GetQueryString();
		string GetContentType();
		string GetRemoteAddress();
    string GetFormValue(string name);
    string[] GetFormNames();
    int GetContentLength();
		string GetUserAgent();
    string GetHost();
		string GetUrl();
		string GetRawUrl();
		ResponseStream GetInputStream();
		string GetCookie(string name);
		string[] GetCookieNames();
		string[] GetHeaderValues(string name);
    string GetServerVariable(string name);
    string GetFileName(string name);
		string[] GetFileNames();
		string[] GetServerVariableNames();
		string GetUserName();
		string GetBody();
    void SetPath(string path);
    string A(string name);
    string k(string name);
    string w();
    string d();
    string X();
    string g();
    string v();
	}
}
