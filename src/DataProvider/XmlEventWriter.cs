using System;
namespace DataProvider
{
	
	//Receives sax style events for an xml document and maps the elements and
	//attributes onto rows.
	
	//Errors raised while handling the events are kept in PendingError. Once an
	//error is set, further events are ignored.


	internal partial class XmlEventWriter : IStringWriter
	{
		
		//The error raised while handling the events
		
		protected internal Exception PendingError;
		
		protected internal HeaderCollection ElementAliases;
		
		protected internal HeaderCollection ContentAliases;

		protected internal TypedHashtable<string, IndexList<string>> PendingValues;
		
		protected internal TypedHashtable<string, string> RepeatPaths;

		protected internal TypedHashtable<string, string> ExcludedPaths;
		
		protected internal TypedHashtable<string, string> SkipPaths;

		protected internal ExpressionList<IValueBag> Nodes;
		
		protected internal ExpressionList<IValueBag> PendingNodes;
		
		protected internal ExpressionList<HeaderCollection> Counters;
		
		protected internal int Depth;
		
		//Current row and child row
		protected internal IValueBag CurrentNode;
		
		protected internal IValueBag CandidateNode;
		
		private bool compatible;
		
		protected internal SqlTextBuilder currentPath;
		
		protected internal SqlTextBuilder contentPath;
		
		protected internal SqlTextBuilder repeatPath;

		//Stacks of previous path lengths
		protected internal IndexList<int> pathLengths;
		
		protected internal IndexList<int> contentLengths;
		
		protected internal IndexList<int> repeatLengths;

		//info about current element being concidered for a row
		protected internal string contentMarker;
		
		protected internal string rowMarker;
		
		protected internal string repeatMarker; //If source contains *, then this will contain the patern that was matched.
		
		protected internal string namespacePrefix;

		//info specific for current element
		protected internal int valueCount;
		
		protected internal int occurrence; //By default = 0, expected to be 0 or 1. The index [n] of this element when it comes to having more than one.
		
		protected internal bool inRepeat;
		
		protected internal bool inContent; //flags to let us know when we are in a row.

		public bool wrapRepeats;

		protected internal SqlTextBuilder textBuffer;
		
		protected internal bool useNamespaces;
		
		protected internal string defaultNamespace; //Name we prepend to our elements

		protected internal bool emitIndices;
		
		internal HeaderCollection MappedPaths;
		
		internal TypedHashtable<string, SqlTextBuilder> elementText;
		
		internal TypedHashtable<string, SqlTextBuilder> contentText;
		
		internal TypedHashtable<string, SqlTextBuilder> rowText;
		
		private string valueSeparator;
		
		private char pathSeparator;
		
		private string encapsulationFormat;
		
		private HeaderCollection encapsulatedColumns;
		
		private bool inEncapsulation;
		
		private SqlTextBuilder encapsulationPath;
		
		protected internal IndexList<int> wrapperLengths;
		
		private XPathDocumentBuilder xmlBuilder;
		
		private JsonWriter jsonBuilder;

		protected internal ISchemaWriter nodeFactory;

		internal MirorelParser valueSource;

		public bool IsCompatible()
		{
			bool result = compatible;
			return result;
		}

		private void UpdateOccurrence(string name)
		{
			Depth++;

			if (useNamespaces){
				//name is the element that is starting
				name = namespacePrefix + ":" + name;
			}

			if (Counters.GetCount() < Depth){
				Counters.Add(new HeaderCollection());
			}else {
				if (Depth < Counters.GetCount()){
					//when we get 2 back we want to clear 2-n
					for (int index = Depth; index < Counters.GetCount(); index++){
						Counters.GetItem(index).Clear();
					}
				}
			}

			if (currentPath.ToString().Equals(contentMarker) || ExcludedPaths.Contains((object)currentPath.ToString())){
				occurrence = 0;
			}else{
				int count = 0;
				if (Counters.GetItem(Depth - 1).ContainsKey((object)name)){
					count = (int)Counters.GetItem(Depth - 1).Get(name);
					count++;
					Counters.GetItem(Depth - 1).Put(name, (object)count);
				}else{
					Counters.GetItem(Depth - 1).Put(name, (object)count);
				}

				occurrence = count;
				if (occurrence >= 1){
					if (emitIndices){
						currentPath.Append("[").Append((object)occurrence).Append("]");
					}
					if (inEncapsulation){
						encapsulationPath.Append("[").Append((object)occurrence).Append("]");
					}
				}
			}
		}

