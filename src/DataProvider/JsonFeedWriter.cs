/*
 * Serializes query results into JSON-shaped output, in OData version 1–4 layouts, and writes
 * service documents as Atom XML or JSON. The feed writers are driven in order: Initialize,
 * WriteFeedHeader, one WriteEntryRecord per entry, then WriteFeedFooter. Each step appends to the
 * shared Output buffer, and FlushResponse sends it on. The service-document writers start lazily:
 * the first ProcessItem or Flush calls InitializeBaseUrl, which writes the header. Each entry or
 * item is then appended, and Flush closes the document. The ProtocolVersion comparisons pick the
 * property names and envelope used at every step, so header and footer must agree on version.
 */
using System;

namespace DataProvider
{

	internal class JsonFeedWriter : FeedResponseWriter
	{
		public override void Initialize(ScriptContext f)
		{
			base.Initialize(f);
			// For example, ContainerName "Sales" and EntitySetName "Orders" give
			// "InternalSalesSchema.Orders", which is written as the "type" in each entry's
			// metadata below version 3.
			typeName = "Internal" + ContainerName + "Schema." + EntitySetName;

			// entryUri is captured once here, so FeedTitle must already hold its final value when
			// base.Initialize returns.
			entryUri = JsonFormatter.y(BaseUrl) + FeedTitle;
		}

		protected internal override bool IsJson()
		{
			bool f = true;
			return f;
		}

		public static string MetadataPropertyName = "__metadata";

		public static string UriPropertyName = "uri";

		public static string TypePropertyName = "type";

		protected internal override void WriteErrorBody(ScriptContext f, ProviderException k)
		{
			base.WriteErrorBody(f, k);
			// Setting this flag makes WriteFeedFooter write nothing, so no closing brackets or
			// flush follow the error body.
			errorWritten = true;
		}

		protected internal override void WriteFeedHeader(ScriptContext f, ElementInfo k)
		{
			string t = FeedNode.GetValue("odata:callback", true);
			string x;

			// The callback wrapper is only opened when the name passes IsCallbackName, and
			// WriteFeedFooter repeats the same test before writing the closing ");". Both places
			// must keep the same check.
			bool z = Helpers.IsNullOrEmpty(t) || !IsCallbackName(t);
			if (!z)
			{
				this.Output.Append(t).Append("(");
			}
			// Version 3 and above write one object with a metadata URL, an optional count and a
			// "value" array. Lower versions wrap a bare array, and version 2 names it "results".
			z = !(ProtocolVersion >= ODataWriterBase.Version3);
			if (!z)
			{
				z = !(ProtocolVersion >= ODataWriterBase.Version4);
				if (!z)
				{
					this.Output.Append("{\"@odata.context\":\"");
				}
				else
				{
					this.Output.Append("{\"odata.metadata\":\"");
				}
				this.Output.Append(JsonFormatter.y(BaseUrl)).Append("$metadata#").Append(FeedTitle).Append("\",");
				x = FeedNode.GetValue("odata:return_count", true);
				z = Helpers.IsNullOrEmpty(x);
				if (!z)
				{
					z = !(ProtocolVersion >= ODataWriterBase.Version4);
					if (!z)
					{
						// The count text is inserted unquoted, so it is written as a JSON number.
						this.Output.Append("\"@odata.count\":" + x + ",");
					}
					else
					{
						this.Output.Append("\"odata.count\":" + x + ",");
					}
				}
				this.Output.Append("\"value\":[");
			}
			else
			{
				z = !(ProtocolVersion == ODataWriterBase.Version1);
				if (!z)
				{
					this.Output.Append("{\r\n");
					this.Output.Append("");
				}
				else
				{
					this.Output.Append("{\r\n");
					this.Output.Append("");
					this.Output.Append("\"results\": ");
				}
				this.Output.Append("[");
			}
		}

