using System;
namespace DataProvider
{
	
	//Used to create XML documents naturally.
	//
	//The method provided XPath is the easiest way to build an XML document.
	//Unlike JSON strings, XML documents cannot be appended, so the document is
	//returned once all the values have been added.
	
	internal class XPathDocumentBuilder
	{
		private NodeList roots;
		
		private XmlElementNode current;
		
		private bool writeDeclaration = true;
		
		private bool collapseRows = false;

		public XPathDocumentBuilder()
		{
			roots = new NodeList();
		}

		//Add a value to the xml document.  The user must specify an XPath like expression.
		//The following describes the typical element:
		//
		//Element   : Element
		//Attribute : Element[@Attrib]

		public void AddXPath(string xpath, string value)
		{
			AddXPathNode(xpath, value, true);
			return;
		}

		//Add a value to the xml document.  The user must specify an XPath like expression
		//comprised of the illegal expressions not allowed in element names such as .,/,[,@.
		//
		//Element   : ElementName 
		//Attribute : Element[@Attrib]

		public void AddXPathNode(string xpath, string value, bool escapeText)
		{
			try{
				string[] steps = ValueHelper.X(xpath, false, '/');
				for (int step = 0; step < steps.Length; step++){
					string token = steps[step];
					//ignore the empty item
					if (token.Equals("")){
						continue;
					}

					string elementName = GetElementName(token); //the element name
					int index = 0; //element index
					if (token.IndexOf('[') > -1){
						index = GetIndex(token);
					}

					string attributeName = GetAttributeName(token); //attribute name

					if (this.current == null){
						//On this object, before we add the root, we will see if there is a child forced to be first
						//If so, we will create that, otherwise we will create the expected child
						//This will correct the case when you are using an index such as
						//row[1]/@column1
						//and you skip the index
						for (int k = 0; k < roots.GetCount(); k++){
							XmlElementNode root = (XmlElementNode)roots.GetItem(k);

							//We know we are skipping an index if we fall into the following condition
							if ((root.GetElementName().Equals(elementName) && index == k) || (this.collapseRows && root.GetChildren().GetCount() > 0 && root.GetChild(0).GetElementName().Equals("Row"))){
								this.current = root;

								//now current is pointing to the forced child we need to append from
								break;
							}
						}

						while (!this.collapseRows && roots.GetCount() < index){
							//roots contains # of roots.  If we skip a root, we will make it.
							roots.Add((object)new XmlElementNode(elementName, "", "", null, escapeText));
						}

						if (this.current == null){
							this.current = new XmlElementNode(elementName, value, attributeName, null, escapeText);
							roots.Add((object)this.current);
						}else{
							//Otherwise, we will create an element at index of root
							if (!ValueHelper.IsNullOrEmpty(attributeName)){
								this.current.AddAttribute(attributeName, value);
							}else{
								if (this.collapseRows && index > 0 && this.current.GetChild(0).GetElementName().Equals("Row")){
									XmlElementNode row = new XmlElementNode("Row",value,attributeName,null,escapeText);
									this.current.AddChild(row);
									this.current = row;
								}
							}

						}
					}else{
						bool found = false;
						int count = -1;
						int position = -1;
						for (int k = 0; count < index && k < this.current.GetChildren().GetCount(); k++){
							if (this.current.GetChild(k).GetElementName().Equals(elementName)){
								found = true;
								count++;
								position = k; //the properly indexed element
							}
						}

						if (!found){
							//this is a new element not currently at this level
							if (this.collapseRows){
								//This is a row and we are only populating the first row in the results
								//It seemed we are not populating it.  We will adjust it now.
								if (roots.GetCount() == index && elementName.Equals("Row")){
									for (int r = 0; r < roots.GetCount(); r++){
										XmlElementNode root = (XmlElementNode)roots.GetItem(r);
										if (root.GetElementName().Equals(this.current.GetElementName())){
											XmlElementNode row = new XmlElementNode("Row", root.GetText());
											((XmlElementNode)roots.GetItem(0)).AddChild(row);
											count++;
										}
									}
									//Remove this element, since we're taking otherwise output to the current
									//Row, not the newly created one. .
									roots.m(1);
								}
							}
							//we must make sure that the index is valid...
							while (count < index - 1){
								//we're filling in past one that we didn't specify.
								XmlElementNode filler = new XmlElementNode(elementName, "", "", null, escapeText);
								this.current.AddChild(filler);
								count++;
							}

							XmlElementNode child = new XmlElementNode(elementName, ValueHelper.IsNullOrEmpty(attributeName) ? value : "", null, null, escapeText);
							child.AddAttribute(attributeName, !ValueHelper.IsNullOrEmpty(attributeName) ? value : "");

							this.current.AddChild(child);
							this.current = child;
						}else{
							//this token is already at this level
							//make sure the index is proper or skate through this time
							if (count == index){
								if (step == steps.Length - 1){
									//overwrite the attribute or the text
									this.current = this.current.GetChild(position);
									if (!ValueHelper.IsNullOrEmpty(attributeName)){
										this.current.AddAttribute(attributeName, value);
									}else{
										this.current.SetText(value);
									}
									this.current.SetPreserve(escapeText);
								}else{
									this.current = this.current.GetChild(position);
								}
							}else{
								//if element is new but not next in its index, auto populate
								if (count < index){
									if (this.collapseRows && elementName.Equals("Row")){

										XmlElementNode row = new XmlElementNode(elementName, value, attributeName, null, escapeText);
										this.current.AddChild(row);
										if (step != steps.Length - 1){
											this.current = row;
										}
									}else{
										//Check to see if we're auto recursing a row before.
										//The first test is that we are not the first element off the root...because we need to just go up to the row line then.
										if (this.collapseRows && index > 0 && this.current.GetChild(0).GetChildren().GetCount() > 0 && this.current.GetChild(0).GetChild(0).GetElementName().Equals("Row")){
											this.current = this.current.GetChild(position);
											XmlElementNode row = new XmlElementNode("Row",value,attributeName,null,escapeText);
											this.current.AddChild(row);
											this.current = row;
										}else{
											while (count < index - 1){
												XmlElementNode filler = new XmlElementNode(elementName, "", "", null, escapeText);
												this.current.AddChild(filler);
												count++;
											}

											XmlElementNode child = new XmlElementNode(elementName, value, attributeName, null, escapeText);
											this.current.AddChild(child);
											this.current = child;
										}
									}
								}else{
									throw new ProviderException("Invalid Xpath", "XPath index is invalid.  You have skipped a repeated element.");
								}
							}
						}
					}
				}

				//Reset current
				this.current = null;
			}catch (ProviderException ex){
				this.current = null;
				throw new ConnectionException("Error adding XPath: " + ex.GetMessage());
			}

			return;
		}