		private string BuildColumnName(string path)
		{
			if (inContent){
				if (rowMarker.Length <= contentPath.GetLength()){
					//We must use the element path subtract the length of the base element
					path = StringHelper.K(contentPath, contentMarker.Length + 1);
				}
			}else{
				if (inRepeat){
					//We must do absolute inferrance on elements

					//we need to determine which element path
					int markerLength = contentMarker.Length;
					if (markerLength == 1 && contentMarker.Equals("/")){
						//the source xpath is just a "/", so we must use the element path
						path = StringHelper.K(currentPath, markerLength);
					}else{
						if (markerLength < currentPath.GetLength()){
							//the element path is longer than the source path, so we have to use it
							path = StringHelper.K(currentPath, markerLength + 1);
						}
					}
				}
			}

			if (path.Equals("/")){
				//the row element itself: its attributes are named @name
				return "";
			}
			//replace the /'s and ['s, take out the .'s and ]'s
			char[] characters = new char[path.Length];
			int length = 0;
			for (int index = 0; index < path.Length; index++){
				char character = path[index];
				if (character == '/' || character == '['){
					characters[length] = pathSeparator;
					length++;
				}else{
					if (character != '.' && character != ']'){
						characters[length] = character;
						length++;
					}
				}
			}
			string result = new string(characters, 0, length);
			return result;
		}

		private string ApplyDefaultNamespace(string name)
		{
			string result = name;
			if (!(defaultNamespace == null || ValueHelper.IsNullOrEmpty(defaultNamespace) || name.IndexOf(':') != -1)){
				result = defaultNamespace + ":" + name;
			}

			return result;
		}

		public void SetContent(string text)
		{
			if (PendingError != null){
				return;
			}

			try{
				textBuffer.Append(ValueHelper.abx(text));
			}catch (Exception ex){
				PendingError = ex;
			}

			return;
		}

		//Fire at the start of an element.
		
