/*
 * Collects the text of elements whose slash-joined path matches a registered path, keyed by that
 * path. TryWriteXml hands the xml to a new XmlReaderSession with this object as the event handler,
 * then reports success when nothing was appended to errors. The open callback extends path and may
 * turn recording on. The text and byte callbacks fill content while recording. The close callback
 * stores content under the current path and trims path back.
 */
using System;
namespace DataProvider
{
	
	//Collects the text of selected elements while an xml document is read.
	
	internal class BufferedXmlWriter : IFileWriter
	{
		protected internal XmlReaderSession xmlWriter;

		public void AddIgnoredElement(string element)
		{
			// Entries are compared against the full prefix-stripped path such as "/root/item",
			// ignoring case.
			ignoredElements.Add((object)element);
			return;
		}

		public bool TryWriteXml(string xml)
		{
			this.xmlWriter = new XmlReaderSession(this);
			this.xmlWriter.h(false);
			this.xmlWriter.R(false);
			this.xmlWriter.B("CacheContent=false");
			this.xmlWriter.B("CheckPendingException=false");
			this.xmlWriter.An(xml);

			// Only WriteBytes appends to errors, so a conversion failure is the only thing that
			// makes this false.
			bool succeeded = this.errors.GetLength() == 0;
			return succeeded;
		}

		//Fire when an element opens.

		public virtual void MarkIgnoredElement(string source, string name, string qualifiedName, bool isEmpty)
		{
			name = this.StripPrefix(name);
			this.path.Append("/").Append(name);

			string currentPath = this.path.ToString();
			foreach (string element in ignoredElements){
				// Example: opening <a:root> then <b:item> gives "/root/item", which matches a
				// registered "/ROOT/ITEM".
				if (StringHelper.EqualsIgnoreCase(element, currentPath)){
					this.isRecording = true;
					break;
				}
			}

			return;
		}

		//Fire when an element closes.

		public virtual void RecordElementContent(string source, string name, string qualifiedName, bool isEmpty)
		{
			name = this.StripPrefix(name);
			if (this.isRecording){
				try{
					string currentPath = this.path.ToString();
					// Repeated matches at the same path accumulate in order in one list.
					if (this.values.ContainsKey((object)currentPath)){
						this.values.Get(currentPath).Add((object)this.content.ToString());
					}else{
						IndexList<string> list = new IndexList<string>();
						list.Add((object)this.content.ToString());
						this.values.Put(currentPath, list);
					}
				}finally{
					// Runs even if storing throws, so a failure never leaves recording on or
					// content half-filled.
					this.isRecording = false;
					this.content = new SqlTextBuilder();
				}
			}

			// Example: path "/root/item" (10 chars) closing "item" gives 10 - 5 = 5, leaving
			// "/root".
			int length = this.path.GetLength() - (name.Length + 1);
			this.path.SetLength(length);

			return;
		}
		//Fire as the parser finds chunks of character data.

		public void WriteBytes(byte[] data)
		{
			if (this.isRecording){
				try{
					this.content.Append(ValueHelper.abx(ValueHelper.Nc(data, this.encoding)));
				}catch (ConnectionException ex){
					// The error is recorded rather than thrown, so parsing goes on.
					this.errors.Append(ValueHelper.GetErrorMessage(ex));
				}
			}

			return;
		}

		public void OnXmlDeclaration(string text)
		{
			return;
		}

		public void OnCommentText(string text)
		{
			return;
		}

		public void OnTextEntity(int kind, string text)
		{
			return;
		}

		public void OnNamespaceDeclaration(string name, string[] values)
		{
			return;
		}

		public void OnEndDocument(string text)
		{
			return;
		}

		public void OnStartDocument(string text)
		{
			return;
		}

		public void OnCDataSection(string text)
		{
			return;
		}

		//Fire as the parser finds text for an element.

		public void AppendText(string source, string text)
		{
			if (this.isRecording){
				this.content.Append(text);
			}

			return;
		}

		public void OnEntity(string name, string value)
		{
			return;
		}

		//Cut off the "pr:" part of an xpath:

		protected internal string StripPrefix(string name)
		{
			// Only the part after the first colon is kept: "a:b" gives "b".
			int colon = name.IndexOf(':');
			string result;
			if (colon > -1){
				result = StringHelper.Substring(name, colon + 1);
			}else{
				result = name;
			}

			return result;
		}

		protected internal SqlTextBuilder path = new SqlTextBuilder();
		
		protected internal SqlTextBuilder content = new SqlTextBuilder();
		
		/// <summary>
		/// Recording stops at the next close event of any element, and that element's path becomes
		/// the key.
		/// </summary>
		protected internal bool isRecording = false;
		
		protected internal SqlTextBuilder errors = new SqlTextBuilder();
		
		private IndexList<string> ignoredElements = new IndexList<string>();
		//Values to return
		
		private TypedHashtable<string, IndexList<string>> values = new TypedHashtable<string, IndexList<string>>();
		
		private string encoding = "utf-8";
	}

}