		protected internal override void WriteEntryRecord(ScriptContext f, ElementInfo k)
		{
			this.ItemCount++;
			// This fills KeyPredicate before WriteMetadata appends it to the entry URI below.
			BuildKeyPredicate(k);
			string t;
			bool x;
			NodeEnumerator z;
			string aa, ad, ae;

			bool af = !FormatAsEntry;
			if (!af)
			{
				t = FeedNode.GetValue("odata:callback", true);
				af = Helpers.IsNullOrEmpty(t) || !IsCallbackName(t);
				if (!af)
				{
					this.Output.Append(t).Append("(");
				}
			}
			// entryCount is never reset, so every entry after the first is preceded by a comma.
			// EntriesWritten is reset at each flush and cannot serve this purpose.
			af = entryCount <= 0;
			if (!af)
			{
				this.Output.Append(", ");
			}
			this.Output.Append("{");
			af = !FormatAsEntry;
			if (!af)
			{
				af = !(ProtocolVersion >= ODataWriterBase.Version3);
				if (!af)
				{
					af = !(ProtocolVersion >= ODataWriterBase.Version4);
					if (!af)
					{
						this.Output.Append("\"@odata.context\":\"").Append(JsonFormatter.y(BaseUrl)).Append("$metadata#").Append(FeedTitle).Append("/$entity\"");
					}
					else
					{
						this.Output.Append("\"odata.metadata\":\"").Append(JsonFormatter.y(BaseUrl)).Append("$metadata#").Append(FeedTitle).Append("/@Element\"");
					}
					WriteSeparator();
				}
				else
				{
					this.Output.Append("");
				}
			}
			// Below version 3, each entry starts with a "__metadata" object, so every property
			// after it needs a leading separator.
			af = !(ProtocolVersion < ODataWriterBase.Version3);
			if (!af)
			{
				WriteMetadata(entryUri, typeName);
			}

			x = false;

			// With SelectAll, names come from the element itself. Otherwise they come from
			// PropertyMap and are renamed through GetPropertyName after the type is looked up by
			// the original key.
			af = !SelectAll;
			if (!af)
			{
				z = k.B((string)null).Iterate();
			}
			else
			{
				z = PropertyMap.S();
			}

			while (z.MoveNext())
			{
				aa = (string)z.GetCurrent();
				// A property is written when no selection was given, when "*" was selected, or
				// when its own name was selected.
				af = SelectedProperties.GetCount() <= 0 || SelectedProperties.ContainsKey("*") || SelectedProperties.ContainsKey(aa);
				if (af)
				{
					ad = k.d(aa);
					// A separator is written before every property below version 3. At version 3
					// and above it is written only after the first property, since nothing
					// precedes the first one there.
					af = !(ProtocolVersion < ODataWriterBase.Version3) && !x;
					if (!af)
					{
						WriteSeparator();
					}
					ae = GetPropertyType(aa);
					af = SelectAll;
					if (!af)
					{
						aa = GetPropertyName(aa);
					}
					WriteTypedProperty(aa, ae, ad);
					x = true;
				}
			}
			af = !FormatAsEntry || !(ProtocolVersion <= ODataWriterBase.Version2);
			if (!af)
			{
				this.Output.Append("}");
			}

			this.Output.Append("}");

			EntriesWritten++;
			// When the counter goes past 150, the buffered entries are sent and counting restarts,
			// which keeps Output from growing with the whole result set.
			af = EntriesWritten <= 150;
			if (!af)
			{
				FlushResponse(f);
				EntriesWritten = 0;
			}

			entryCount++;
		}