		public void OnElementStart(string path, string name, string qualifiedName, bool isEmpty)
		{
			if (PendingError != null){
				return;
			}

			int colon = qualifiedName.IndexOf(':');
			if (useNamespaces && colon > 0){
				namespacePrefix = StringHelper.Substring(qualifiedName, 0, colon);
			}

			colon = name.IndexOf(':');
			if (colon > 0){
				name = StringHelper.Substring(name, colon + 1);
			}

			try{
				valueCount = valueSource.d().GetCount();
				string wildcardPath = currentPath.ToString() + "/*";
				
				pathLengths.Add((object)currentPath.GetLength());
				currentPath.Append("/").Append(name);
				
				contentLengths.Add((object)contentPath.GetLength());
				contentPath.Append("/").Append(name);
				
				repeatLengths.Add((object)repeatPath.GetLength());
				repeatPath.Append("/").Append(name);

				if (inEncapsulation){
					wrapperLengths.Add((object)encapsulationPath.GetLength());
					encapsulationPath.Append("/").Append(useNamespaces ? namespacePrefix + ":" : "").Append(name);
				}

				string sourcePath = currentPath.ToString();
				if (emitIndices || inEncapsulation){
					UpdateOccurrence(name);
				}

				string elementPath = currentPath.ToString();
				string destinationPath = contentPath.ToString();
				if (!inRepeat){
					if (SkipPaths.ContainsKey((object)wildcardPath)){
						repeatMarker = wildcardPath;

						//Case 1. The xpath defined on the template is something like /row/* e.g. a property bag.
						//      We must now determine that <x> is what we are current in.
						repeatPath.SetLength(0);
						repeatLengths.Clear();
						repeatLengths.c(pathLengths);
						repeatLengths.Add((object)currentPath.GetLength());
						repeatPath.Append(wildcardPath);

						//push it up so subsequent events in this schema object will use
						//it as a starting place
						contentMarker = destinationPath;
						occurrence = 0;
						inRepeat = true;
					}else{
						if (RepeatPaths.ContainsKey((object)elementPath) || RepeatPaths.ContainsKey((object)destinationPath)){
							//Case 2. The xpath defined matches an inference property. We have to determine what the key value is.
							inRepeat = true;
							contentMarker = destinationPath;
							currentPath.SetLength(0);
							currentPath.Append(destinationPath);
							occurrence = 0;
						}
					}
				}

				if (ExcludedPaths.Contains((object)destinationPath)){
					//Case 3. The destination path matches an inference property.
					inContent = true;
					rowMarker = destinationPath;
					occurrence = 0;
				}

				if (!inEncapsulation && inRepeat && encapsulatedColumns.GetCount() > 0){
					//Case 4: The json representing the data in a column has a schema.
					if (encapsulatedColumns.ContainsKey((object)destinationPath) || encapsulatedColumns.ContainsKey((object)repeatPath.ToString())){
						inEncapsulation = true;
						encapsulationPath.SetLength(0);
						wrapperLengths.Clear();
						wrapperLengths.Add((object)encapsulationPath.GetLength());
						encapsulationPath.Append("/").Append(useNamespaces ? namespacePrefix + ":" : "").Append(name);
						if (!emitIndices){
							UpdateOccurrence(name);
						}

						if (encapsulationFormat.Equals(XmlFormatName)){
							xmlBuilder = new XPathDocumentBuilder();
							xmlBuilder.SetWriteDeclaration(false);
						}else{
							if (encapsulationFormat.Equals(JsonFormatName)){
								jsonBuilder = new JsonWriter();
								jsonBuilder.SetRowMode(true);
							}
						}
					}
				}

				for (int index = 0; index < valueCount; index++){
					string column = null;
					string elementAttribute = elementPath + "@" + valueSource.V(index);
					string sourceAttribute = sourcePath + "@" + valueSource.V(index);
					if (ElementAliases.ContainsKey((object)elementAttribute)){
						//handle the current item in the element aliases
						column = (string)ElementAliases.Get(elementAttribute);
						if (!inRepeat){
							//we should be currently building the list from the object
							//store key element and value
							if (!PendingValues.ContainsKey((object)column)){
								PendingValues.Put(column, new IndexList<string>());
							}
							PendingValues.Get(column).Add((object)valueSource.p(index));

							//do not set a node value for this column
							column = null;
						}
					}else{
						if (inContent && ElementAliases.ContainsKey((object)destinationPath)){
							//handle an otherwise unspecified token at the destination on the row level
							column = (string)ElementAliases.Get(destinationPath + "@" + valueSource.V(index));
						}else{
							if (MappedPaths.ContainsKey((object)sourceAttribute)){
								//handle map transformations
								column = (string)MappedPaths.Get(sourceAttribute);

								//need to add attribtes to these items
								if (inContent){
									//Repeatable row special cased by the item inferred
									if (rowText.ContainsKey((object)column)){
										rowText.Get(column).Append(valueSeparator).Append(ValueHelper.abx(valueSource.p(index)));
									}else{
										rowText.Put(column, new SqlTextBuilder(ValueHelper.abx(valueSource.p(index))));
									}
								}else{
									if (inRepeat){
										//Inferred
										if (contentText.ContainsKey((object)column)){
											contentText.Get(column).Append(valueSeparator).Append(ValueHelper.abx(valueSource.p(index)));
										}else{
											contentText.Put(column, new SqlTextBuilder(ValueHelper.abx(valueSource.p(index))));
										}
									}else{
										if (elementText.ContainsKey((object)column)){
											elementText.Get(column).Append(valueSeparator).Append(ValueHelper.abx(valueSource.p(index)));
										}else{
											elementText.Put(column, new SqlTextBuilder(ValueHelper.abx(valueSource.p(index))));
										}
									}
								}

								//do not set a node value for this column
								column = null;
							}else{
								if (wrapRepeats && inRepeat){
									column = BuildColumnName("/") + "@" + valueSource.V(index);
									if (useNamespaces && !ValueHelper.IsNullOrEmpty(namespacePrefix)){
										column = namespacePrefix + ":" + column;
									}
								}
							}
						}
					}

					//append the map attribute
					if (column != null){
						if (inEncapsulation){
							if (encapsulationFormat.Equals(XmlFormatName)){
								WriteEncapsulated(encapsulationPath.ToString() + "@" + valueSource.V(index), ValueHelper.abx(valueSource.p(index)));
							}
						}else{
							SetNodeValue(ApplyDefaultNamespace(column), ValueHelper.abx(valueSource.p(index)));
						}
					}
				}
			}catch (Exception ex){
				PendingError = ex;
			}

			textBuffer.SetLength(0);
			return;
		}

