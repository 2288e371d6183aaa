/*
 * Shared base for the response writers. It holds the Output buffer, the chosen protocol version
 * and the current Operation, and supplies header setup, namespace choice, flushing and error
 * bodies. Initialize runs first: it resolves ProtocolVersion from configuration and request
 * headers, sets Content-Type and a version header, and reads the entity set, container and
 * Operation from the context. Subclasses append text to Output. FlushResponse encodes that text,
 * writes it to Writer or the context's writer and clears the buffer. WriteError picks a status
 * code, and WriteErrorBody then writes a JSON or XML error document and flushes it.
 */
using System;
using System.Globalization;
namespace DataProvider
{
	internal abstract class ODataWriterBase : IStatementWriter, IParameterBinder
	{
		public abstract void Flush(ScriptContext p0);
		public abstract void ProcessItem(ScriptContext p0, ElementInfo p1);
		public virtual void Initialize(ScriptContext f)
		{
			checked
			{
				this.ResolveVersion(f);
				bool flag = f.FindItem("") != null;
				if (flag)
				{
					f.FindItem("").SetValue("Content-Type", this.GetContentType(f));
					// A VersionString of "4.0" sends OData-Version and lower ones send
					// DataServiceVersion, both with a trailing ";", as in "3.0;".
					flag = (!ValueHelper.IsNullOrEmpty(this.VersionString) && !this.VersionString.Equals("4.0"));
					if (flag)
					{
						f.FindItem("").SetValue("DataServiceVersion", this.VersionString + ";");
					}
					else
					{
						f.FindItem("").SetValue("OData-Version", this.VersionString + ";");
					}
				}
				ElementInfo t = f.GetMetaItem();
				this.EntitySetName = t.d("odata:title");
				this.ContainerName = t.d("odata:container");
				// The Operation is taken from the top of the G stack if it has entries; otherwise
				// it is looked up by the _opname value.
				flag = (f.ResponseOptions.G.N() > 0);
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
					string text = t.GetValue("_opname", false);
					flag = (text != null);
					if (flag)
					{
						this.Operation = (InfoResult)f.ResponseOptions.U.Get(text);
					}
				}
			}
		}
		public virtual void WriteError(ScriptContext f, ProviderException j)
		{
			IDocumentSource document = HttpContextAccessor.GetCurrent();
			bool flag = document != null;
			if (flag)
			{
				checked
				{
					try
					{
						// The status is replaced only when it is below 400. It becomes 500 after
						// HasError was set, for example by a duplicate single entry, and 400
						// otherwise; failures while setting it are ignored and the body is always
						// written.
						flag = (document.Y().i() < 400);
						if (flag)
						{
							flag = this.HasError;
							if (flag)
							{
								document.Y().h(500);
							}
							else
							{
								document.Y().h(400);
							}
						}
					}
					catch (Exception)
					{
					}
				}
			}
			this.WriteErrorBody(f, j);
		}
		protected internal virtual bool IsJson()
		{
			bool f = false;
			return f;
		}
		protected internal virtual string GetContentType(ScriptContext f)
		{
			// IsJson is false here, so the base class always reports the Atom content type unless
			// a subclass overrides IsJson.
			string j = this.IsJson() ? "application/json;charset=utf-8" : "application/atom+xml;charset=utf-8";
			return j;
		}
		protected internal string GetMetadataNamespace()
		{
			// Versions up to 3 get the older namespace family; anything above 3 gets the newer
			// one.
			string f = ProtocolVersion <= ODataWriterBase.Version3 ? "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata" : "http://docs.oasis-open.org/odata/ns/metadata";
			return f;
		}
		protected internal string GetDataNamespace()
		{
			string f = ProtocolVersion <= ODataWriterBase.Version3 ? "http://schemas.microsoft.com/ado/2007/08/dataservices" : "http://docs.oasis-open.org/odata/ns/data";
			return f;
		}
		protected internal string GetSchemeNamespace()
		{
			string f = ProtocolVersion <= ODataWriterBase.Version3 ? "http://schemas.microsoft.com/ado/2007/08/dataservices/scheme" : "http://docs.oasis-open.org/odata/ns/scheme";
			return f;
		}
		protected internal string GetImportElementName()
		{
			string f = (ProtocolVersion <= ODataWriterBase.Version3) ? "FunctionImport" : "ActionImport";
			return f;
		}
		protected internal virtual void FlushResponse(ScriptContext f)
		{
			checked
			{
				try
				{
					ResponseStream stream = this.Writer;
					byte[] array = ByteConverter.U(this.Output.ToString());
					// The Writer field takes priority; the context's writer is used only when
					// Writer is null.
					bool flag = stream == null && f.Writer != null;
					if (flag)
					{
						stream = f.Writer;
					}
					flag = (stream != null);
					if (flag)
					{
						flag = (array != null && array.Length > 0);
						if (flag)
						{
							stream.Write(array);
						}
						// kt() is called even when the buffer was empty; with no stream at all the
						// buffered text is dropped when Output is cleared.
						stream.kt();
					}
					this.Output.SetLength(0);
				}
				catch (Exception ex)
				{
					// Any failure is rethrown as a ProviderException that carries the original
					// exception's message text.
					throw new ProviderException("mirorel:ds_response", "Unable to write an ATOM feed to the response stream." + "The write failed because of the following error." + ExceptionFormatter.GetMessage(ex));
				}
			}
		}
		protected internal virtual void WriteErrorBody(ScriptContext f, ProviderException j)
		{
			string text = null;
			checked
			{
				try
				{
					bool flag = this.IsJson();
					if (flag)
					{
						text = JsonFormatter.y(j.GetCode());
						string text2 = JsonFormatter.y(j.GetDetail());
						this.Output.Append("{\r\n");
						// Only version 3 uses the "odata.error" wrapper; other versions use
						// "error".
						flag = (this.ProtocolVersion == ODataWriterBase.Version3);
						if (flag)
						{
							this.Output.Append("\"odata.error\": {\r\n");
						}
						else
						{
							this.Output.Append("\"error\": {\r\n");
						}
						this.WriteStringProperty("code", text);
						this.WriteSeparator();
						// From version 4 the message is a plain string; below it is an object
						// holding lang and value.
						flag = (this.ProtocolVersion >= ODataWriterBase.Version4);
						if (flag)
						{
							this.WriteStringProperty("message", text2);
						}
						else
						{
							this.Output.Append("\"message\": {\r\n");
							this.WriteStringProperty("lang", "en-US");
							this.WriteSeparator();
							this.WriteStringProperty("value", text2);
							this.Output.Append("\r\n}");
						}
						this.Output.Append("\r\n}");
						this.Output.Append("\r\n}");
					}
					else
					{
						// The XML error overrides the Content-Type with application/xml; xml:lang
						// is added only up to version 3.
						f.FindItem("").SetValue("Content-Type", "application/xml");
						this.Output.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
						this.Output.Append("<error xmlns=\"" + this.GetMetadataNamespace() + "\">\r\n");
						this.Output.Append("<code>").Append(Helpers.i(j.GetCode())).Append("</code>\r\n");
						this.Output.Append("<message");
						flag = (this.ProtocolVersion <= ODataWriterBase.Version3);
						if (flag)
						{
							this.Output.Append(" xml:lang=\"en-US\"");
						}
						this.Output.Append(">").Append(Helpers.i(j.GetDetail())).Append("</message>\r\n");
						this.Output.Append("</error>");
					}
					this.FlushResponse(f);
				}
				catch (Exception)
				{
				}
			}
		}
		protected internal void WriteSeparator()
		{
			this.Output.Append(", ");
		}
		protected internal void WriteStringProperty(string f, string j)
		{
			this.WriteTypedProperty(f, "string", j);
		}
		protected internal void WriteTypedProperty(string f, string j, string k)
		{
			checked
			{
				// A null or empty type is handled as "string", and type names are compared in
				// lowercase.
				bool flag = Helpers.IsNullOrEmpty(j);
				if (flag)
				{
					j = "string";
				}
				j = j.ToLower();
				flag = (f != null);
				if (flag)
				{
					this.Output.Append("\"").Append(f).Append("\": ");
					flag = (k == null);
					if (flag)
					{
						this.Output.Append("null");
					}
					else
					{
						// String and double values are quoted after JsonFormatter.y; int-like
						// values are written raw; decimal goes through JsonFormatter.y without
						// quotes; any other type writes only the key and colon.
						flag = (j.Equals("string") || j.Equals("double"));
						if (flag)
						{
							this.Output.Append("\"").Append(JsonFormatter.y(k)).Append("\"");
						}
						else
						{
							flag = (j.Equals("datetime") || j.Equals("date"));
							if (flag)
							{
								this.Output.Append("\"").Append(ODataWriterBase.FormatValue(k, this.ProtocolVersion)).Append("\"");
							}
							else
							{
								flag = (j.Equals("int") || j.Equals("int16") || j.Equals("int32") || j.Equals("int64") || j.Equals("integer") || j.Equals("long"));
								if (flag)
								{
									this.Output.Append(k);
								}
								else
								{
									flag = (j.Equals("bool") || j.Equals("boolean"));
									if (flag)
									{
										this.Output.Append(JsonFormatter.F(k));
									}
									else
									{
										flag = j.Equals("decimal");
										if (flag)
										{
											this.Output.Append(JsonFormatter.y(k));
										}
									}
								}
							}
						}
					}
				}
			}
		}
		public void ResolveVersion(ScriptContext f)
		{
			checked
			{
				ElementInfo t = f.FindItem("");
				// Precedence runs from lowest to highest: configured odata:defaultversion, parsed
				// with 4 as its fallback, then the first non-empty header among OData-MaxVersion,
				// MaxDataServiceVersion, OData-Version and DataServiceVersion.
				bool flag = ValueHelper.IsNullOrEmpty(f.GetMetaItem().GetValue("odata:defaultversion", true));
				if (!flag)
				{
					this.ProtocolVersion = this.ParseVersion(f.GetMetaItem().GetValue("odata:defaultversion", true), ODataWriterBase.Version4);
				}
				flag = (t != null);
				if (flag)
				{
					flag = ValueHelper.IsNullOrEmpty(t.d("OData-MaxVersion"));
					if (flag)
					{
						flag = ValueHelper.IsNullOrEmpty(t.d("MaxDataServiceVersion"));
						if (flag)
						{
							flag = ValueHelper.IsNullOrEmpty(t.d("OData-Version"));
							if (flag)
							{
								flag = ValueHelper.IsNullOrEmpty(t.d("DataServiceVersion"));
								if (!flag)
								{
									this.ProtocolVersion = this.ParseVersion(t.d("DataServiceVersion"), this.ProtocolVersion);
								}
							}
							else
							{
								this.ProtocolVersion = this.ParseVersion(t.d("OData-Version"), this.ProtocolVersion);
							}
						}
						else
						{
							this.ProtocolVersion = this.ParseVersion(t.d("MaxDataServiceVersion"), this.ProtocolVersion);
						}
					}
					else
					{
						this.ProtocolVersion = this.ParseVersion(t.d("OData-MaxVersion"), this.ProtocolVersion);
					}
				}
				// The number is bucketed down, so 3.5 becomes "3.0" and 1.5 becomes "1.0".
				flag = (this.ProtocolVersion >= ODataWriterBase.Version4);
				if (flag)
				{
					this.VersionString = "4.0";
				}
				else
				{
					flag = (this.ProtocolVersion >= ODataWriterBase.Version3);
					if (flag)
					{
						this.VersionString = "3.0";
					}
					else
					{
						flag = (this.ProtocolVersion >= ODataWriterBase.Version2);
						if (flag)
						{
							this.VersionString = "2.0";
						}
						else
						{
							this.VersionString = "1.0";
						}
					}
				}
			}
		}
		public static string FormatValue(string f, double j)
		{
			checked
			{
				// Up to version 2 dates become milliseconds relative to UnixEpochTicks in an
				// escaped "\/Date(n)\/" form; a parse failure gives "\/Date(0)\/".
				bool flag = j <= ODataWriterBase.Version2;
				string result;
				if (flag)
				{
					long num = 0L;
					try
					{
						DateTimeValue dateValue = DateTimeValue.q(f);
						num = (dateValue.A() - ODataWriterBase.UnixEpochTicks) / 10000L;
					}
					catch (Exception)
					{
					}
					result = "\\/Date(" + num + ")\\/";
				}
				else
				{
					// From version 3 the value is reparsed and reformatted, and returned unchanged
					// if parsing fails; a version between 2 and 3, such as 2.5, also returns it
					// unchanged.
					flag = (j >= ODataWriterBase.Version3);
					if (flag)
					{
						try
						{
							DateTimeValue dateValue = DateTimeValue.J(f, false, CultureInfo.InvariantCulture);
							result = dateValue.Format("");
						}
						catch (Exception)
						{
							result = f;
						}
					}
					else
					{
						result = f;
					}
				}
				return result;
			}
		}
		private double ParseVersion(string f, double j)
		{
			double result;
			checked
			{
				// All three ";NetFx" forms map to 3.0, including "1.0;NetFx" and "2.0;NetFx"; any
				// other text is passed to ValueHelper.U with j.
				bool flag = "1.0;NetFx".Equals(f) || "2.0;NetFx".Equals(f) || "3.0;NetFx".Equals(f);
				if (flag)
				{
					result = 3.0;
				}
				else
				{
					flag = "3.0;".Equals(f);
					if (flag)
					{
						result = 3.0;
					}
					else
					{
						flag = "2.0;".Equals(f);
						if (flag)
						{
							result = 2.0;
						}
						else
						{
							result = ValueHelper.U(f, j);
						}
					}
				}
				return result;
			}
		}
		public ResponseStream Writer = null;
		/// <summary>
		/// Starts at 4 until ResolveVersion finds a configured or requested version.
		/// </summary>
		protected internal double ProtocolVersion = ODataWriterBase.Version4;
		protected internal string VersionString = "";
		protected internal SqlTextBuilder Output = new SqlTextBuilder();
		protected internal bool IsStarted = false;
		protected internal bool HasError = false;
		/// <summary>
		/// This default feeds the m:type name in AtomEntryWriter and is used until Initialize reads
		/// odata:container.
		/// </summary>
		protected internal string ContainerName = "MelmeTroDB";
		protected internal string EntitySetName = "";
		protected internal InfoResult Operation = null;
		protected ODataWriterBase()
		{
		}
		public static double Version1 = 1.0;
		public static double Version2 = 2.0;
		public static double Version3 = 3.0;
		public static double Version4 = 4.0;
		protected internal static string EdmString = "Edm.String";
		protected internal static string EdmDateTime = "Edm.DateTime";
		protected internal static string EdmInt32 = "Edm.Int32";
		protected internal static string EdmBoolean = "Edm.Boolean";
		protected internal static string EdmDouble = "Edm.Double";
		protected internal static string EdmDecimal = "Edm.Decimal";
		protected internal static string TypeString = "String";
		protected internal static string TypeDateTimeOffset = "DateTimeOffset";
		protected internal static string TypeInt32 = "Int32";
		protected internal static string TypeBoolean = "Boolean";
		protected internal static string TypeDouble = "Double";
		protected internal static string TypeDecimal = "Decimal";
		/// <summary>
		/// Indent1 is two spaces, and each further level adds two more, so Indent5 is ten spaces.
		/// </summary>
		protected internal static string Indent1 = "  ";
		protected internal static string Indent2 = ODataWriterBase.Indent1 + ODataWriterBase.Indent1;
		protected internal static string Indent3 = ODataWriterBase.Indent2 + ODataWriterBase.Indent1;
		protected internal static string Indent4 = ODataWriterBase.Indent3 + ODataWriterBase.Indent1;
		protected internal static string Indent5 = ODataWriterBase.Indent4 + ODataWriterBase.Indent1;
		private static long UnixEpochTicks = 621355968000000000L;
	}
}