		protected internal override void WriteFeedFooter(ScriptContext f)
		{
			string k, t, x;
			bool z = !errorWritten;
			if (z)
			{
				// A single-entry response has no array to close, so this step only closes the
				// callback wrapper and flushes.
				z = FormatAsEntry;
				if (!z)
				{
					z = !(ProtocolVersion >= ODataWriterBase.Version3);
					if (!z)
					{
						k = GetNextLink(f);
						// With no next link the object closes directly. Otherwise the array closes
						// and the next-link property ends the object.
						z = !Helpers.IsNullOrEmpty(k);
						if (!z)
						{
							this.Output.Append("]}");
						}
						else
						{
							this.Output.Append("],\r\n");
							z = !(ProtocolVersion >= ODataWriterBase.Version4);
							if (!z)
							{
								this.Output.Append("\"@odata.nextLink\":\"");
							}
							else
							{
								this.Output.Append("\"odata.nextLink\":\"");
							}
							this.Output.Append(k).Append("\"\r\n}");
						}
					}
					else
					{
						this.Output.Append("\r\n]");
						z = !(ProtocolVersion == ODataWriterBase.Version1);
						if (!z)
						{
							this.Output.Append("}");
						}
						else
						{
							// A next URL from the metadata item takes priority, and GetNextLink is
							// the fallback.
							k = f.GetMetaItem().d("odata:nexturl");
							z = !Helpers.IsNullOrEmpty(k);
							if (!z)
							{
								k = GetNextLink(f);
							}
							z = Helpers.IsNullOrEmpty(k);
							if (!z)
							{
								this.Output.Append(",\r\n\"__next\": \"").Append(k).Append("\"");
							}
							// "odata:count" is preferred, with "odata:return_count" as the
							// fallback. Unlike the version 3 count, the value is written as a
							// quoted string.
							t = FeedNode.GetValue("odata:count", true);
							z = !Helpers.IsNullOrEmpty(t);
							if (!z)
							{
								t = FeedNode.GetValue("odata:return_count", true);
							}
							z = Helpers.IsNullOrEmpty(t);
							if (!z)
							{
								this.Output.Append(",\r\n\"__count\": \"").Append(t).Append("\"");
							}
							this.Output.Append("\r\n}\r\n");
							this.Output.Append("}");
						}
					}
				}
				x = FeedNode.GetValue("odata:callback", true);
				z = Helpers.IsNullOrEmpty(x) || !IsCallbackName(x);
				if (!z)
				{
					this.Output.Append(");");
				}

				FlushResponse(f);
			}
		}

		private static bool IsCallbackName(string f)
		{
			// For example, "jQuery.cb_1" or "$cb" pass, while "1cb" or "cb()" fail. Only letters,
			// digits, '_', '$' and '.' are allowed, and the first character cannot be a digit.
			if (string.IsNullOrEmpty(f) || char.IsDigit(f[0]))
			{
				return false;
			}
			foreach (char c in f)
			{
				if (!char.IsLetterOrDigit(c) && c != '_' && c != '$' && c != '.')
				{
					return false;
				}
			}
			return true;
		}

		private void WriteMetadata(string f, string k)
		{
			this.Output.Append("\r\n\"").Append(JsonFeedWriter.MetadataPropertyName).Append("\": {\r\n");
			// Either part may be null and is then left out. The comma is written only when both
			// the uri and the type are present.
			bool t = f == null;
			if (!t)
			{
				this.Output.Append("\"").Append(JsonFeedWriter.UriPropertyName).Append("\": \"").Append(f).Append(this.KeyPredicate.ToString()).Append("\"");
			}
			t = k == null;
			if (!t)
			{
				t = f == null;
				if (!t)
				{
					WriteSeparator();
				}
				this.Output.Append("\"").Append(JsonFeedWriter.TypePropertyName).Append("\": \"").Append(k).Append("\"\r\n");
			}
			this.Output.Append("}");
		}

		/// <summary>
		/// Counts all entries written by this instance and is used only to decide whether a comma
		/// is needed.
		/// </summary>
		private int entryCount = 0;

		private string typeName = null;

		private string entryUri = null;

		private bool errorWritten = false;

		public JsonFeedWriter() : base()
		{
		}
	}
}

namespace DataProvider
{