		//Fire at the stop of an element

		public void OnElementEnd(string path, string name, string qualifiedName, bool isEmpty)
		{
			if (PendingError != null){
				return;
			}

			if (emitIndices || inEncapsulation){
				Depth--;
			}

			//cut off the uri
			if (name.IndexOf(':') > 0){
				name = StringHelper.Substring(name, name.IndexOf(':') + 1);
			}

			string elementPath = currentPath.ToString();
			string destinationPath = contentPath.ToString();

			try{

				string column = null;
				if (ElementAliases.ContainsKey((object)elementPath)){
					column = (string)ElementAliases.Get(elementPath);
					if (!inRepeat){
						//we should be currently building the list from the object
						//store key element and value
						if (!PendingValues.ContainsKey((object)column)){
							PendingValues.Put(column, new IndexList<string>());
						}
						PendingValues.Get(column).Add((object)textBuffer.ToString());
						column = null;
					}
				}else{
					if (ContentAliases.ContainsKey((object)destinationPath)){
						column = (string)ContentAliases.Get(destinationPath);
						if (!inRepeat){
							//we should be currently building the list from the object
							//store key element and value
							if (!PendingValues.ContainsKey((object)column)){
								PendingValues.Put(column, new IndexList<string>());
							}
							PendingValues.Get(column).Add((object)textBuffer.ToString());
							column = null;
						}
					}else{
						if (MappedPaths.ContainsKey((object)destinationPath)){
							column = (string)MappedPaths.Get(destinationPath);

							if (inContent){
								//Repeatable row
								if (rowText.ContainsKey((object)column)){
									rowText.Get(column).Append(valueSeparator).Append(textBuffer.ToString());
								}else{
									rowText.Put(column, new SqlTextBuilder(textBuffer.ToString()));
								}
							}else{
								if (inRepeat){
									//Inferred
									if (contentText.ContainsKey((object)column)){
										contentText.Get(column).Append(valueSeparator).Append(textBuffer.ToString());
									}else{
										contentText.Put(column, new SqlTextBuilder(textBuffer.ToString()));
									}
								}else{
									if (elementText.ContainsKey((object)column)){
										elementText.Get(column).Append(valueSeparator).Append(textBuffer.ToString());
									}else{
										elementText.Put(column, new SqlTextBuilder(textBuffer.ToString()));
									}
								}
							}

							column = null;
						}else{
							if (inContent && ElementAliases.ContainsKey((object)destinationPath)){
								column = (string)ElementAliases.Get(destinationPath);
							}else{
								if (wrapRepeats && inRepeat){
									column = BuildColumnName("/");
									if (textBuffer.GetLength() > 0){
										//There is some data

										//There is a string in the form of '_n' we have to remove, 
										//where n is the index of the element.
										string suffix = string.Concat("_", ValueHelper.AR(occurrence));
										if (occurrence > 0){
											column = StringHelper.Substring(column, 0, column.Length - suffix.Length);
										}
									}
									if (useNamespaces && !ValueHelper.IsNullOrEmpty(namespacePrefix)){
										column = string.Concat(namespacePrefix, ":", column);
									}
								}
							}
						}
					}
				}

				if (inEncapsulation){
					WriteEncapsulated(encapsulationPath.ToString(), textBuffer.ToString());
				}else{
					if (column != null && (column.Length > 0 || textBuffer.ToString().Trim().Length > 0)){
						SetNodeValue(ApplyDefaultNamespace(column), textBuffer.ToString());
						//store the repetition so we get get the node index later.
						SetNodeValue("xml:repeatElementOrder", column);
					}
				}

				//WE ARE GOING UP
				if (elementPath.Equals(contentMarker)){
					//We need to see if any of the outputs were added because we were merging datums (e.g. p@value, p@other, p@whatever)
					//   and we need to merge attributes.  The simplest way is to copy the map, clear
					//   it, and then iterate over those items.

					if (IsCompatible()){
						//the map must be cloned
						contentText = NodeHelper.A(contentText);
					}

					NodeEnumerator keys = contentText.GetKeys();
					while (keys.MoveNext()){
						string key = (string)keys.GetCurrent();
						SetNodeValue(key, contentText.Get(key).ToString());
					}

					contentText.Clear();

					inRepeat = false;

					if (PendingNodes.GetCount() > 0){
						Enumerator<IValueBag> pendingEnumerator = PendingNodes.GetEnumerator2();
						while (pendingEnumerator.MoveNext()){
							IValueBag pending = (IValueBag)pendingEnumerator.Current;
							IValueBag copy = NodeHelper.X(nodeFactory, CurrentNode, IsCompatible());
							ValueHelper.K(CurrentNode, copy, false);
							ValueHelper.K(pending, copy, false);
							Nodes.Add(copy);
						}
						PendingNodes = new ExpressionList<IValueBag>();
					}else{
						if (ValueHelper.IsNullOrEmpty(repeatMarker) || !(contentMarker + "/*").Equals(repeatMarker)){
							Nodes.Add(CurrentNode);
						}
					}

					if (Nodes.GetCount() > 0){
						CurrentNode = NodeHelper.X(nodeFactory, Nodes.GetItem(0), IsCompatible());
					}else{
						CurrentNode = NodeHelper.X(nodeFactory, CurrentNode, IsCompatible());
					}
					if (!ValueHelper.IsNullOrEmpty(repeatMarker)){
						contentMarker = StringHelper.Substring(repeatMarker, 0, repeatMarker.Length - 2);
					}
				}else{
					if (destinationPath.Equals(rowMarker)){

						if (IsCompatible()){
							//the map must be cloned
							rowText = NodeHelper.A(rowText);
						}

						NodeEnumerator keys = rowText.GetKeys();
						while (keys.MoveNext()){
							string key = (string)keys.GetCurrent();
							SetNodeValue(key, rowText.Get(key).ToString());
						}

						rowText.Clear();

						inContent = false;
						rowMarker = "";
						PendingNodes.Add(CandidateNode);
						CandidateNode = NodeHelper.X(nodeFactory, CandidateNode, IsCompatible());
					}
				}

			}catch (Exception ex){
				PendingError = ex;
			}

			int last = contentLengths.GetCount() - 1;
			if (!StringHelper.K(contentPath, (int)contentLengths.GetItem(last) + 1).Equals(name)){
				if (PendingError == null){
					PendingError = new ProviderException("MIRORELXmlBaseFireEndElement", "Unbalanced element tag: " + name);
				}
			}else{
				last = contentLengths.GetCount() - 1;
				contentPath.SetLength(contentLengths.GetItem(last));
				contentLengths.TakeAt(last);
			}
			last = pathLengths.GetCount() - 1;
			currentPath.SetLength(pathLengths.GetItem(last));
			pathLengths.TakeAt(last);

			last = repeatLengths.GetCount() - 1;
			repeatPath.SetLength(repeatLengths.GetItem(last));
			repeatLengths.TakeAt(last);

			if (inEncapsulation){
				last = wrapperLengths.GetCount() - 1;
				if (last >= 0){
					encapsulationPath.SetLength(wrapperLengths.GetItem(last));
					wrapperLengths.TakeAt(last);
				}
			}

			namespacePrefix = "";
			textBuffer.SetLength(0);
			return;
		}

