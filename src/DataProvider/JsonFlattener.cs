/*
 * Turns a stream of JSON tokens into flat rows of named columns. HandleToken handles the start of
 * a member or container, SetCurrentValue handles scalar text, and ProcessEndToken handles the end
 * of a member, value or container. These run alongside pathTracker, and each reads the top of its
 * name and count stacks as the current depth. Three parallel path builders (concrete indices,
 * "[i]" placeholders, and a path relative to the repeated element) grow on each step, and PopScope
 * truncates them from saved lengths. Values reach currentWriter or altWriter through the mapping
 * tables or a generated name; CloseScope turns the writer into a row in rootWriters, and FlushRows
 * hands rows to recordWriter or emitter together with values gathered outside the repeated
 * element. A caught exception is kept in pendingError, and each handler returns at once while it
 * is set.
 */
using System;

namespace DataProvider
{
	internal partial class JsonFlattener : IStringSink
	{
		/// <summary>
		/// Compared with rawFormat to choose the builder when raw capture starts:
		/// XPathDocumentBuilder for this value, JsonWriter for JsonFormat.
		/// </summary>
		public static string XmlFormat = "xml";

		public static string JsonFormat = "json";

		/// <summary>
		/// Names for the three push modes; the shown code compares pushMode against the int
		/// constants below, not these strings.
		/// </summary>
		public static string PushEachEntryMode = "pusheachentry";

		public static string PushDelimitedMode = "pushasdelimited";

		public static string PushIndexedMode = "pushwithindex";

		/// <summary>
		/// Values of pushMode. EachEntryPush clears the value after every end token. DelimitedPush
		/// lets scalar array items accumulate with delimiter until the array's "]" writes them as
		/// one column. IndexedPush writes each scalar array item to its own column suffixed with
		/// separator and the array's count.
		/// </summary>
		private static int EachEntryPush = 0;

		private static int DelimitedPush = 1;

		private static int IndexedPush = 2;

		private int pushMode;

		/// <summary>
		/// Maps a concrete path, or one with the item count appended, to a column name;
		/// ResolveMappedKey decides whether the value is written or kept in pendingValues.
		/// </summary>
		protected internal HeaderCollection pathToKey;

		/// <summary>
		/// Keyed by the "[i]" path. Outside the repeated element the value is appended to
		/// pendingValues under the mapped name; inside it the mapped name is written as a column.
		/// </summary>
		protected internal HeaderCollection keyToPath;

		/// <summary>
		/// Values collected outside the repeated element, one list per column name; FlushRows adds
		/// every entry of every list to every row.
		/// </summary>
		protected internal TypedHashtable<string, IndexList<string>> pendingValues;

		/// <summary>
		/// Concrete or "[i]" paths whose start opens the repeated element in place; currentPath is
		/// then rebuilt from the "[i]" key path, so its concrete indices are dropped.
		/// </summary>
		protected internal TypedHashtable<string, string> constantValues;

		/// <summary>
		/// "[i]" paths that start an array scope; from there columns go to altWriter and delimited
		/// text goes to arrayTextByPath until CloseScope reaches arrayPath.
		/// </summary>
		protected internal TypedHashtable<string, string> leafPaths;

		protected internal TypedHashtable<string, string> repeatPaths;

		/// <summary>
		/// "[i]" path to column name for values that are joined with delimiter in a text table
		/// instead of being written one by one.
		/// </summary>
		internal HeaderCollection namePaths;

		private string delimiter;

		/// <summary>
		/// "[i]" or index path to the column that receives a captured subtree; HandleToken also
		/// adds entries when rawDepth is reached.
		/// </summary>
		private HeaderCollection rawPaths;

		private string rawFormat;

		private bool rawIndented;

		/// <summary>
		/// Chooses between two treatments in several places: the name transform in WriteColumn,
		/// null versus "" padding in PopulateXMLElementOrder, and whether tables pass through
		/// NodeHelper before being written.
		/// </summary>
		private bool topLevel;

		public bool preferAttributes;

		/// <summary>
		/// When set, each array element adds a "[n]" step to currentPath and "[i]" to the key
		/// paths, and the matching end token pops it.
		/// </summary>
		protected internal bool isCollapsed;

		/// <summary>
		/// Stands in for every '/' and '[' in generated column names; ']' is dropped.
		/// </summary>
		private char separator;

		/// <summary>
		/// Prefixed with ':' to column names that have no ':' of their own.
		/// </summary>
		protected internal string rootName;

		/// <summary>
		/// Makes BuildColumnName strip leading "[n]" steps, together with the slash after each.
		/// </summary>
		private bool skipLeadingIndexes;

		/// <summary>
		/// When set, an object element closing inside an array writes a null column for its name.
		/// </summary>
		private bool emitEmptyObjects;

		/// <summary>
		/// Pads columns so that values line up with array element positions; see
		/// PopulateXMLElementOrder.
		/// </summary>
		private bool keepElementOrder;

		/// <summary>
		/// When set, each array start records its generated column name in seenNames.
		/// </summary>
		private bool collectNames;

		/// <summary>
		/// When set, every written column also writes its name to "json:repeatElementOrder".
		/// </summary>
		private bool trackRepeatOrder;

		/// <summary>
		/// Repeated-element depth at which subtrees are captured raw; negative disables automatic
		/// registration. A start token seen when repeatDepth equals rawDepth + 1 registers its key
		/// path in rawPaths.
		/// </summary>
		private int rawDepth;

		/// <summary>
		/// Maximum number of array elements whose values are kept; negative means no limit.
		/// Elements past it still move the paths, but ProcessEndToken discards their values.
		/// </summary>
		private int itemLimit;

		/// <summary>
		/// With top-level output, FlushRows runs an alignment step on the first row and the
		/// collected tables before building rows.
		/// </summary>
		private bool alignRows;

		/// <summary>
		/// Rows per flush. When it is positive, CloseScope flushes each time rootWriters reaches
		/// exactly this count, the outermost close flushes what is left, and rootWriters is emptied
		/// after each flush.
		/// </summary>
		private int batchSize;

		/// <summary>
		/// Completed rows waiting for FlushRows.
		/// </summary>
		protected internal ExpressionList<IValueBag> rootWriters;

		/// <summary>
		/// Array-scope writers queued until the enclosing row closes, where each is merged with
		/// currentWriter into its own row.
		/// </summary>
		protected internal ExpressionList<IValueBag> pendingWriters;

		protected internal IValueBag currentWriter;

		protected internal IValueBag altWriter;

		/// <summary>
		/// Text of the value being built, which may hold several scalars joined by delimiter.
		/// valueIsNull says whether the last scalar was the literal null; it is set back to true
		/// after every write and every start token.
		/// </summary>
		protected internal SqlTextBuilder currentValue;

		protected internal bool valueIsNull;

		/// <summary>
		/// Concrete path with "[n]" indices; currentKeyPath uses "[i]" in their place, and
		/// currentIndexPath restarts at repeatedPath when the repeated element opens.
		/// </summary>
		protected internal SqlTextBuilder currentPath;

		protected internal SqlTextBuilder currentKeyPath;

		protected internal SqlTextBuilder currentIndexPath;

		/// <summary>
		/// Saved builder lengths, one per step pushed onto each path; PopScope truncates the
		/// builders back to the last entries.
		/// </summary>
		protected internal IndexList<int> pathLengths;