	internal sealed class CollectionWriter : JsonFeedWriter
	{
		public override void Initialize(ScriptContext f)
		{
			int k;
			FormatOptions t;
			string x, z;

			base.Initialize(f);
			// Forcing feed layout makes the header, separators and footer wrap results in an
			// array.
			FormatAsEntry = false;

			// Because this runs after base.Initialize, the entry URI built there uses the earlier
			// FeedTitle, while the header and footer use this title, for example
			// "Collection(Sales.OrdersOutput)".
			this.FeedTitle = "Collection(" + ContainerName + "." + EntitySetName + "Output)";
			bool ad = Operation == null;
			if (!ad)
			{
				// The columns are replaced by the operation's output aliases, keyed in lower case,
				// and each mapping keeps the alias and its schema.
				this.PropertyMap.Clear();
				k = 0;
				while (k < Operation.arf.GetCount())
				{
					t = (FormatOptions)Operation.arf.GetItem(k);
					x = t.alias;
					z = t.schema;
					this.PropertyMap.Put(x.ToLower(), new FeedResponseWriter.ColumnMapping(x, z));

					k++;
				}
			}
		}

		public override void Flush(ScriptContext f)
		{
			ElementInfo k;

			// A 204 status is set and output is skipped only when there is an operation, it
			// declares no output columns, and no entry was written. Every other case flushes
			// normally.
			bool t = Operation == null || Operation.arf != null && Operation.arf.GetCount() != 0 || ItemCount > 0;
			if (!t)
			{
				k = f.FindItem("_response");
				t = k == null;
				if (!t)
				{
					k.SetValue("statuscode", "" + 204);
				}
			}
			else
			{
				base.Flush(f);
			}
		}

		protected internal override void ApplyStatusCode(ScriptContext f, bool k)
		{
			ElementInfo t = f.FindItem("_response");
			bool x = t == null;
			if (!x)
			{
				x = !k;
				if (!x)
				{
					// A true flag yields 400 and false yields 200. Nothing is set when no
					// "_response" item exists.
					t.SetValue("statuscode", "400");
				}
				else
				{
					t.SetValue("statuscode", "200");
				}
			}
		}
	}
}

namespace DataProvider
{

	internal class ServiceDocumentWriter : ODataWriterBase
	{
		/// <summary>
		/// Set by WriteError, so that Flush does not append a footer after an error.
		/// </summary>
		private bool failed;
		public override void WriteError(ScriptContext f, ProviderException j) { failed = true; base.WriteError(f, j); }
		public override void Flush(ScriptContext f)
		{
			if (failed) return;
			// Starting here means an empty result still produces a complete document with a header
			// and a footer.
			bool j = IsStarted;
			if (!j)
			{
				InitializeBaseUrl(f);
			}

			this.WriteServiceFooter();
			FlushResponse(f);
		}

		public override void ProcessItem(ScriptContext f, ElementInfo j)
		{
			bool k = IsStarted;
			if (!k)
			{
				InitializeBaseUrl(f);
			}

			// Only items with both a kind and a name are written. "entityset" (any case) becomes a
			// collection, and "singleton" is written only from version 4 on. All other kinds are
			// skipped.
			k = j == null || ValueHelper.IsNullOrEmpty(j.d("odata:kind")) || ValueHelper.IsNullOrEmpty(j.d("odata:name")) || !j.d("odata:kind").ToLower().Equals("entityset");
			if (!k)
			{
				WriteCollection(j.d("odata:name"));
			}
			else
			{
				k = j == null || ValueHelper.IsNullOrEmpty(j.d("odata:kind")) || ValueHelper.IsNullOrEmpty(j.d("odata:name")) || !j.d("odata:kind").ToLower().Equals("singleton") || !(ProtocolVersion >= ODataWriterBase.Version4);
				if (!k)
				{
					WriteElement("metadata:singleton", j.d("odata:name"));
				}
			}
			FlushResponse(f);
		}

		protected internal string BaseUrl = "";