		public void OnNamespaceNode(string path, string text)
		{
			if (PendingError != null){
				return;
			}

			textBuffer.Append(text);
			return;
		}

		public void OnElementNode(string text)
		{
			return;
		}

		public void OnAttributeNode(int kind, string text)
		{
			return;
		}
	
		public void OnEmptyElement(string name, string[] values)
		{
			return;
		}

		public void OnCommentNode(string text)
		{
			return;
		}

		public void OnProcessingNode(string name)
		{
			return;
		}

		public void OnEntityNode(string text)
		{
			return;
		}

		public void OnAttributeValue(string name, string value)
		{
			return;
		}

		public void OnTextNode(string text)
		{
			return;
		}

		private void SetNodeValue(string name, string value)
		{
			IValueBag node = CurrentNode;
			
			if (inContent){
				node = CandidateNode;
			}

			//Multiple items bound to the same token and separated by a @ sign
			//are escaped part by part.
			if (!IsCompatible()){
				if (name.IndexOf('@') >= 0){
					string[] parts = ValueHelper.Ni(name, "@");
					SqlTextBuilder escaped = new SqlTextBuilder();
					for (int index = 0; index < parts.Length; index++){
						escaped.Append(ValueHelper.AT(parts[index]));
						if (index < parts.Length - 1){
							escaped.Append("@");
						}
					}
					name = escaped.ToString();
				}else{
					name = ValueHelper.AT(name);
				}
			}

			node.Add(name, value);
		}

