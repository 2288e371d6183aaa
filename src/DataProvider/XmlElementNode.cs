using System;
namespace DataProvider
{
	
	//Used by classes that wish to create valid xml streams.
	//A node holds a name, attributes, text and child nodes. The format
	//of the written xml is:
	//
	//<x blah=\"365\">Hamburger</x>
	
	internal class XmlElementNode
	{
		private string name;
		
		private string text;
		
		private NodeList attributeNames;
		
		private NodeList attributeValues;
		
		private NodeList children;
		
		private bool escapeText;

		//Create an XML node with a specifed name and text value

		public XmlElementNode(string name, string text) : this(name, text, null, null, true)
		{
		}

		//Create an XML node with a specifed name and text value

		public XmlElementNode(string name, string text, string attributeName, NodeList children, bool escapeText)
		{
			SetName(name);
			if (attributeNames == null){
				attributeNames = new NodeList();
				attributeValues = new NodeList();
			}

			if (!ValueHelper.IsNullOrEmpty(attributeName)){
				attributeNames.Add((object)attributeName);
				attributeValues.Add((object)text);
				SetText("");
			}else{
				SetText(text);
			}

			this.escapeText = escapeText;

			if (children == null){
				this.children = new NodeList();
			}else{
				this.children = children;
			}
		}

		public string GetElementName()
		{
			string result = name;
			return result;
		}

		public void SetName(string value)
		{
			if (ValueHelper.IsNullOrEmpty(value)){
				throw new ProviderException("XmlNode Error", "You must specify an element name.");
			}
			name = value;
			return;
		}

		public string GetText()
		{
			string result = text;
			return result;
		}

		//Get the escaped text of this XML node

		public string GetEscapedText()
		{
			string result;
			if (ValueHelper.IsNullOrEmpty(text)){
				result = text;
			}else{
				result = ValueHelper.EncodeXml(text);
			}

			return result;
		}

		//Set the text of this node, replacing the existing text.

		public void SetText(string value)
		{
			if (ValueHelper.IsNullOrEmpty(value)){
				text = "";
			}else{
				text = value;
			}

			return;
		}

		public void SetPreserve(bool value)
		{
			escapeText = value;
			return;
		}

		//Get all the attributes of the xml node.

		public NodeList GetAttributeNames()
		{
			NodeList result = attributeNames;
			return result;
		}

		//Get the collection of children xml nodes.

		public NodeList GetChildren()
		{
			NodeList result = children;
			return result;
		}

		//Method to used to access individual children of this node.

		public XmlElementNode GetChild(int index)
		{
			XmlElementNode child = (XmlElementNode)children.GetItem(index);
			return child;
		}

		//Add a child xml node to this xml node.

		public void AddChild(XmlElementNode child)
		{
			GetChildren().Add((object)child);
			return;
		}

		//Add an attribute to this xml node.

		public void AddAttribute(string attributeName, string value)
		{
			if (!ValueHelper.IsNullOrEmpty(attributeName)){
				attributeNames.Add((object)attributeName);
				attributeValues.Add((object)value);
			}
			return;
		}

		//Append the xml of this node and its children to the passed in string buffer.

		public void WriteTo(string indent, SqlTextBuilder output)
		{
			if (output.GetLength() > 0){
				output.Append("\r\n");
			}

			output.Append(indent).Append("<");
			if (!GetElementName().Equals("~empty~")){
				output.Append(GetElementName());
			}

			for (int index = 0; index < GetAttributeNames().GetCount(); index++){
				string attributeName = (string)attributeNames.GetItem(index);
				string value = (string)attributeValues.GetItem(index);
				if (!ValueHelper.IsNullOrEmpty(value)){
					value = ValueHelper.EncodeXml(value);
				}
				output.Append(" ").Append(attributeName).Append("=");
				output.Append("\"").Append(value).Append("\"");
			}

			output.Append(">");
			if (GetChildren().GetCount() > 0){
				for (int index = 0; index < GetChildren().GetCount(); index++){
					GetChild(index).WriteTo(indent + "  ", output);
				}
				output.Append("\r\n").Append(indent).Append("</");
				if (!GetElementName().Equals("~empty~")){
					output.Append(GetElementName());
				}
				output.Append(">");
			}else{
				if (escapeText){
					output.Append(GetEscapedText());
				}else{
					output.Append(GetText());
				}
				output.Append("</");
				if (!GetElementName().Equals("~empty~")){
					output.Append(GetElementName());
				}
				output.Append(">");
			}
			return;
		}
	}
}