		protected internal virtual void WriteServiceHeader(string f)
		{
			this.Output.Append("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>\r\n");
			this.Output.Append("<service xml:base=\"");
			bool j = !(f == null);
			if (!j)
			{
				// A null set name gives the workspace the title "Default". The title is appended
				// as given, unlike the href values.
				f = "Default";
			}
			this.Output.Append(Helpers.i(this.BaseUrl));
			this.Output.Append("\" ");
			this.Output.Append("xmlns:atom=\"http://www.w3.org/2005/Atom\" ");
			this.Output.Append("xmlns:app=\"http://www.w3.org/2007/app\" ");
			j = !(ProtocolVersion >= ODataWriterBase.Version4);
			if (!j)
			{
				this.Output.Append("xmlns:metadata=\"").Append("http://docs.oasis-open.org/odata/ns/metadata").Append("\" ");
				this.Output.Append("metadata:context=\"$metadata\" ");
			}
			this.Output.Append("xmlns=\"http://www.w3.org/2007/app\">\r\n");
			this.Output.Append(ODataWriterBase.Indent1 + "<workspace>\r\n");
			this.Output.Append(ODataWriterBase.Indent2 + "<atom:title>" + f + "</atom:title>\r\n");
		}

		protected internal virtual void WriteCollection(string f)
		{
			WriteElement("collection", f);
		}

		protected internal virtual void WriteElement(string f, string j)
		{
			this.Output.Append(ODataWriterBase.Indent2 + "<" + f + " href=\"");
			this.Output.Append(Helpers.i(j));
			this.Output.Append("\">\r\n");
			this.Output.Append(ODataWriterBase.Indent3 + "<atom:title>");
			this.Output.Append(Helpers.i(j));
			this.Output.Append("</atom:title>\r\n");
			this.Output.Append(ODataWriterBase.Indent2 + "</" + f + ">\r\n");
		}

		protected internal virtual void WriteServiceFooter()
		{
			this.Output.Append(ODataWriterBase.Indent1 + "</workspace>\r\n</service>\r\n");
		}

		protected internal void InitializeBaseUrl(ScriptContext f)
		{
			// The flag is set first, so later ProcessItem or Flush calls never write the header a
			// second time.
			IsStarted = true;
			int k;
			string n;

			ElementInfo j = f.GetMetaItem();
			BaseUrl = j.d("rss:link");
			bool r = j == null || j.d("odata:link") == null;
			if (!r)
			{
				BaseUrl = j.d("odata:link");
				r = !(BaseUrl == null);
				if (!r)
				{
					BaseUrl = "";
				}
				// Everything after ".rsc" is cut off, so "/svc/data.rsc/Orders" becomes
				// "/svc/data.rsc/". A non-empty target name then gives "/svc/data.rsc/@Target/".
				k = BaseUrl.IndexOf(".rsc");
				r = k <= -1;
				if (!r)
				{
					BaseUrl = StringHelper.Substring(BaseUrl, 0, k + 4) + "/";
				}
				n = RestrictKeyword.ExtractTargetName(HttpContextAccessor.GetCurrent());
				r = ValueHelper.IsNullOrEmpty(n);
				if (!r)
				{
					BaseUrl = BaseUrl + "@" + n + "/";
				}
			}
			WriteServiceHeader(EntitySetName);
			FlushResponse(f);
		}

		protected internal override string GetContentType(ScriptContext f)
		{
			ElementInfo j = f.GetMetaItem();
			string k = j.d("odata:format");
			string n, r;

			// An explicit format wins: "xml" or "application/atom+xml", in any case, give plain
			// XML. Without it, an Accept value naming either type does the same, and everything
			// else gets the Atom service type.
			bool t = !Helpers.IsNullOrEmpty(k);
			if (!t)
			{
				n = f.FindItem("").d("Accept");
				t = Helpers.IsNullOrEmpty(n);
				if (!t)
				{
					t = n.IndexOf("application/xml") <= -1 && !(n.IndexOf("application/atom+xml") > -1);
					if (!t)
					{
						r = "application/xml;charset=utf-8";
					}
					else
					{
						r = "application/atomsvc+xml;charset=utf-8";
					}
				}
				else
				{
					r = "application/atomsvc+xml;charset=utf-8";
				}
			}
			else
			{
				t = !StringHelper.EqualsIgnoreCase(k, "xml") && !StringHelper.EqualsIgnoreCase(k, "application/atom+xml");
				if (!t)
				{
					r = "application/xml;charset=utf-8";
				}
				else
				{
					r = "application/atomsvc+xml;charset=utf-8";
				}
			}
			return r;
		}

