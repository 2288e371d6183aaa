/*
 * Writes query results as an XML document whose root element is named after the entity set, with
 * one element block per item. ProcessItem writes the prologue and opening root tag on the first
 * call, sets HeaderWritten, then appends each item and flushes to the response once EntryCount
 * passes 150. Flush closes the root only if HeaderWritten is set, asks for status 204 when the
 * operation has no arf entries, and flushes whatever is left in Output.
 */
using System;
namespace DataProvider
{
	internal sealed class AtomEntryWriter : ODataWriterBase
	{
		public override void Flush(ScriptContext f)
		{
			bool flag = this.HeaderWritten;
			if (flag)
			{
				this.WriteFeedFooter();
			}
			// flag is false when Operation is null or its arf list is empty; only then is 204
			// requested.
			flag = (this.Operation != null && this.Operation.arf.GetCount() > 0);
			if (!flag)
			{
				this.SetStatusCode(204);
			}
			this.FlushResponse(f);
		}
		public override void ProcessItem(ScriptContext f, ElementInfo j)
		{
			bool flag = !this.HeaderWritten;
			if (flag)
			{
				this.WriteXmlHeader();
				this.HeaderWritten = true;
			}
			this.WriteEntryProperties(j);
			checked
			{
				this.EntryCount++;
				// EntryCount restarts at zero after each flush, so output goes out in batches of
				// 151 entries.
				flag = (this.EntryCount > 150);
				if (flag)
				{
					this.FlushResponse(f);
					this.EntryCount = 0;
				}
			}
		}
		protected internal void WriteXmlHeader()
		{
			this.Output.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
			this.Output.Append("<" + this.EntitySetName + " xmlns=\"http://www.w3.org/2005/Atom\" ");
			this.Output.Append("xmlns:m=\"" + this.GetMetadataNamespace() + "\" >\r\n");
		}
		protected internal void WriteEntryProperties(ElementInfo f)
		{
			checked
			{
				// The m:type value is built from ContainerName and EntitySetName; with the default
				// ContainerName "MelmeTroDB" and set "Orders" it reads
				// "InternalMelmeTroDBSchema.OrdersOutput".
				string text = "\"Internal" + this.ContainerName + "Schema." + this.EntitySetName + "Output\"";
				this.Output.Append(ODataWriterBase.Indent1 + "<element m:type=" + text + ">\r\n");
				// flag is false only when arf holds exactly one item whose alias is "*"; then
				// every name from f.B("*") is written, otherwise only the arf aliases, in arf
				// order.
				bool flag = this.Operation.arf.GetCount() != 1 || !((FormatOptions)this.Operation.arf.GetItem(0)).alias.Equals("*");
				if (!flag)
				{
					NodeList nodes = f.B("*");
					int num2 = 0;
					while (true)
					{
						if (num2 >= nodes.GetCount())
						{
							break;
						}
						string text2 = (string)nodes.GetItem(num2);
						// Names ending in "@type" are left out of the element.
						flag = text2.EndsWith("@type");
						if (!flag)
						{
							string text3 = f.d(text2);
							flag = (text3 != null);
							if (flag)
							{
								this.Output.Append(ODataWriterBase.Indent2 + "<" + text2 + ">");
								this.Output.Append(Helpers.i(text3));
								this.Output.Append("</" + text2 + ">\r\n");
							}
							else
							{
								// A missing value becomes a self-closing element marked
								// m:null="true".
								this.Output.Append(ODataWriterBase.Indent2 + "<" + text2 + " m:null=\"true\"/>\r\n");
							}
						}
						num2++;
					}
				}
				else
				{
					int num2 = 0;
					while (num2 < this.Operation.arf.GetCount())
					{
						FormatOptions options = (FormatOptions)this.Operation.arf.GetItem(num2);
						string k = options.alias;
						string text3 = f.d(k);
						flag = text3 != null;
						if (flag)
						{
							this.Output.Append(ODataWriterBase.Indent2 + "<" + k + ">");
							this.Output.Append(Helpers.i(text3));
							this.Output.Append("</" + k + ">\r\n");
						}
						else
						{
							this.Output.Append(ODataWriterBase.Indent2 + "<" + k + " m:null=\"true\"/>\r\n");
						}
						num2++;
					}
				}
				this.Output.Append(ODataWriterBase.Indent1 + "</element>\r\n");
			}
		}
		protected internal void WriteFeedFooter()
		{
			this.Output.Append("</" + this.EntitySetName + ">");
		}
		protected internal void SetStatusCode(int f)
		{
			IDocumentSource document = HttpContextAccessor.GetCurrent();
			bool flag = document != null;
			if (flag)
			{
				checked
				{
					// The code is replaced only while the current one is below 400, so an error
					// status already set is kept.
					flag = (document.Y().i() < 400);
					if (flag)
					{
						document.Y().h(f);
					}
				}
			}
		}
		protected internal bool HeaderWritten = false;
		protected internal int EntryCount = 0;
		public AtomEntryWriter()
		{
		}
	}
}