		protected internal IndexList<int> keyLengths;

		protected internal IndexList<int> indexLengths;

		/// <summary>
		/// "[i]" path of the repeated element; when CloseScope sees the key path equal to it, a row
		/// is complete.
		/// </summary>
		protected internal string rootPath;

		/// <summary>
		/// "[i]" path of the open array scope; CloseScope empties it when the scope ends.
		/// </summary>
		protected internal string arrayPath;

		protected internal string repeatedPath;

		protected internal bool inRepeatedScope;

		protected internal bool inArrayScope;

		/// <summary>
		/// Delimited text per column. textByPath holds values outside the repeated element, which
		/// FlushRows adds to every row; attrByPath holds values inside it, written when the element
		/// closes; arrayTextByPath holds values in array scope, written when arrayPath closes.
		/// </summary>
		internal TypedHashtable<string, SqlTextBuilder> textByPath;

		internal TypedHashtable<string, SqlTextBuilder> attrByPath;

		internal TypedHashtable<string, SqlTextBuilder> arrayTextByPath;

		/// <summary>
		/// True while a subtree is being collected into rawXmlBuilder or rawJsonWriter; column
		/// writes and scope closing are skipped meanwhile.
		/// </summary>
		private bool capturingRaw;

		/// <summary>
		/// First stack depth included in the row path of a raw capture.
		/// </summary>
		private int rawStartDepth;

		private XPathDocumentBuilder rawXmlBuilder;

		private JsonWriter rawJsonWriter;

		/// <summary>
		/// Name-stack entry for the parent of the item closed last, or that item's own name after a
		/// named member; later tokens are compared with it to suppress or adjust writes.
		/// </summary>
		private string previousContainer;

		/// <summary>
		/// Token of the last end call; previousCount is the element count of the last closed "]",
		/// or -1 after any other token.
		/// </summary>
		private string previousToken;

		private int previousCount;

		/// <summary>
		/// In collapsed mode, elements of a non-nested array with an index below this add no step
		/// to the paths.
		/// </summary>
		private int minIndex;

		/// <summary>
		/// Generated column name to whether it was first seen inside the repeated element.
		/// </summary>
		private TypedHashtable<string, bool> seenNames;

		/// <summary>
		/// Container depth inside the repeated element; it is reset to -1 whenever a container
		/// closes outside it.
		/// </summary>
		private int repeatDepth;

		private string repeatToken;

		/// <summary>
		/// Stack depth whose count is compared with itemLimit, or -1 while no limit is active.
		/// </summary>
		private int limitDepth;

		/// <summary>
		/// Source of fresh result rows, flushed per row when there is no emitter.
		/// </summary>
		protected internal ISchemaWriter recordWriter;

		internal JsonMarkupReader pathTracker;

		/// <summary>
		/// When set together with a positive batchSize, rows are handed over in bulk through
		/// ProcessRows instead of one by one.
		/// </summary>
		protected internal ITableSource emitter;

		protected internal Exception pendingError;

		/// <summary>
		/// Scratch buffer for the separator-plus-count suffix trimmed from generated names.
		/// </summary>
		internal SqlTextBuilder indexBuffer;

		/// <summary>
		/// Scratch buffer for the row path of a raw value.
		/// </summary>
		internal SqlTextBuilder rowPathBuffer;

		public bool IsTopLevel()
		{
			bool result = this.topLevel;
			return result;
		}

		/// <summary>
		/// Emits every row in rootWriters. In bulk mode (emitter set and batchSize positive), the
		/// collected values are added to the buffered writers themselves, which go out in one
		/// ProcessRows call. Otherwise each writer is merged into a fresh row from recordWriter,
		/// which is then passed to emitter.AddRow or, with no emitter, flushed directly.
		/// </summary>
		private void FlushRows()
		{
			int num;
			if (this.emitter != null && this.batchSize > 0)
			{
				num = 1;
			}
			else
			{
				num = 0;
			}
			bool flag = num != 0;
			// Alignment runs only for top-level output with alignRows set, and before any row is
			// built.
			bool flag2 = !this.alignRows || !this.IsTopLevel();
			if (!flag2)
			{
				flag2 = this.rootWriters.GetCount() <= 0;
				if (!flag2)
				{
					ValueHelper.A(this.rootWriters.GetItem(0).kM());
				}
				this.pendingValues = NodeHelper.R(this.pendingValues);
				this.textByPath = NodeHelper.A(this.textByPath);
			}
			for (int i = 0; i < this.rootWriters.GetCount(); i++)
			{
				IValueBag row = this.recordWriter.GetResultItem();
				flag2 = flag;
				if (!flag2)
				{
					flag2 = !this.IsTopLevel();
					if (!flag2)
					{
						row.kA(true);
					}
					row.Remove("*");
					row.Merge(this.rootWriters.GetItem(i));
				}
				// Values gathered outside the repeated element repeat on every row, so each row
				// receives every list entry and every delimited text.
				NodeEnumerator enumerator = this.pendingValues.GetKeys();
				while (enumerator.MoveNext())
				{
					string text = (string)enumerator.GetCurrent();
					foreach (string text2 in this.pendingValues.Get(text))
					{
						flag2 = !flag;
						if (!flag2)
						{
							this.rootWriters.GetItem(i).Add(text, text2);
						}
						else
						{
							row.Add(text, text2);
						}
					}
				}
				NodeEnumerator enumerator2 = this.textByPath.GetKeys();
				while (enumerator2.MoveNext())
				{
					string text3 = (string)enumerator2.GetCurrent();
					flag2 = !flag;
					if (!flag2)
					{
						this.rootWriters.GetItem(i).Add(text3, this.textByPath.Get(text3).ToString());
					}
					else
					{
						row.Add(text3, this.textByPath.Get(text3).ToString());
					}
				}
				flag2 = this.emitter == null;
				if (!flag2)
				{
					flag2 = flag;
					if (!flag2)
					{
						this.emitter.AddRow(this.recordWriter);
					}
				}
				else
				{
					this.recordWriter.Flush();
				}
			}
			flag2 = !flag;
			if (!flag2)
			{
				this.emitter.ProcessRows(this.rootWriters);
			}
			// rootWriters is emptied only when batching, so each batch starts with no rows left
			// from the last.
			flag2 = this.batchSize <= 0;
			if (!flag2)
			{
				this.rootWriters.Clear();
			}
		}