		public ServiceDocumentWriter() : base()
		{
		}
	}
}

namespace DataProvider
{

	internal sealed class JsonServiceDocumentWriter : ServiceDocumentWriter
	{
		private int itemsWritten = 0;

		public override void ProcessItem(ScriptContext f, ElementInfo j)
		{
			bool k = IsStarted;
			if (!k)
			{
				InitializeBaseUrl(f);
			}

			// Unlike the XML writer, every named kind is written here except the kinds excluded by
			// the "FunctionImport" check.
			k = j == null || ValueHelper.IsNullOrEmpty(j.d("odata:name")) || Helpers.F(j.d("odata:kind"), "FunctionImport");
			if (!k)
			{
				// A comma goes before every written item except the first. Skipped items do not
				// advance the counter.
				k = itemsWritten <= 0;
				if (!k)
				{
					this.Output.Append(",");
				}
				// Above version 3 each item carries a name, a kind and a url. Version 3 drops the
				// kind, and versions 1 and 2 write only the quoted name.
				k = !(ProtocolVersion > ODataWriterBase.Version3);
				if (!k)
				{
					this.Output.Append("{\"name\":\"" + JsonFormatter.y(j.d("odata:name")) + "\",\"kind\":\"" + JsonFormatter.y(j.d("odata:kind")) + "\",\"url\":\"" + JsonFormatter.y(j.d("odata:name")) + "\"}");
				}
				else
				{
					k = !(ProtocolVersion > ODataWriterBase.Version2);
					if (!k)
					{
						this.Output.Append("{\"name\":\"" + JsonFormatter.y(j.d("odata:name")) + "\",\"url\":\"" + JsonFormatter.y(j.d("odata:name")) + "\"}");
					}
					else
					{
						this.Output.Append("\"" + JsonFormatter.y(j.d("odata:name")) + "\"");
					}
				}
				itemsWritten++;
			}
			FlushResponse(f);
		}

		protected internal override bool IsJson()
		{
			bool f = true;
			return f;
		}

		protected internal override string GetContentType(ScriptContext f)
		{
			string j = "application/json;charset=utf-8";
			return j;
		}

		protected internal override void WriteServiceHeader(string f)
		{
			// This opening must match WriteServiceFooter: the version 3 and 4 headers close with
			// "]}", while the "d"/"EntitySets" layout needs a bracket and two braces.
			bool j = !(ProtocolVersion >= ODataWriterBase.Version4);
			if (!j)
			{
				this.Output.Append("{\"@odata.context\":\"" + JsonFormatter.y(this.BaseUrl) + "$metadata\",\"value\":[");
			}
			else
			{
				j = !(ProtocolVersion > ODataWriterBase.Version2);
				if (!j)
				{
					this.Output.Append("{\"odata.metadata\":\"" + JsonFormatter.y(this.BaseUrl) + "$metadata\",\"value\":[");
				}
				else
				{
					this.Output.Append("{\r\n");
					this.Output.Append("\"d\" : {\r\n");
					this.Output.Append("\"EntitySets\" : [\r\n");
				}
			}
		}

		protected internal override void WriteServiceFooter()
		{
			bool f = !(ProtocolVersion > ODataWriterBase.Version2);
			if (!f)
			{
				this.Output.Append("]}");
			}
			else
			{
				this.Output.Append("\r\n]");
				this.Output.Append("\r\n}");
				this.Output.Append("\r\n}");
			}
		}
	}
}
