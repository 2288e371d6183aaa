/*
 * Writes query results as an Atom feed, or as a single Atom entry when FormatAsEntry is set, and
 * sets the HTTP status that fits the request method. Initialize has to run first: it resolves the
 * request method, Operation, title, base URL, $select names, the column-to-type map and the key
 * columns. ProcessItem writes the feed header lazily on the first item and turns each item into an
 * entry through BuildEntry, which also rebuilds KeyPredicate. Flush writes the next-page link and
 * closing tag, or the buffered single entry. The first FlushResponse applies the status, and in
 * POST mode it also sets a Location built from the last KeyPredicate.
 */
using System;
namespace DataProvider
{
	internal class FeedResponseWriter : ODataWriterBase
	{
		public override void Flush(ScriptContext f)
		{
			// Also called when no item ever arrived, so an empty feed still gets its header before
			// the footer; entry mode writes no header.
			bool flag = this.IsStarted || this.FormatAsEntry;
			if (!flag)
			{
				this.StartFeed(f, null);
			}
			this.WriteFeedFooter(f);
		}
		public override void Initialize(ScriptContext f)
		{
			base.Initialize(f);
			checked
			{
				// FormatAsEntry is switched on here by the response options; WriteErrorBody also
				// sets it later.
				bool flag = Helpers.HasOption("FormatAsEntry", f.ResponseOptions);
				if (flag)
				{
					this.FormatAsEntry = true;
				}
				flag = (this.FeedNode == null);
				if (flag)
				{
					this.FeedNode = f.GetMetaItem();
				}
				// The value stored under the empty key is kept as requestMethod and compared with
				// "post" and "delete" in ApplyStatusCode.
				this.requestMethod = this.FeedNode.d("");
				flag = f.ResponseOptions.G.N() > 0;
				if (flag)
				{
					ResultItem resultItem = (ResultItem)f.ResponseOptions.G.Peek();
					flag = (resultItem != null);
					if (flag)
					{
						this.Operation = resultItem.c();
					}
				}
				else
				{
					string text = this.FeedNode.GetValue("_opname", false);
					flag = (text != null);
					if (flag)
					{
						this.Operation = (InfoResult)f.ResponseOptions.U.Get(text);
					}
				}
				flag = (this.FeedNode != null && this.FeedNode.d("odata:title") != null);
				if (flag)
				{
					this.FeedTitle = this.FeedNode.d("odata:title");
					this.BaseUrl = this.FeedNode.d("odata:link");
					flag = (this.BaseUrl == null);
					if (flag)
					{
						this.BaseUrl = "";
					}
					// A link such as "svc/api.rsc/Orders" is cut just after ".rsc" and given a
					// trailing slash, so it becomes "svc/api.rsc/".
					int num = this.BaseUrl.IndexOf(".rsc");
					flag = (num > -1);
					if (flag)
					{
						this.BaseUrl = StringHelper.Substring(this.BaseUrl, 0, num + 4) + "/";
					}
					// A non-empty target name is appended as "@name/", giving for example
					// "svc/api.rsc/@name/".
					string text2 = RestrictKeyword.ExtractTargetName(HttpContextAccessor.GetCurrent());
					flag = !ValueHelper.IsNullOrEmpty(text2);
					if (flag)
					{
						this.BaseUrl = this.BaseUrl + "@" + text2 + "/";
					}
				}
				// Namespace declarations are prepared only for entry mode, because a standalone
				// entry has no feed element to carry them.
				flag = (this.FormatAsEntry && this.entryNamespaces != null);
				if (flag)
				{
					this.entryNamespaces.Append(" xmlns:d=\"").Append(this.GetDataNamespace()).Append("\"");
					this.entryNamespaces.Append(" xmlns=\"").Append("http://www.w3.org/2005/Atom").Append("\"");
					this.entryNamespaces.Append(" xmlns:m=\"").Append(this.GetMetadataNamespace()).Append("\"");
					this.entryNamespaces.Append(" xmlns:info=\"").Append("http://www.melmetro.com/ns?MirorelOps/v2/").Append("\"");
					this.entryNamespaces.Append(" xml:base=\"").Append(Helpers.i(this.BaseUrl)).Append("\"");
				}
				string text3 = this.FeedNode.GetValue("odata:select", true);
				flag = !Helpers.IsNullOrEmpty(text3);
				if (flag)
				{
					string[] array = ValueHelper.NW(text3, true);
					for (int i = 0; i < array.Length; i++)
					{
						// Keys are lowercased and map back to the name as written, so a $select of
						// "Name" is matched as "name".
						this.SelectedProperties.Put(array[i].ToLower(), array[i]);
					}
				}
				flag = (this.Operation != null);
				if (flag)
				{
					// SelectAll is used only when arf holds exactly one "*" item. Otherwise each
					// arh entry is registered under its owner, or its alias when owner is empty,
					// keyed in lowercase with its schema as type, and entries with showHidden set
					// become key columns.
					flag = (this.Operation.arf == null || this.Operation.arf.GetCount() != 1 || !((FormatOptions)this.Operation.arf.GetItem(0)).alias.Equals("*"));
					if (flag)
					{
						for (int i = 0; i < this.Operation.arh.GetCount(); i++)
						{
							FormatOptions options = (FormatOptions)this.Operation.arh.GetItem(i);
							string text4 = options.owner;
							flag = ValueHelper.IsNullOrEmpty(text4);
							if (flag)
							{
								text4 = options.alias;
							}
							string typeName = options.schema;
							this.PropertyMap.Put(text4.ToLower(), new FeedResponseWriter.ColumnMapping(text4, typeName));
							flag = options.showHidden;
							if (flag)
							{
								this.keyColumns.Add(text4);
							}
						}
					}
					else
					{
						this.SelectAll = true;
					}
				}
				else
				{
					// With no Operation, key columns come from the repeated odata:key values of
					// FeedNode.
					flag = (this.FeedNode.m("odata:key") > 0);
					if (flag)
					{
						int num2 = this.FeedNode.m("odata:key");
						for (int i = 0; i < num2; i++)
						{
							this.keyColumns.Add(this.FeedNode.g("odata:key", i));
						}
					}
				}
				for (int i = 0; i < this.keyColumns.GetCount(); i++)
				{
					string text5 = this.keyColumns.GetItem(i);
					flag = (text5 != null && text5.IndexOf(':') > -1);
					if (flag)
					{
						// A prefixed key such as "t:id" is replaced in place by "id".
						this.keyColumns.V(StringHelper.Substring(text5, text5.IndexOf(':') + 1), i);
					}
				}
			}
		}
		public override void ProcessItem(ScriptContext f, ElementInfo k)
		{
			bool flag = this.IsStarted || this.FormatAsEntry;
			if (!flag)
			{
				this.StartFeed(f, k);
			}
			bool flag2 = true;
			// A $top of "0", or an item carrying odata:return_count, means the header is written
			// but no entry is.
			string text = f.GetMetaItem().d("odata:top");
			flag = (ValueHelper.IsNullOrEmpty(text) || !text.Equals("0"));
			if (!flag)
			{
				flag2 = false;
			}
			flag = ValueHelper.IsNullOrEmpty(k.d("odata:return_count"));
			if (!flag)
			{
				flag2 = false;
			}
			flag = flag2;
			if (flag)
			{
				this.WriteEntryRecord(f, k);
			}
		}
		protected internal void BuildKeyPredicate(ElementInfo f)
		{
			checked
			{
				this.KeyPredicate.SetLength(0);
				this.KeyPredicate.Append("(");
				this.KeyString = "";
				int num = 0;
				// Only non-null key columns are counted; the count decides whether names are
				// written as name=value pairs.
				for (int i = 0; i < this.keyColumns.GetCount(); i++)
				{
					bool flag = this.keyColumns.GetItem(i) != null;
					if (flag)
					{
						num++;
					}
				}
				bool flag2 = num > 0;
				if (flag2)
				{
					for (int i = 0; i < this.keyColumns.GetCount(); i++)
					{
						string text = this.keyColumns.GetItem(i);
						bool flag = text != null;
						if (flag)
						{
							string text2 = f.d(text);
							flag = (text2 == null);
							if (flag)
							{
								// A missing key value falls back to the running ItemCount, so the
								// entry still gets an id.
								text2 = this.ItemCount.ToString();
							}
							flag = !Helpers.IsNullOrEmpty(this.KeyString);
							if (flag)
							{
								this.KeyString += ",";
								this.KeyPredicate.Append(",");
							}
							this.KeyString += text2;
							string text3 = this.GetPropertyType(text.ToLower());
							// Columns whose type is empty or "string" are quoted; a column absent
							// from PropertyMap has an empty type and is quoted too.
							flag = (!Helpers.IsNullOrEmpty(text3) && !text3.ToLower().Equals("string"));
							if (!flag)
							{
								flag = (num > 1);
								if (flag)
								{
									this.KeyPredicate.Append(text).Append("=");
								}
								this.KeyPredicate.Append("'" + Helpers.i(text2) + "'");
							}
							else
							{
								// Example: an int key id=5 alone gives "(5)"; id=5 plus string key
								// name=x gives "(id=5,name='x')" with KeyString "5,x".
								this.KeyPredicate.Append((num > 1) ? (text + "=") : "").Append(text2);
							}
						}
					}
				}
				else
				{
					// With no key columns the predicate is the item's position, for example "(3)"
					// for the third item.
					this.KeyString = this.ItemCount.ToString();
					this.KeyPredicate.Append(this.KeyString);
				}
				this.KeyPredicate.Append(")");
			}
		}
		protected internal string GetEdmType(string f)
		{
			string text = this.GetPropertyType(f);
			string result;
			checked
			{
				// GetPropertyType returns "" for unknown names, which matches none of the names
				// below and ends as the string type.
				bool flag = text != null && !text.ToLower().Equals("string");
				if (!flag)
				{
					// Protocol versions below 4 use the Edm-prefixed names; 4 and above use the
					// bare names.
					result = (this.ProtocolVersion < ODataWriterBase.Version4) ? ODataWriterBase.EdmString : ODataWriterBase.TypeString;
				}
				else
				{
					text = text.ToLower();
					flag = (text.Equals("datetime") || text.Equals("date"));
					if (flag)
					{
						result = (this.ProtocolVersion < ODataWriterBase.Version4) ? ODataWriterBase.EdmDateTime : ODataWriterBase.TypeDateTimeOffset;
					}
					else
					{
						flag = (text.Equals("int") || text.Equals("integer"));
						if (flag)
						{
							result = (this.ProtocolVersion < ODataWriterBase.Version4) ? ODataWriterBase.EdmInt32 : ODataWriterBase.TypeInt32;
						}
						else
						{
							flag = (text.Equals("bool") || text.Equals("boolean"));
							if (flag)
							{
								result = (this.ProtocolVersion < ODataWriterBase.Version4) ? ODataWriterBase.EdmBoolean : ODataWriterBase.TypeBoolean;
							}
							else
							{
								flag = text.Equals("double");
								if (flag)
								{
									result = (this.ProtocolVersion < ODataWriterBase.Version4) ? ODataWriterBase.EdmDouble : ODataWriterBase.TypeDouble;
								}
								else
								{
									flag = text.Equals("decimal");
									if (flag)
									{
										result = (this.ProtocolVersion < ODataWriterBase.Version4) ? ODataWriterBase.EdmDecimal : ODataWriterBase.TypeDecimal;
									}
									else
									{
										result = (this.ProtocolVersion < ODataWriterBase.Version4) ? ODataWriterBase.EdmString : ODataWriterBase.TypeString;
									}
								}
							}
						}
					}
				}
			}
			return result;
		}
		protected internal override void FlushResponse(ScriptContext f)
		{
			// The status is applied once, on the first flush, before any body bytes go out; later
			// flushes only write.
			bool flag = this.statusApplied;
			if (!flag)
			{
				this.ApplyStatus(f);
				this.statusApplied = true;
			}
			base.FlushResponse(f);
		}
		protected internal void ApplyStatus(ScriptContext f)
		{
			this.ApplyStatusCode(f, false);
		}
		protected internal virtual void ApplyStatusCode(ScriptContext f, bool k)
		{
			bool flag = k;
			if (flag)
			{
				// An error forces 400 without looking at the request method.
				f.FindItem("_response").SetValue("statuscode", "400");
			}
			else
			{
				flag = (this.requestMethod != null && StringHelper.EqualsIgnoreCase(this.requestMethod, "post"));
				if (flag)
				{
					flag = (f.FindItem("") != null);
					if (flag)
					{
						flag = (this.KeyPredicate != null && this.KeyPredicate.GetLength() > 0);
						if (flag)
						{
							// Location is BaseUrl plus FeedTitle plus the predicate of the last
							// entry built, for example "svc/api.rsc/Orders(5)".
							f.FindItem("").SetValue("Location", this.BaseUrl + this.FeedTitle + this.KeyPredicate);
						}
						f.FindItem("_response").SetValue("statuscode", "201");
					}
				}
				else
				{
					flag = (this.requestMethod != null && StringHelper.EqualsIgnoreCase(this.requestMethod, "delete"));
					if (flag)
					{
						flag = (f.FindItem("") != null);
						if (flag)
						{
							// Methods other than POST and DELETE leave the status untouched.
							f.FindItem("_response").SetValue("statuscode", "204");
						}
					}
				}
			}
		}
		protected internal override void WriteErrorBody(ScriptContext f, ProviderException k)
		{
			try
			{
				// The 400 is set only if no status was applied yet; any failure there is ignored
				// so the error body is still written.
				bool flag = !this.statusApplied;
				if (flag)
				{
					this.ApplyStatusCode(f, true);
					this.statusApplied = true;
				}
			}
			catch (Exception)
			{
			}
			base.WriteErrorBody(f, k);
			// Setting FormatAsEntry afterwards stops later ProcessItem and Flush calls from
			// writing feed header or footer around the error.
			this.FormatAsEntry = true;
		}
		protected internal virtual void WriteFeedHeader(ScriptContext f, ElementInfo k)
		{
			checked
			{
				base.Output.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
				base.Output.Append("<feed xmlns=\"http://www.w3.org/2005/Atom\" ");
				base.Output.Append("xml:base=\"" + Helpers.i(this.BaseUrl) + "\" ");
				base.Output.Append("xmlns:m=\"" + this.GetMetadataNamespace() + "\" ");
				base.Output.Append("xmlns:info=\"http://www.melmetro.com/ns?MirorelOps/v2/\" ");
				base.Output.Append("xmlns:d=\"").Append(this.GetDataNamespace()).Append("\"");
				base.Output.Append(">\r\n");
				base.Output.Append(ODataWriterBase.Indent1 + "<title type=\"text\">");
				base.Output.Append(this.FeedTitle);
				base.Output.Append("</title>\r\n");
				SqlTextBuilder idOutput = base.Output;
				string[] idParts = new string[5];
				idParts[0] = ODataWriterBase.Indent1;
				idParts[1] = "<id>";
				idParts[2] = this.BaseUrl;
				idParts[3] = this.FeedTitle;
				idParts[4] = "/</id>\r\n";
				idOutput.Append(string.Concat(idParts));
				base.Output.Append(ODataWriterBase.Indent1 + "<updated>");
				// The atom:updated value is used when present; otherwise Helpers.W() supplies it.
				bool flag = this.FeedNode.GetValue("atom:updated", true) == null;
				if (flag)
				{
					base.Output.Append(Helpers.W());
				}
				else
				{
					base.Output.Append(this.FeedNode.GetValue("atom:updated", true));
				}
				base.Output.Append("</updated>\r\n");
				flag = (this.Operation != null);
				if (flag)
				{
					// The Operation's own markup, from q(), is placed between the updated element
					// and the self link.
					base.Output.Append(this.Operation.q());
				}
				SqlTextBuilder linkOutput = base.Output;
				string[] linkParts = new string[6];
				linkParts[0] = ODataWriterBase.Indent1;
				linkParts[1] = "<link rel=\"self\" title=\"";
				linkParts[2] = this.FeedTitle;
				linkParts[3] = "\" href=\"";
				linkParts[4] = this.FeedTitle;
				linkParts[5] = "\" />\r\n";
				linkOutput.Append(string.Concat(linkParts));
				string text = this.FeedNode.GetValue("odata:return_count", true);
				flag = !Helpers.IsNullOrEmpty(text);
				if (flag)
				{
					// The count element appears only when FeedNode carries a non-empty
					// odata:return_count.
					base.Output.Append(ODataWriterBase.Indent1 + "<m:count>" + text + "</m:count>");
				}
			}
		}
		protected internal virtual void WriteEntryRecord(ScriptContext f, ElementInfo k)
		{
			checked
			{
				this.ItemCount++;
				bool flag = this.FormatAsEntry;
				if (flag)
				{
					flag = this.singleEntryWritten;
					if (flag)
					{
						// A second row in entry mode sets HasError first, so WriteError picks 500
						// for the thrown exception.
						this.HasError = true;
						throw new ProviderException("mirorel:dataservices", "Multiple entries found for key-based query.");
					}
					// The single entry is held with its own prologue in singleEntryXml and only
					// written out by WriteFeedFooter.
					this.singleEntryXml = "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>";
					this.singleEntryXml += this.BuildEntry(f, k);
					this.singleEntryWritten = true;
				}
				else
				{
					base.Output.Append(this.BuildEntry(f, k));
					this.EntriesWritten++;
					// As in AtomEntryWriter, output is flushed in batches of 151 entries.
					flag = (this.EntriesWritten > 150);
					if (flag)
					{
						this.FlushResponse(f);
						this.EntriesWritten = 0;
					}
				}
			}
		}
		protected internal virtual void WriteFeedFooter(ScriptContext f)
		{
			bool flag = !this.FormatAsEntry;
			if (flag)
			{
				string text = this.GetNextLink(f);
				flag = (text != null);
				if (flag)
				{
					// Ampersands are escaped so the link stays valid inside the XML attribute.
					base.Output.Append("<link rel=\"next\" href=\"").Append(text.Replace("&", "&amp;")).Append("\" />\r\n");
				}
				base.Output.Append("</feed>\r\n");
				this.FlushResponse(f);
			}
			else
			{
				// In entry mode with no row written, nothing is appended, and no flush happens
				// here.
				flag = this.singleEntryWritten;
				if (flag)
				{
					base.Output.Append(this.singleEntryXml);
					this.FlushResponse(f);
				}
			}
		}
		protected internal string GetNextLink(ScriptContext f)
		{
			checked
			{
				int num = ValueHelper.ToInt(f.GetMetaItem().GetValue("odata:serverpagingsize", true), 0);
				bool flag = num > 0;
				string result;
				if (flag)
				{
					int num2 = ValueHelper.ToInt(f.GetMetaItem().GetValue("odata:skip", true), 0);
					int num3 = ValueHelper.ToInt(f.GetMetaItem().GetValue("prov:count", true), 0);
					// A next link is offered only when the page came back full: page size 50, skip
					// 100 and count 50 give "$skip=150"; a count of 49 gives null.
					flag = (num3 >= num);
					if (flag)
					{
						result = this.BuildPagedUrl("$skip", (num2 + num3).ToString());
						return result;
					}
				}
				result = null;
				return result;
			}
		}
		protected internal string GetPropertyName(string f)
		{
			// PropertyMap keys are lowercase, so callers pass the lowercased name; unknown or
			// empty names yield "".
			bool flag = !Helpers.IsNullOrEmpty(f) && this.PropertyMap.ContainsKey(f);
			string x;
			if (flag)
			{
				FeedResponseWriter.ColumnMapping mapping = (FeedResponseWriter.ColumnMapping)this.PropertyMap.Get(f);
				x = mapping.Name;
			}
			else
			{
				x = "";
			}
			return x;
		}
		protected internal string GetPropertyType(string f)
		{
			bool flag = !Helpers.IsNullOrEmpty(f) && this.PropertyMap.ContainsKey(f);
			string v;
			if (flag)
			{
				FeedResponseWriter.ColumnMapping mapping = (FeedResponseWriter.ColumnMapping)this.PropertyMap.Get(f);
				v = mapping.TypeName;
			}
			else
			{
				v = "";
			}
			return v;
		}
		private void StartFeed(ScriptContext f, ElementInfo k)
		{
			this.IsStarted = true;
			try
			{
				this.WriteFeedHeader(f, k);
			}
			catch (ProviderException ex)
			{
				// A ProviderException from the header is reported through WriteError instead of
				// being thrown; IsStarted is already set, so the header is not tried again.
				this.WriteError(f, ex);
			}
		}
		private string BuildPagedUrl(string f, string k)
		{
			SqlTextBuilder builder = new SqlTextBuilder();
			string text = Helpers.i(this.BaseUrl) + Helpers.i(this.FeedTitle);
			// A match at index 0 is handled as not found, and the whole link is kept.
			int num = checked(text.IndexOf(f));
			bool flag = num > 0;
			if (flag)
			{
				// When the parameter is present, the text before it, minus the one character in
				// front of it, is kept, plus the part from the next "&;" on; for a title ending
				// "?$skip=50" the old parameter and its "?" go, and "?$skip=150" is added.
				int num2 = text.IndexOf("&;", checked(num + 1));
				builder.Append(StringHelper.Substring(text, 0, num - 1));
				flag = (num2 > num);
				if (flag)
				{
					builder.Append(StringHelper.Substring(text, num2));
				}
			}
			else
			{
				builder.Append(text);
			}
			flag = (builder.ToString().IndexOf('?') > -1);
			if (flag)
			{
				builder.Append("&;");
			}
			else
			{
				builder.Append("?");
			}
			builder.Append(f).Append("=").Append(k);
			return builder.ToString();
		}
		private string BuildEntry(ScriptContext f, ElementInfo k)
		{
			// The builder is reused per entry, and KeyPredicate is rebuilt here, so after the loop
			// it holds the last entry's key.
			this.entryBuilder.SetLength(0);
			this.BuildKeyPredicate(k);
			bool flag = this.FormatAsEntry;
			checked
			{
				if (flag)
				{
					this.entryBuilder.Append("<entry");
					this.entryBuilder.Append(this.entryNamespaces.ToString());
					this.entryBuilder.Append(">\n");
				}
				else
				{
					this.entryBuilder.Append("<entry>\n");
				}
				this.entryBuilder.Append("<title>").Append(Helpers.i(this.KeyString)).Append("</title>");
				this.entryBuilder.Append("<id>").Append(Helpers.i(this.BaseUrl) + Helpers.i(this.FeedTitle) + this.KeyPredicate.ToString()).Append("</id>");
				flag = (this.ContainerName != null && this.ContainerName.Length > 0);
				if (flag)
				{
					this.entryBuilder.Append("<category term=\"").Append(this.ContainerName + "." + this.FeedTitle).Append("\" scheme=\"").Append(this.GetSchemeNamespace()).Append("\" />");
				}
				// The edit link is written only if at least one key column has a non-empty value
				// in this item.
				bool flag2 = false;
				int num = 0;
				while (true)
				{
					int num2 = num;
					int num3 = this.keyColumns.GetCount();
					flag = (num2 >= num3);
					if (flag)
					{
						break;
					}
					flag2 = (!Helpers.IsNullOrEmpty(this.keyColumns.GetItem(num)) && !Helpers.IsNullOrEmpty(k.d(this.keyColumns.GetItem(num))));
					flag = flag2;
					if (flag)
					{
						break;
					}
					num++;
				}
				flag = flag2;
				if (flag)
				{
					this.entryBuilder.Append("<link rel=\"edit\" title=\"").Append(this.FeedTitle).Append("\" href=\"").Append(this.FeedTitle).Append(this.KeyPredicate.ToString()).Append("\"/>");
				}
				this.entryBuilder.Append("<content type=\"application/xml\">\n").Append("\t\t<m:properties>\n");
				flag = this.SelectAll;
			}
			NodeEnumerator enumerator;
			if (flag)
			{
				// In SelectAll mode Initialize leaves PropertyMap empty, so every property name of
				// the item is listed and each gets the string type.
				enumerator = k.B(null).Iterate();
			}
			else
			{
				enumerator = this.PropertyMap.S();
			}
			while (enumerator.MoveNext())
			{
				checked
				{
					string text = (string)enumerator.GetCurrent();
					// With $select present and no "*", names absent from SelectedProperties are
					// skipped; the comparison uses the name as enumerated.
					flag = (this.SelectedProperties.GetCount() > 0 && !this.SelectedProperties.ContainsKey("*") && !this.SelectedProperties.ContainsKey(text));
					if (flag)
					{
						continue;
					}
					string text2 = k.d(text);
					string text3 = this.GetEdmType(text);
					flag = this.SelectAll;
					if (!flag)
					{
						// PropertyMap yields lowercase keys, so the written element name is mapped
						// back to the column's own spelling.
						text = this.GetPropertyName(text);
					}
					this.entryBuilder.Append("<d:").Append(text);
					flag = Helpers.IsNullOrEmpty(text3);
					if (!flag)
					{
						// An empty value for a non-string type is treated as null, so for example
						// an empty int becomes m:null="true".
						flag = (!"".Equals(text2) || text3.Equals((this.ProtocolVersion < ODataWriterBase.Version4) ? ODataWriterBase.EdmString : ODataWriterBase.TypeString));
						if (!flag)
						{
							text2 = null;
						}
						this.entryBuilder.Append(" m:type=\"").Append(text3).Append("\"");
						flag = (text2 == null);
						if (flag)
						{
							this.entryBuilder.Append(" m:null=\"true\"");
						}
						else
						{
							flag = text3.Equals((this.ProtocolVersion < ODataWriterBase.Version4) ? ODataWriterBase.EdmDateTime : ODataWriterBase.TypeDateTimeOffset);
							if (flag)
							{
								// Dates are parsed with the invariant culture and reformatted;
								// booleans below are normalized to "true" or "false".
								DateTimeValue dateValue = DateTimeValue.J(text2, false, System.Globalization.CultureInfo.InvariantCulture);
								text2 = dateValue.Format("");
							}
							else
							{
								flag = text3.Equals((this.ProtocolVersion < ODataWriterBase.Version4) ? ODataWriterBase.EdmBoolean : ODataWriterBase.TypeBoolean);
								if (flag)
								{
									text2 = (ValueHelper.ToBool(text2, false) ? "true" : "false");
								}
							}
						}
					}
					flag = (text2 == null);
					if (flag)
					{
						this.entryBuilder.Append("/>");
					}
					else
					{
						// The value is passed through Helpers.i before it goes between the tags.
						this.entryBuilder.Append(">").Append(Helpers.i(text2)).Append("</d:").Append(text).Append(">");
					}
				}
			}
			this.entryBuilder.Append("\t\t</m:properties>\n");
			this.entryBuilder.Append("</content>\n");
			this.entryBuilder.Append("</entry>");
			return this.entryBuilder.ToString();
		}
		private bool singleEntryWritten = false;
		protected internal ElementInfo FeedNode = null;
		/// <summary>
		/// singleEntryXml holds the buffered single entry until WriteFeedFooter writes it.
		/// </summary>
		private string singleEntryXml = "";
		protected internal string BaseUrl = "";
		protected internal string FeedTitle = "";
		protected internal bool FormatAsEntry = false;
		private string requestMethod = null;
		protected internal HeaderCollection SelectedProperties = new HeaderCollection();
		private SqlTextBuilder entryBuilder = new SqlTextBuilder();
		private SqlTextBuilder entryNamespaces = new SqlTextBuilder();
		protected internal SqlTextBuilder KeyPredicate = new SqlTextBuilder();
		internal string KeyString = "";
		protected internal HeaderCollection PropertyMap = new HeaderCollection();
		/// <summary>
		/// The key column names used for predicates, titles and edit links; prefixes up to ':' are
		/// stripped in Initialize.
		/// </summary>
		private IndexList<string> keyColumns = new IndexList<string>();
		protected internal int EntriesWritten = 0;
		protected internal int ItemCount = 0;
		/// <summary>
		/// statusApplied is shared by FlushResponse and WriteErrorBody, so only the first of them
		/// sets a status.
		/// </summary>
		private bool statusApplied = false;
		protected internal bool SelectAll = false;
		public FeedResponseWriter()
		{
		}
		/// <summary>
		/// Holds the column name as written and its schema type, stored in PropertyMap under the
		/// lowercased name.
		/// </summary>
		protected internal sealed class ColumnMapping
		{
			public string Name;
			public string TypeName;
			public ColumnMapping(string f, string k)
			{
				this.Name = f;
				this.TypeName = k;
			}
		}
	}
}