		/// <summary>
		/// Derives a column name from the current path and converts it to separator form. In array
		/// scope the name comes from StringHelper.K over the key path and rootPath.Length + 1, but
		/// only once the key path is at least as long as arrayPath. In the repeated element it is
		/// the concrete path below the element's own step, with leading "[n]" steps removed when
		/// skipLeadingIndexes is set. Anywhere else it stays "/", which becomes a lone separator.
		/// </summary>
		private string BuildColumnName()
		{
			string text = "/";
			bool flag2 = !this.inArrayScope;
			if (!flag2)
			{
				flag2 = this.arrayPath.Length > this.currentKeyPath.GetLength();
				if (!flag2)
				{
					text = StringHelper.K(this.currentKeyPath, this.rootPath.Length + 1);
				}
			}
			else
			{
				flag2 = !this.inRepeatedScope;
				if (!flag2)
				{
					string text2 = this.currentPath.ToString();
					int num = this.rootPath.LastIndexOf('/');
					int num3 = text2.LastIndexOf('/');
					// No name is derived when the current path has no slash past rootPath's last
					// slash, or when it ends in a slash.
					flag2 = num3 <= num || num3 == text2.Length - 1;
					if (!flag2)
					{
						text = StringHelper.Substring(text2, num + 1);
						text = StringHelper.Substring(text, text.IndexOf('/') + 1);
						flag2 = !this.skipLeadingIndexes;
						if (!flag2)
						{
							while (text.IndexOf('[') == 0)
							{
								text = StringHelper.Substring(text, text.IndexOf(']') + 1);
								flag2 = text.IndexOf('/') != 0;
								if (!flag2)
								{
									text = StringHelper.Substring(text, 1);
								}
							}
						}
					}
				}
			}
			// Each '/' or '[' becomes separator and ']' is dropped; e.g. with separator '_',
			// "a/b[2]/c" becomes "a_b_2_c".
			char[] array = new char[text.Length];
			int num2 = 0;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				flag2 = c != '/' && c != '[';
				if (!flag2)
				{
					array[num2] = this.separator;
					num2++;
				}
				else
				{
					flag2 = c == ']';
					if (!flag2)
					{
						array[num2] = c;
						num2++;
					}
				}
			}
			return new string(array, 0, num2);
		}

		public string UnquoteValue(string value)
		{
			// Values whose first and last characters are not both double quotes are returned
			// unchanged.
			bool flag = value[0] != '"' || value[value.Length - 1] != '"';
			string result;
			if (!flag)
			{
				result = StringHelper.Substring(value, 1, value.Length - 1);
			}
			else
			{
				result = value;
			}
			return result;
		}

		/// <summary>
		/// Adds one scalar to currentValue, joined to any earlier text by delimiter, so array items
		/// can accumulate into one value.
		/// </summary>
		public void SetCurrentValue(string value)
		{
			bool flag = this.pendingError != null;
			if (!flag)
			{
				try
				{
					string text = "";
					// Outside raw capture, or when capturing as XML, the literal null yields no
					// text and sets valueIsNull, and other values go through ValueHelper.AV and
					// are unquoted. A JSON capture keeps the token as given, quotes included, for
					// rawJsonWriter.
					flag = this.capturingRaw && !this.rawFormat.Equals(JsonFlattener.XmlFormat);
					if (!flag)
					{
						string text2 = value;
						flag = text2.Equals("null");
						if (!flag)
						{
							text = this.UnquoteValue(ValueHelper.AV(text2));
							this.valueIsNull = false;
						}
						else
						{
							text = null;
							this.valueIsNull = true;
						}
					}
					else
					{
						flag = !this.rawFormat.Equals(JsonFlattener.JsonFormat);
						if (!flag)
						{
							text = value;
						}
					}
					// The delimiter is added whenever earlier text exists, even for a null value;
					// e.g. "a" then "b" with delimiter "," give "a,b".
					flag = this.currentValue.GetLength() <= 0;
					if (!flag)
					{
						this.currentValue.Append(this.delimiter);
					}
					flag = text == null;
					if (!flag)
					{
						this.currentValue.Append(text);
					}
				}
				catch (Exception ex)
				{
					this.pendingError = ex;
				}
			}
		}

