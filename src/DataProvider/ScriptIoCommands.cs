// Script ops that send an HTTP request (HttpConnection) and read a JSON or XML document into rows (JsonFlattener, XmlEventWriter).
using System.Text;

namespace DataProvider
{
	internal class HttpRequestCommand : INamedNode
	{
		public string GetDescription()
		{
			return "<mirorel:info desc='Sends an HTTP request and returns the status, the response headers and the body.'><input name='url' desc='The url (http:// or https://).' required='true' /><input name='method' desc='GET, POST, PUT, DELETE...' /><input name='data' desc='The body to send.' /><input name='contenttype' desc='The content type of the body.' /><input name='user' /><input name='password' /><input name='authscheme' desc='basic, digest, ntlm, negotiate or none.' /><input name='header:name#' /><input name='header:value#' /><input name='cookie:*' /><input name='timeout' /><input name='connectionid' desc='Keeps the connection alive under this id (see closeConnection).' /><output name='http:statuscode' /><output name='http:statustext' /><output name='header:*' /><output name='http:content' /></mirorel:info>";
		}

		public void Execute(ISchemaWriter writer)
		{
			IValueBag input = writer.GetInputItem();
			string id = writer.GetString("connectionid");
			HttpConnection http = new HttpConnection(input, ValueHelper.IsNullOrEmpty(id) ? null : id, "http");
			string data = writer.GetString("data");
			string text = http.Send(writer.GetString("method"), writer.GetString("url"), data == null ? null : Encoding.UTF8.GetBytes(data), writer.GetString("contenttype"));
			IValueBag result = writer.GetResultItem();
			result.Set("http:statuscode", "" + http.GetStatusCode());
			result.Set("http:content", text);
			NodeEnumerator names = http.GetResponseHeaders().GetKeys();
			while (names.MoveNext())
			{
				string name = (string)names.GetCurrent();
				result.Set("header:" + name.ToLowerInvariant(), "" + http.GetResponseHeaders().Get(name));
			}
			writer.Flush();
		}
	}

	internal class JsonReadCommand : INamedNode
	{
		public string GetDescription()
		{
			return "<mirorel:info desc='Reads a JSON document into rows.'><input name='text' desc='The JSON document.' required='true' /><input name='repeatelement' desc='The path whose items are rows, as /json/items.' required='true' /><input name='pushmode' desc='pusheachentry, pushasdelimited or pushwithindex for arrays of values.' /><input name='map:*' desc='A column taken from a path.' /><input name='rawmap:*' desc='A column holding the raw JSON of a path.' /><output name='*' desc='The values of each row.' /></mirorel:info>";
		}

		public void Execute(ISchemaWriter writer)
		{
			IValueBag input = writer.GetInputItem();
			JsonFlattener reader = new JsonFlattener(writer, writer.GetString("repeatelement"), writer.GetString("pushmode"));
			foreach (string key in input.kM("map:*")) reader.MapColumn(key.Substring(4), input.GetValue(key));
			foreach (string key in input.kM("rawmap:*")) reader.MapRaw(key.Substring(7), input.GetValue(key), JsonFlattener.JsonFormat);
			reader.Read(writer.GetString("text"));
		}
	}

	internal class XmlReadCommand : INamedNode
	{
		public string GetDescription()
		{
			return "<mirorel:info desc='Reads an XML document into rows.'><input name='text' desc='The XML document.' required='true' /><input name='repeatelement' desc='The element that makes a row, as /root/item, or /root/* for each child.' required='true' /><input name='map:*' desc='A column taken from an element or attribute path (/root/item@id).' /><output name='*' desc='The values of each row.' /></mirorel:info>";
		}

		public void Execute(ISchemaWriter writer)
		{
			IValueBag input = writer.GetInputItem();
			XmlEventWriter reader = new XmlEventWriter(writer, writer.GetString("repeatelement"));
			foreach (string key in input.kM("map:*")) reader.MapColumn(key.Substring(4), input.GetValue(key));
			reader.Read(writer.GetString("text"));
		}
	}
}