		//Only used when we output attribs to a JSON or XML json encapsulation
		private void WriteEncapsulated(string path, string value)
		{
			int bracket = path.IndexOf('[', 1);
			int slash = path.IndexOf('/', 1);
			int at = path.IndexOf('@', 1);

			if (bracket > 0 && ((slash < 0)  || (bracket < slash))){
				if (at > 0 && slash < 0){

					path = StringHelper.Substring(path, 0, bracket) + StringHelper.Substring(path, at);
				}else{
					path = StringHelper.Substring(path, 0, bracket) + (slash > 0 ? StringHelper.Substring(path, slash) : "");
				}
			}

			if (encapsulationFormat.Equals(XmlFormatName)){
				xmlBuilder.AddXPath(path, value);
			}else{
				if (encapsulationFormat.Equals(JsonFormatName)){
					jsonBuilder.AddXPath(path, value, JsonNode.ValueString);
				}
			}

			string destinationPath = contentPath.ToString();
			string repeatedPath = repeatPath.ToString();
			if (inRepeat && (encapsulatedColumns.ContainsKey((object)destinationPath) || encapsulatedColumns.ContainsKey((object)repeatedPath)) && at < 0){

				if (encapsulationFormat.Equals(XmlFormatName)){
					if (encapsulatedColumns.ContainsKey((object)destinationPath)){
						SetNodeValue((string)encapsulatedColumns.Get(destinationPath), xmlBuilder.ToString());
					}else{
						SetNodeValue((string)encapsulatedColumns.Get(repeatedPath), xmlBuilder.ToString());
					}
				}else{
					if (encapsulationFormat.Equals(JsonFormatName)){
						if (encapsulatedColumns.ContainsKey((object)destinationPath)){
							SetNodeValue((string)encapsulatedColumns.Get(destinationPath), jsonBuilder.ToString());
						}else{
							SetNodeValue((string)encapsulatedColumns.Get(repeatedPath), jsonBuilder.ToString());
						}
					}
				}

				inEncapsulation = false;
			}
		}
		public static string XmlFormatName = "xml";
		public static string JsonFormatName = "json";

	}

}