		/// <summary>
		/// Handles a start token, which is a member name, "{" or "[". It extends the three paths
		/// and updates the item limit and repeat depth. It enters the repeated element, array scope
		/// or raw capture when the tables call for it, and writes any value still buffered when a
		/// container opens.
		/// </summary>
		public void HandleToken(string token)
		{
			bool flag = this.pendingError != null;
			if (!flag)
			{
				try
				{
					string text = "";
					// num is the current depth on pathTracker's stacks; num2 below is the parent
					// array's count, used as this element's index.
					int num = this.pathTracker.GetNameStack().GetCount() - 1;
					flag = !this.IsInArray(num);
					if (!flag)
					{
						int num2 = this.pathTracker.GetCountStack().GetItem(num - 1);
						flag = !this.isCollapsed;
						if (!flag)
						{
							// An element that is itself an array appends "[n]" to currentPath and
							// "[i]" to the key paths, with a '/' in front inside a nested array.
							flag = !token.Equals("[");
							if (!flag)
							{
								this.pathLengths.Add(this.currentPath.GetLength());
								this.keyLengths.Add(this.currentKeyPath.GetLength());
								this.indexLengths.Add(this.currentIndexPath.GetLength());
								flag = !this.IsInNestedArray(num);
								if (!flag)
								{
									this.currentPath.Append("/");
									this.currentKeyPath.Append("/");
									this.currentIndexPath.Append("/");
								}
								this.currentPath.Append("[").Append(num2).Append("]");
								this.currentKeyPath.Append("[i]");
								this.currentIndexPath.Append("[i]");
							}
							else
							{
								// Other elements of a nested array add a full "/[n]" step to every
								// path.
								flag = !this.IsInNestedArray(num);
								if (!flag)
								{
									this.pathLengths.Add(this.currentPath.GetLength());
									this.currentPath.Append("/").Append("[").Append(num2).Append("]");
									this.keyLengths.Add(this.currentKeyPath.GetLength());
									this.currentKeyPath.Append("/[i]");
									this.indexLengths.Add(this.currentIndexPath.GetLength());
									this.currentIndexPath.Append("/[i]");
								}
								else
								{
									// Elements of a single array save path lengths only from
									// minIndex on and not at rootPath, and add "[n]" only when
									// currentPath is not arrayPath; the key paths gain no text.
									// ProcessEndToken repeats this test before popping, so pushes
									// and pops stay paired.
									flag = (num2 < this.minIndex || this.currentPath.ToString().Equals(this.rootPath));
									if (!flag)
									{
										this.pathLengths.Add(this.currentPath.GetLength());
										flag = this.currentPath.ToString().Equals(this.arrayPath);
										if (!flag)
										{
											this.currentPath.Append("[").Append(num2).Append("]");
										}
										this.keyLengths.Add(this.currentKeyPath.GetLength());
										this.indexLengths.Add(this.currentIndexPath.GetLength());
									}
								}
							}
						}
						flag = !this.inRepeatedScope || !token.Equals("[");
						if (!flag)
						{
							this.repeatDepth++;
						}
						// limitDepth points at the parent array, or moves to this element when it
						// opens a nested array while the parent's count is still under the limit.
						flag = (this.itemLimit < 0 || this.rootPath.Equals(this.currentKeyPath.ToString()));
						if (!flag)
						{
							this.limitDepth = num - 1;
							flag = (this.pathTracker.GetCountStack().GetItem(this.limitDepth) >= this.itemLimit || !token.Equals("["));
							if (!flag)
							{
								this.limitDepth = num;
							}
						}
					}
					else
					{
						flag = (token.Equals("{") || token.Equals("["));
						if (!flag)
						{
							text = this.currentPath + "/*";
							this.pathLengths.Add(this.currentPath.GetLength());
							this.currentPath.Append("/").Append(token);
							this.keyLengths.Add(this.currentKeyPath.GetLength());
							this.currentKeyPath.Append("/").Append(token);
							this.indexLengths.Add(this.currentIndexPath.GetLength());
							this.currentIndexPath.Append("/").Append(token);
						}
						else
						{
							flag = !token.Equals("[");
							if (!flag)
							{
								flag = this.itemLimit < 0;
								if (!flag)
								{
									// A new array becomes the limited level unless an active limit
									// is already used up or the key path is the repeated element's
									// root.
									flag = ((this.limitDepth >= 0 && this.pathTracker.GetCountStack().GetItem(this.limitDepth) >= this.itemLimit) || this.rootPath.Equals(this.currentKeyPath.ToString()));
									if (!flag)
									{
										this.limitDepth = num;
									}
								}
								flag = !this.collectNames;
								if (!flag)
								{
									// Records each new generated name with its repeated-scope
									// flag; the lone-separator name is skipped.
									string text3 = this.BuildColumnName();
									flag = (this.seenNames.ContainsKey(text3) || (text3.Length == 1 && text3[0] == this.separator));
									if (!flag)
									{
										this.seenNames.Put(text3, this.inRepeatedScope);
									}
								}
							}
							flag = !this.inRepeatedScope;
							if (!flag)
							{
								flag = this.currentKeyPath.GetLength() < this.rootPath.Length;
								if (!flag)
								{
									this.repeatDepth++;
								}
							}
						}
					}
					// Entering through repeatPaths restarts the index path at repeatedPath;
					// entering through constantValues replaces currentPath with the "[i]" key
					// path. Either way rootPath becomes the current key path and repeatDepth
					// restarts at 0.
					flag = this.inRepeatedScope;
					if (!flag)
					{
						flag = !this.repeatPaths.ContainsKey(text);
						if (!flag)
						{
							this.repeatedPath = text;
							this.currentIndexPath.SetLength(0);
							this.indexLengths.Clear();
							this.indexLengths.c(this.pathLengths);
							this.indexLengths.Add(this.currentPath.GetLength());
							this.currentIndexPath.Append(text);
							this.rootPath = this.currentKeyPath.ToString();
							this.inRepeatedScope = true;
							this.repeatToken = token;
							this.repeatDepth = 0;
						}
						else
						{
							flag = (!this.constantValues.ContainsKey(this.currentPath.ToString()) && !this.constantValues.ContainsKey(this.currentKeyPath.ToString()));
							if (!flag)
							{
								this.inRepeatedScope = true;
								this.repeatToken = token;
								this.repeatDepth = 0;
								this.rootPath = this.currentKeyPath.ToString();
								this.currentPath.SetLength(0);
								this.currentPath.Append(this.currentKeyPath);
								this.pathLengths.Clear();
								this.pathLengths.c(this.keyLengths);
							}
						}
					}
					// Reaching a leafPaths entry opens an array scope rooted at the current key
					// path.
					flag = !this.leafPaths.Contains(this.currentKeyPath.ToString());
					if (!flag)
					{
						this.inArrayScope = true;
						this.arrayPath = this.currentKeyPath.ToString();
					}
					// Registers a raw column for this key path one level below rawDepth, unless
					// the path already has one.
					flag = (this.rawDepth < 0 || this.repeatDepth != this.rawDepth + 1 || this.capturingRaw);
					if (!flag)
					{
						flag = this.rawPaths.ContainsKey(this.currentKeyPath.ToString());
						if (!flag)
						{
							this.rawPaths.Put(this.currentKeyPath.ToString(), this.BuildColumnName());
						}
					}
					// Raw capture starts inside the repeated element when the key path or index
					// path is registered. At rawDepth + 1 the start depth moves up one level, so
					// the enclosing container becomes part of every row path.
					flag = (this.capturingRaw || !this.inRepeatedScope || this.rawPaths.GetCount() <= 0);
					if (!flag)
					{
						flag = (!this.rawPaths.ContainsKey(this.currentKeyPath.ToString()) && !this.rawPaths.ContainsKey(this.currentIndexPath.ToString()));
						if (!flag)
						{
							this.capturingRaw = true;
							this.rawStartDepth = num;
							flag = (this.repeatDepth != this.rawDepth + 1);
							if (!flag)
							{
								this.rawStartDepth--;
							}
							flag = !this.rawFormat.Equals(JsonFlattener.XmlFormat);
							if (!flag)
							{
								this.rawXmlBuilder = new XPathDocumentBuilder();
								this.rawXmlBuilder.SetWriteDeclaration(false);
								this.rawXmlBuilder.SetCollapseRows(true);
							}
							else
							{
								flag = !this.rawFormat.Equals(JsonFlattener.JsonFormat);
								if (!flag)
								{
									this.rawJsonWriter = new JsonWriter();
									this.rawJsonWriter.SetRowMode(true);
									this.rawJsonWriter.SetIndented(this.rawIndented);
								}
							}
						}
					}
					// A value still buffered when a container opens is written under the current
					// column name. In collapsed mode, when currentPath ends in ']', the name is
					// cut at its last separator.
					flag = (this.currentValue.GetLength() <= 0 || (!token.Equals("{") && !token.Equals("[")));
					if (!flag)
					{
						string text4 = this.BuildColumnName();
						flag = (!this.isCollapsed || this.currentPath.CharAt(this.currentPath.GetLength() - 1) != ']');
						if (!flag)
						{
							text4 = StringHelper.Substring(text4, 0, text4.LastIndexOf(this.separator));
						}
						this.WriteColumn(text4, this.currentValue.ToString());
					}
					// No scalar has followed this token yet, so the value counts as null until
					// SetCurrentValue runs.
					this.valueIsNull = true;
				}
				catch (Exception ex)
				{
					this.pendingError = ex;
				}
			}
		}