		//Parse out the attribute name of an XPath like expression
		//[a]/b[1]/c/@d will return d as the name.

		private string GetAttributeName(string token)
		{
			int at = token.IndexOf('@');
			string result;
			if (at == -1){
				result = "";
			}else{
				result = StringHelper.Substring(token, at + 1);
			}

			return result;
		}

		//Determine the index of the node.
		//[a]/b[1]/c/@d will return 0 for a, 1 for b, 0 for c.

		private int GetIndex(string token)
		{
			int open = token.IndexOf('[');
			int close = token.IndexOf(']');
			string text = "0";
			if (open >= 0 && close >= 0){
				text = StringHelper.Substring(token, open + 1, close);
			}
			int index;
			try{
				index = ValueHelper.Al(text);
			}catch (Exception){
				throw new ProviderException("MIRORELXmlWriter Error", "Illegal XPath, predicate only supports indicies. XPath=" + token);
			}

			return index;
		}

		//Parsed out the element name of an XPath like expression.
		//a/b[1]/ will return a, b, and c.

		private string GetElementName(string token)
		{
			//Parse out the predicate
			int open = token.IndexOf('[');
			string result;
			if (open >= 0){
				result = StringHelper.Substring(token, 0, open);
			}else{
				//Parse out the attrib 
				if (token.IndexOf('@') >= 0){
					int at = token.IndexOf('@');
					result = StringHelper.Substring(token, 0, at);
				}else{
					result = token;
				}
			}

			return result;
		}

		public void SetWriteDeclaration(bool value)
		{
			this.writeDeclaration = value;
			return;
		}

		public void SetCollapseRows(bool value)
		{
			this.collapseRows = value;
			return;
		}

		//We must construct xml in the order that the items were added.
		//This way the rows show as expected, and structs that are grouped
		//show up in the correct group.

		public override string ToString()
		{
			SqlTextBuilder output = new SqlTextBuilder();
			if (this.writeDeclaration){
				output.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
			}
			for (int index = 0; index < roots.GetCount(); index++){
				((XmlElementNode)roots.GetItem(index)).WriteTo("", output);
			}
			string result = output.ToString();
			return result;
		}
	}
}