		/// <summary>
		/// Handles an end token. "]", "}" or "json" close a container, any other non-empty token
		/// ends a named member, and an empty token ends a scalar array item. It resolves the column
		/// for a finished value, writes or accumulates it, closes scopes and pops the steps
		/// HandleToken pushed.
		/// </summary>
		public void ProcessEndToken(string token)
		{
			bool flag = this.pendingError != null;
			if (!flag)
			{
				int num = this.pathTracker.GetNameStack().GetCount() - 1;
				bool flag2 = false;
				// Past the item limit, the value is discarded and flag2 blocks writes for this
				// end; closing the limited array itself lifts the limit.
				flag = (this.limitDepth < 0);
				if (!flag)
				{
					flag = (this.pathTracker.GetCountStack().GetItem(this.limitDepth) < this.itemLimit);
					if (!flag)
					{
						flag2 = true;
						this.currentValue.SetLength(0);
						this.valueIsNull = true;
					}
					flag = (!token.Equals("]") || num != this.limitDepth);
					if (!flag)
					{
						this.limitDepth = -1;
					}
				}
				flag = (!token.Equals("]") && !token.Equals("}") && !token.Equals("json"));
				if (!flag)
				{
					flag = !this.IsInArray(num);
					if (!flag)
					{
						try
						{
							// With emitEmptyObjects, a "}" element writes a null column, plus its
							// order entry, when the previous end's parent was an array. A
							// ProviderException from these writes is ignored, and other exception
							// types reach the caller.
							flag = (!this.emitEmptyObjects || flag2 || !token.Equals("}") || !this.previousContainer.Equals("["));
							if (!flag)
							{
								string text = this.BuildColumnName();
								this.WriteColumn(text, null);
								flag = !this.trackRepeatOrder;
								if (!flag)
								{
									this.WriteColumn("json:repeatElementOrder", text);
								}
							}
						}
						catch (ProviderException)
						{
						}
						// Collapsed nested arrays pushed a full step for this element, so the step
						// is popped here after raw capture gets a chance to finish.
						flag = !(this.isCollapsed && this.IsInNestedArray(num));
						if (!flag)
						{
							flag = !this.capturingRaw;
							if (!flag)
							{
								try
								{
									this.WriteRawValue(null, false);
								}
								catch (Exception ex)
								{
									this.pendingError = ex;
								}
							}
							this.PopScope();
						}
						else
						{
							flag = !token.Equals("]");
							if (!flag)
							{
								// In delimited mode, an array whose last end was a scalar item
								// (empty previousToken) writes all its accumulated items as one
								// column.
								flag = (this.pushMode != JsonFlattener.DelimitedPush || !ValueHelper.IsNullOrEmpty(this.previousToken));
								if (!flag)
								{
									try
									{
										this.WriteColumn(this.BuildColumnName(), this.currentValue.ToString());
									}
									catch (Exception ex)
									{
										this.pendingError = ex;
									}
								}
								flag = (!this.capturingRaw || !this.isCollapsed);
								if (!flag)
								{
									try
									{
										this.WriteRawValue(null, false);
									}
									catch (Exception ex)
									{
										this.pendingError = ex;
									}
								}
							}
							// Scopes are closed only outside raw capture; a true result means a
							// row or array scope has ended.
							flag = this.capturingRaw;
							if (!flag)
							{
								try
								{
									flag = !this.CloseScope(token);
									if (!flag)
									{
										this.valueIsNull = true;
									}
								}
								catch (Exception ex)
								{
									this.pendingError = ex;
								}
							}
							// Uses the same minIndex and rootPath test as HandleToken, so only
							// steps that were pushed get popped; "]" always pops.
							flag = (!this.isCollapsed || (!token.Equals("]") && (this.pathTracker.GetCountStack().GetItem(num - 1) < this.minIndex || this.currentPath.ToString().Equals(this.rootPath))));
							if (!flag)
							{
								this.PopScope();
							}
						}
					}
					else
					{
						// Outside arrays, only the outermost container's end closes its scope,
						// flushes remaining rows when batching, and pops.
						flag = (num != 0);
						if (!flag)
						{
							try
							{
								flag = !this.CloseScope(token);
								if (!flag)
								{
									this.valueIsNull = true;
								}
								flag = (this.batchSize <= 0);
								if (!flag)
								{
									this.FlushRows();
								}
								this.PopScope();
							}
							catch (Exception ex)
							{
								this.pendingError = ex;
							}
						}
					}
					// Delimited items of an array mapped in namePaths are appended to the text
					// table for the current scope, to be written when that scope closes or by
					// FlushRows.
					flag = (this.pushMode != JsonFlattener.DelimitedPush || !token.Equals("]") || this.previousToken.Length != 0 || !this.namePaths.ContainsKey(this.currentKeyPath.ToString()));
					if (!flag)
					{
						string text2 = (string)this.namePaths.Get(this.currentKeyPath.ToString());
						flag = !this.inArrayScope;
						if (!flag)
						{
							flag = !this.arrayTextByPath.ContainsKey(text2);
							if (!flag)
							{
								this.arrayTextByPath.Get(text2).Append(this.delimiter).Append(this.currentValue.ToString());
							}
							else
							{
								this.arrayTextByPath.Put(text2, new SqlTextBuilder(this.currentValue.ToString()));
							}
						}
						else
						{
							flag = !this.inRepeatedScope;
							if (!flag)
							{
								flag = !this.attrByPath.ContainsKey(text2);
								if (!flag)
								{
									this.attrByPath.Get(text2).Append(this.delimiter).Append(this.currentValue.ToString());
								}
								else
								{
									this.attrByPath.Put(text2, new SqlTextBuilder(this.currentValue.ToString()));
								}
							}
							else
							{
								flag = !this.textByPath.ContainsKey(text2);
								if (!flag)
								{
									this.textByPath.Get(text2).Append(this.delimiter).Append(this.currentValue.ToString());
								}
								else
								{
									this.textByPath.Put(text2, new SqlTextBuilder(this.currentValue.ToString()));
								}
							}
						}
					}
					flag = !this.inRepeatedScope;
					if (!flag)
					{
						// Inside the repeated element, the depth drops for containers at or below
						// rootPath, except for an object element of an array.
						flag = (this.currentKeyPath.GetLength() < this.rootPath.Length || (token.Equals("}") && this.IsInArray(num)));
						if (!flag)
						{
							this.repeatDepth--;
						}
					}
					else
					{
						this.repeatDepth = -1;
					}
					// Saved for the next end call: the parent's name, this token, and for "]" the
					// array's final count.
					this.previousContainer = ((num > 0) ? this.pathTracker.GetNameStack().GetItem(num - 1) : "");
					this.previousToken = token;
					flag = !token.Equals("]");
					if (!flag)
					{
						this.previousCount = this.pathTracker.GetCountStack().GetItem(num);
					}
					else
					{
						this.previousCount = -1;
					}
				}
				else
				{
					// An empty token stands for a scalar array item; the name-stack top is then
					// "[" and flag3 is set.
					string text3 = ValueHelper.IsNullOrEmpty(token) ? this.pathTracker.GetNameStack().GetItem(num) : token;
					bool flag3 = ValueHelper.IsNullOrEmpty(token) && text3.Equals("[");
					string text4 = this.currentPath.ToString();
					string text5 = this.currentKeyPath.ToString();
					// Past the limit nothing is written; only named members are popped, because
					// scalar array items pushed no step.
					flag = !flag2;
					if (!flag)
					{
						flag = flag3;
						if (!flag)
						{
							this.PopScope();
							this.previousContainer = text3;
						}
						else
						{
							this.previousContainer = ((num > 0) ? this.pathTracker.GetNameStack().GetItem(num - 1) : "");
						}
						this.previousToken = token;
					}
					else
					{
						try
						{
							// Columns are looked up in this order: pathToKey on the concrete path;
							// keyToPath, then namePaths, on the "[i]" path; pathToKey with the
							// item count appended, for array items; pathToKey on the "[i]" path in
							// array scope; and lastly a generated name when preferAttributes
							// applies. A null or empty result means nothing is written below.
							string text6 = null;
							flag = !this.pathToKey.ContainsKey(text4);
							if (!flag)
							{
								text6 = this.ResolveMappedKey(text4, token, flag3);
							}
							else
							{
								flag = !this.keyToPath.ContainsKey(text5);
								if (!flag)
								{
									// An end token equal to previousContainer is skipped.
									flag = this.previousContainer.Equals(token);
									if (!flag)
									{
										text6 = (string)this.keyToPath.Get(text5);
										flag = this.inRepeatedScope;
										if (!flag)
										{
											flag = this.pendingValues.ContainsKey(text6);
											if (!flag)
											{
												this.pendingValues.Put(text6, new IndexList<string>());
											}
											else
											{
												// In delimited mode an array item replaces the
												// existing list instead of extending it.
												flag = !(flag3 && this.pushMode == JsonFlattener.DelimitedPush);
												if (!flag)
												{
													this.pendingValues.Get(text6).Clear();
												}
											}
											this.pendingValues.Get(text6).Add(this.currentValue.ToString());
											text6 = null;
										}
									}
								}
								else
								{
									flag = !this.namePaths.ContainsKey(text5);
									if (!flag)
									{
										flag = this.previousContainer.Equals(token);
										if (!flag)
										{
											text6 = (string)this.namePaths.Get(text5);
											flag = !this.inArrayScope;
											if (!flag)
											{
												// Delimited array items are not appended here; the
												// array's "]" appends the whole accumulated value at
												// once.
												flag = (flag3 && this.pushMode == JsonFlattener.DelimitedPush);
												if (!flag)
												{
													flag = !this.arrayTextByPath.ContainsKey(text6);
													if (!flag)
													{
														this.arrayTextByPath.Get(text6).Append(this.delimiter).Append(this.currentValue.ToString());
													}
													else
													{
														this.arrayTextByPath.Put(text6, new SqlTextBuilder(this.currentValue.ToString()));
													}
												}
											}
											else
											{
												flag = !this.inRepeatedScope;
												if (!flag)
												{
													flag = (flag3 && this.pushMode == JsonFlattener.DelimitedPush);
													if (!flag)
													{
														flag = !this.attrByPath.ContainsKey(text6);
														if (!flag)
														{
															this.attrByPath.Get(text6).Append(this.delimiter).Append(this.currentValue.ToString());
														}
														else
														{
															this.attrByPath.Put(text6, new SqlTextBuilder(this.currentValue.ToString()));
														}
													}
												}
												else
												{
													flag = (flag3 && this.pushMode == JsonFlattener.DelimitedPush);
													if (!flag)
													{
														flag = !this.textByPath.ContainsKey(text6);
														if (!flag)
														{
															this.textByPath.Get(text6).Append(this.delimiter).Append(this.currentValue.ToString());
														}
														else
														{
															this.textByPath.Put(text6, new SqlTextBuilder(this.currentValue.ToString()));
														}
													}
												}
											}
											text6 = null;
										}
									}
									else
									{
										bool flag4;
										if (flag3)
										{
											flag4 = !this.pathToKey.ContainsKey(string.Concat(new object[]
											{
												text4,
												"[",
												this.pathTracker.GetCountStack().GetItem(num),
												"]"
											}));
										}
										else
										{
											flag4 = true;
										}
										flag = flag4;
										if (!flag)
										{
											text6 = this.ResolveMappedKey(string.Concat(new object[]
											{
												text4,
												"[",
												this.pathTracker.GetCountStack().GetItem(num),
												"]"
											}), token, flag3);
										}
										else
										{
											bool flag5;
											if (flag3)
											{
												flag5 = !this.pathToKey.ContainsKey(string.Concat(new object[]
												{
													text5,
													"[",
													this.pathTracker.GetCountStack().GetItem(num),
													"]"
												}));
											}
											else
											{
												flag5 = true;
											}
											flag = flag5;
											if (!flag)
											{
												text6 = this.ResolveMappedKey(string.Concat(new object[]
												{
													text5,
													"[",
													this.pathTracker.GetCountStack().GetItem(num),
													"]"
												}), token, flag3);
											}
											else
											{
												flag = (this.inArrayScope && this.pathToKey.ContainsKey(text5));
												if (flag)
												{
													text6 = (string)this.pathToKey.Get(text5);
												}
												else
												{
													flag = (!this.preferAttributes || !this.inRepeatedScope || this.capturingRaw);
													if (!flag)
													{
														text6 = this.BuildColumnName();
														flag = text3.Equals("[");
														if (!flag)
														{
															// A generated name for a member drops a tail as long
															// as separator plus the parent count; e.g. with
															// count 12 and '_', three characters are removed.
															int num4 = this.pathTracker.GetCountStack().GetItem(num - 1);
															flag = (num4 <= 0);
															if (!flag)
															{
																this.indexBuffer.SetLength(0);
																this.indexBuffer.Append(this.separator).Append(num4);
																text6 = StringHelper.Substring(text6, 0, text6.Length - this.indexBuffer.GetLength());
															}
														}
													}
												}
											}
										}
									}
								}
							}
							// During raw capture the value goes to the raw builder instead of a
							// column.
							flag = !this.capturingRaw;
							if (!flag)
							{
								this.WriteRawValue(token, flag3);
							}
							else
							{
								flag = ValueHelper.IsNullOrEmpty(text6);
								if (!flag)
								{
									flag = this.pushMode != JsonFlattener.DelimitedPush;
									if (!flag)
									{
										// Delimited mode writes only named members here; array
										// items keep accumulating in currentValue.
										flag = ValueHelper.IsNullOrEmpty(token);
										if (!flag)
										{
											flag = (this.previousContainer.Equals(token) && this.valueIsNull);
											if (!flag)
											{
												this.WriteColumn(text6, this.valueIsNull ? null : this.currentValue.ToString());
												flag = !this.trackRepeatOrder;
												if (!flag)
												{
													this.WriteColumn("json:repeatElementOrder", text6);
												}
											}
										}
									}
									else
									{
										// Indexed mode gives each array item its own column; e.g.
										// "tags" with separator '_' and count 2 becomes "tags_2".
										flag = !(flag3 && this.pushMode == JsonFlattener.IndexedPush);
										if (!flag)
										{
											text6 = string.Concat(new object[]
											{
												text6,
												this.separator,
												this.pathTracker.GetCountStack().GetItem(num)
											});
										}
										// Skipped when the token matches previousContainer and
										// follows a different token, unless this is an array item.
										flag = (this.previousContainer.Equals(token) && !text3.Equals(this.previousToken) && !flag3);
										if (!flag)
										{
											this.WriteColumn(text6, this.valueIsNull ? null : this.currentValue.ToString());
											flag = !this.trackRepeatOrder;
											if (!flag)
											{
												this.WriteColumn("json:repeatElementOrder", text6);
											}
										}
									}
								}
							}
							// A named member's end calls CloseScope, which ends a row or array
							// scope when the member's key path is rootPath or arrayPath; the
							// result is not used.
							flag = !text3.Equals(token);
							if (!flag)
							{
								this.CloseScope(token);
							}
						}
						catch (Exception ex)
						{
							this.pendingError = ex;
						}
						// currentValue survives only for array items outside raw capture in the
						// modes that accumulate them.
						flag = (token.Equals("") && !this.capturingRaw && this.pushMode != JsonFlattener.EachEntryPush);
						if (!flag)
						{
							this.currentValue.SetLength(0);
							this.valueIsNull = true;
						}
						// Named members pop their step and become previousContainer; array items
						// record the array's parent instead.
						flag = flag3;
						if (!flag)
						{
							this.PopScope();
							this.previousContainer = text3;
						}
						else
						{
							this.previousContainer = ((num > 0) ? this.pathTracker.GetNameStack().GetItem(num - 1) : "");
						}
						this.previousToken = token;
					}
				}
			}
		}

		/// <summary>
		/// Returns "" when the token equals previousContainer, and null when the value was stored
		/// in pendingValues because it lies outside the repeated element. Otherwise it returns the
		/// column name mapped for path.
		/// </summary>
		private string ResolveMappedKey(string path, string token, bool isArrayValue)
		{
			string result = "";
			bool flag = this.previousContainer.Equals(token);
			if (!flag)
			{
				result = (string)this.pathToKey.Get(path);
				flag = this.inRepeatedScope;
				if (!flag)
				{
					flag = this.pendingValues.ContainsKey(result);
					if (!flag)
					{
						this.pendingValues.Put(result, new IndexList<string>());
					}
					else
					{
						// A delimited array item replaces the earlier list, so only the latest
						// accumulated text remains.
						flag = !(isArrayValue && this.pushMode == JsonFlattener.DelimitedPush);
						if (!flag)
						{
							this.pendingValues.Get(result).Clear();
						}
					}
					this.pendingValues.Get(result).Add(this.currentValue.ToString());
					result = null;
				}
			}
			return result;
		}

		/// <summary>
		/// True when the item at depth sits directly in an array, that is, when the name-stack
		/// entry just below it is "["; depth 0 never does.
		/// </summary>
		private bool IsInArray(int depth)
		{
			bool result;
			bool flag = depth < 1;
			if (flag)
			{
				result = false;
			}
			else
			{
				flag = !this.pathTracker.GetNameStack().GetItem(depth - 1).Equals("[");
				if (flag)
				{
					result = false;
				}
				else
				{
					result = true;
				}
			}
			return result;
		}

		/// <summary>
		/// Checks only the entry two levels down; callers combine it with IsInArray.
		/// </summary>
		private bool IsInNestedArray(int depth)
		{
			bool result;
			bool flag = depth < 2;
			if (flag)
			{
				result = false;
			}
			else
			{
				flag = !this.pathTracker.GetNameStack().GetItem(depth - 2).Equals("[");
				if (flag)
				{
					result = false;
				}
				else
				{
					result = true;
				}
			}
			return result;
		}

		/// <summary>
		/// Adds one value to altWriter in array scope, otherwise to currentWriter. Non-top-level
		/// names go through ValueHelper.AT. rootName and ':' are prefixed unless rootName is empty
		/// or the name already contains ':', so "json:repeatElementOrder" keeps its name. The
		/// buffer is then cleared, so each written value is used up.
		/// </summary>
		private void WriteColumn(string name, string value)
		{
			IValueBag writer = this.currentWriter;
			bool flag = this.inArrayScope;
			if (flag)
			{
				writer = this.altWriter;
			}
			flag = this.IsTopLevel();
			if (!flag)
			{
				name = ValueHelper.AT(name);
			}
			flag = (ValueHelper.IsNullOrEmpty(this.rootName) || name.Contains(":"));
			if (!flag)
			{
				flag = !this.keepElementOrder;
				if (!flag)
				{
					this.PopulateXMLElementOrder(writer, this.rootName + ":" + name);
				}
				writer.Add(this.rootName + ":" + name, value);
			}
			else
			{
				flag = !this.keepElementOrder;
				if (!flag)
				{
					this.PopulateXMLElementOrder(writer, name);
				}
				writer.Add(name, value);
			}
			this.currentValue.SetLength(0);
			this.valueIsNull = true;
		}

		/// <summary>
		/// Pads name in writer up to the position of the enclosing array element, so values stay
		/// aligned with element indexes. E.g. with element count 3 and one existing entry, two
		/// placeholders are added (null on top level, "" otherwise) before WriteColumn adds the
		/// real value.
		/// </summary>
		private void PopulateXMLElementOrder(IValueBag writer, string name)
		{
			bool flag2 = !this.inArrayScope;
			if (!flag2)
			{
				// Values whose concrete path is a direct child of the array or repeated-element
				// root need no padding.
				flag2 = !this.currentPath.ToString().Equals(this.arrayPath + "/" + StringHelper.Substring(name, name.IndexOf(this.separator) + 1));
				if (!flag2)
				{
					return;
				}
			}
			else
			{
				flag2 = !this.currentPath.ToString().Equals(this.rootPath + "/" + name);
				if (!flag2)
				{
					return;
				}
			}
			int num = this.pathTracker.GetNameStack().GetCount() - 2;
			// Padding applies only when the parent is an object that sits inside an array.
			flag2 = (!this.pathTracker.GetNameStack().GetItem(num).Equals("{") || !this.IsInArray(num));
			if (!flag2)
			{
				int num2 = this.pathTracker.GetCountStack().GetItem(num - 1);
				int num3 = 0;
				flag2 = !this.IsTopLevel();
				if (!flag2)
				{
					num3 = writer.GetCountAt(writer.IndexOf(name));
				}
				else
				{
					num3 = writer.GetCount(name);
				}
				for (int i = num3; i < num2; i++)
				{
					flag2 = !this.IsTopLevel();
					if (!flag2)
					{
						writer.Add(name, null);
					}
					else
					{
						writer.Add(name, "");
					}
				}
			}
		}

		/// <summary>
		/// Ends a row when the key path equals rootPath, or an array scope when it equals
		/// arrayPath; for any other path it returns false and changes nothing.
		/// </summary>
		private bool CloseScope(string token)
		{
			string text = this.currentKeyPath.ToString();
			bool result;
			bool flag = text.Equals(this.rootPath);
			if (flag)
			{
				flag = !this.IsTopLevel();
				if (!flag)
				{
					this.attrByPath = NodeHelper.A(this.attrByPath);
				}
				// Delimited values collected inside the element are written before the writer is
				// passed on.
				NodeEnumerator enumerator = this.attrByPath.GetKeys();
				while (enumerator.MoveNext())
				{
					string text2 = (string)enumerator.GetCurrent();
					this.WriteColumn(text2, this.attrByPath.Get(text2).ToString());
				}
				this.attrByPath.Clear();
				// The repeated scope ends only when currentPath ends with the given non-empty
				// token.
				flag = (!this.currentPath.ToString().EndsWith(token) || ValueHelper.IsNullOrEmpty(token));
				if (!flag)
				{
					this.inRepeatedScope = false;
				}
				// Rows queued from array scopes are each merged with currentWriter through
				// ValueHelper.K and become separate rows. Without queued rows, currentWriter
				// itself becomes the row, subject to the NodeHelper.F and repeatedPath tests.
				flag = this.pendingWriters.GetCount() <= 0;
				if (!flag)
				{
					Enumerator<IValueBag> enumerator2 = this.pendingWriters.GetEnumerator2();
					try
					{
						while (enumerator2.MoveNext())
						{
							IValueBag writer = enumerator2.Current;
							ValueHelper.K(this.currentWriter, writer, false);
							this.rootWriters.Add(writer);
						}
					}
					finally
					{
						flag = (enumerator2 != null);
						if (flag)
						{
							((IDisposable)enumerator2).Dispose();
						}
					}
					this.pendingWriters = new ExpressionList<IValueBag>();
				}
				else
				{
					flag = ((!this.inRepeatedScope && !NodeHelper.F(this.currentWriter, this.IsTopLevel())) || (!ValueHelper.IsNullOrEmpty(this.repeatedPath) && (this.rootPath + "/*").Equals(this.repeatedPath)));
					if (!flag)
					{
						this.rootWriters.Add(this.currentWriter);
					}
				}
				flag = (this.batchSize <= 0 || this.rootWriters.GetCount() != this.batchSize);
				if (!flag)
				{
					this.FlushRows();
				}
				// A writer from NodeHelper.X replaces currentWriter for the next row.
				this.currentWriter = NodeHelper.X(this.recordWriter, this.currentWriter, this.IsTopLevel());
				result = true;
			}
			else
			{
				flag = !text.Equals(this.arrayPath);
				if (!flag)
				{
					flag = !this.IsTopLevel();
					if (!flag)
					{
						this.arrayTextByPath = NodeHelper.A(this.arrayTextByPath);
					}
					// These are written while inArrayScope is still set, so WriteColumn sends them
					// to altWriter.
					NodeEnumerator enumerator = this.arrayTextByPath.GetKeys();
					while (enumerator.MoveNext())
					{
						string text2 = (string)enumerator.GetCurrent();
						this.WriteColumn(text2, this.arrayTextByPath.Get(text2).ToString());
					}
					this.arrayTextByPath.Clear();
					flag = !text.EndsWith(token);
					if (!flag)
					{
						this.inArrayScope = false;
						this.arrayPath = "";
					}
					// The array's writer is queued for the next row close and then replaced.
					flag = (!this.inArrayScope && !NodeHelper.F(this.altWriter, this.IsTopLevel()));
					if (!flag)
					{
						this.pendingWriters.Add(this.altWriter);
						this.altWriter = NodeHelper.X(this.recordWriter, this.altWriter, this.IsTopLevel());
					}
					result = true;
				}
				else
				{
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Adds the current value to the raw builder at a row path built from the name and count
		/// stacks. When the capture's own path closes, it writes the builder text as one column and
		/// ends the capture. A null token only attempts the finish.
		/// </summary>
		private void WriteRawValue(string token, bool isArrayValue)
		{
			int num = this.pathTracker.GetNameStack().GetCount() - 1;
			bool flag = token == null || (this.previousContainer.Equals(token) && this.previousCount >= 0);
			if (!flag)
			{
				this.rowPathBuffer.SetLength(0);
				// The row path starts at rawStartDepth. '{' adds nothing, '[' adds "/Row" (except
				// a top '[' whose parent is not an array), a name adds "/name" or "/~empty~", and
				// a positive count adds "[n]". E.g. the stack order, [, {, sku with counts 0, 2,
				// 1, 0 gives "/order/Row[2]/sku".
				for (int i = this.rawStartDepth; i <= num; i++)
				{
					flag = !this.pathTracker.GetNameStack().GetItem(i).Equals("{");
					if (flag)
					{
						flag = !this.pathTracker.GetNameStack().GetItem(i).Equals("[");
						if (!flag)
						{
							flag = (i == num && !this.pathTracker.GetNameStack().GetItem(i - 1).Equals("["));
							if (!flag)
							{
								this.rowPathBuffer.Append("/Row");
							}
						}
						else
						{
							this.rowPathBuffer.Append("/");
							flag = !ValueHelper.IsNullOrEmpty(this.pathTracker.GetNameStack().GetItem(i));
							if (!flag)
							{
								this.rowPathBuffer.Append("~empty~");
							}
							else
							{
								this.rowPathBuffer.Append(this.pathTracker.GetNameStack().GetItem(i));
							}
						}
						flag = (this.pathTracker.GetCountStack().GetItem(i) <= 0);
						if (!flag)
						{
							this.rowPathBuffer.Append("[").Append(this.pathTracker.GetCountStack().GetItem(i)).Append("]");
						}
					}
				}
				flag = !this.rawFormat.Equals(JsonFlattener.XmlFormat);
				if (!flag)
				{
					this.rawXmlBuilder.AddXPath(this.rowPathBuffer.ToString(), this.currentValue.ToString());
				}
				else
				{
					flag = !this.rawFormat.Equals(JsonFlattener.JsonFormat);
					if (!flag)
					{
						// JSON array items get an explicit "[0]" when the path ends without an
						// index. Members closed right after a "]" or "}" of the same container
						// pass null when valueIsNull is set.
						flag = !isArrayValue;
						if (!flag)
						{
							flag = this.rowPathBuffer.ToString().EndsWith("]");
							if (!flag)
							{
								this.rowPathBuffer.Append("[0]");
							}
							this.rawJsonWriter.AddXPathValue(this.rowPathBuffer.ToString(), this.currentValue.ToString());
						}
						else
						{
							flag = !(this.previousToken.Equals("]") && this.previousContainer.Equals(token));
							if (!flag)
							{
								this.rawJsonWriter.AddXPathValue(this.rowPathBuffer.ToString() + "[0]", this.valueIsNull ? null : this.currentValue.ToString());
							}
							else
							{
								flag = (!this.previousToken.Equals("}") || !this.previousContainer.Equals(token));
								if (!flag)
								{
									this.rawJsonWriter.AddXPathValue(this.rowPathBuffer.ToString(), this.valueIsNull ? null : this.currentValue.ToString());
								}
								else
								{
									this.rawJsonWriter.AddXPathValue(this.rowPathBuffer.ToString(), this.currentValue.ToString());
								}
							}
						}
					}
				}
			}
			string text = this.currentKeyPath.ToString();
			string text2 = this.currentIndexPath.ToString();
			// Capture ends when a named member or container at a registered key or index path
			// closes inside the repeated element; the key-path column takes precedence over the
			// index-path one.
			flag = !this.inRepeatedScope || isArrayValue || (!this.rawPaths.ContainsKey(text) && !this.rawPaths.ContainsKey(text2));
			if (!flag)
			{
				flag = !this.rawFormat.Equals(JsonFlattener.XmlFormat);
				if (!flag)
				{
					flag = !this.rawPaths.ContainsKey(text);
					if (!flag)
					{
						this.WriteColumn((string)this.rawPaths.Get(text), this.rawXmlBuilder.ToString());
					}
					else
					{
						this.WriteColumn((string)this.rawPaths.Get(text2), this.rawXmlBuilder.ToString());
					}
				}
				else
				{
					flag = !this.rawFormat.Equals(JsonFlattener.JsonFormat);
					if (!flag)
					{
						flag = !this.rawPaths.ContainsKey(text);
						if (!flag)
						{
							this.WriteColumn((string)this.rawPaths.Get(text), this.rawJsonWriter.ToString());
						}
						else
						{
							this.WriteColumn((string)this.rawPaths.Get(text2), this.rawJsonWriter.ToString());
						}
					}
				}
				this.capturingRaw = false;
			}
		}

		/// <summary>
		/// Undoes one step on all three paths by truncating each builder to its last saved length
		/// and dropping that length; HandleToken pushes onto all three lists together.
		/// </summary>
		private void PopScope()
		{
			int index = this.pathLengths.GetCount() - 1;
			this.currentPath.SetLength(this.pathLengths.GetItem(index));
			this.pathLengths.TakeAt(index);
			index = this.keyLengths.GetCount() - 1;
			this.currentKeyPath.SetLength(this.keyLengths.GetItem(index));
			this.keyLengths.TakeAt(index);
			index = this.indexLengths.GetCount() - 1;
			this.currentIndexPath.SetLength(this.indexLengths.GetItem(index));
			this.indexLengths.TakeAt(index);
		}

		/// <summary>
		/// Ignored; element positions come from pathTracker's count stack instead.
		/// </summary>
		public void OnIndexValue(int index, string value)
		{
		}

		public void OnUnknownToken(string token)
		{
		}
	}
}
