/*
 * Builds a mutable JSON tree in which each node is a leaf, an object or an array with a name, a
 * string value and a value type, and writes the tree as text. Children passed to the constructor
 * are deep-copied through CloneNode, so the new node shares none of them with the caller's tree.
 * WriteTo recurses over the children with one shared SqlTextBuilder, adding two spaces of indent
 * per level when indented. The setters reject type codes outside 0 to NodeTypeCount or
 * ValueTypeCount minus one.
 */
using System;

namespace DataProvider {

internal class JsonNode {
		private int nodeType;
		private string nodeName;
		private string nodeValue;
		private int valueType;
		private NodeList children;

		public JsonNode() : this(NodeLeaf, null, null, ValueNone, null) {
		}

		public JsonNode(int nodeType, string name, string value) : this(nodeType, name, value, ValueNone, null) {
		}

		public JsonNode(int nodeType, string name, string value, int valueType) : this(nodeType, name, value, valueType, null) {
		}

		public JsonNode(int nodeType, string name, string value, int valueType, NodeList childList) {
			this.SetNodeType(nodeType);
			this.SetName(name);
			this.SetValue(value);
			this.SetValueType(valueType);
			this.children = new NodeList();
			if(childList != null) {
				for(int index = 0; index < childList.GetCount(); ++index) {
					JsonNode copy = this.CloneNode((JsonNode)childList.GetItem(index));
					this.children.Add(copy);
				}

			}
		}

		/// <summary>
		/// Copies the type, name, value and value type, then recurses, so the whole subtree is
		/// duplicated.
		/// </summary>
		private JsonNode CloneNode(JsonNode source) {
			JsonNode copy = new JsonNode(source.GetNodeType(), source.GetName(), source.GetValue(), source.GetValueType());

			for(int index = 0; index < source.GetChildren().GetCount(); ++index) {
				copy.AddChild(this.CloneNode(source.GetChild(index)));
			}

			return copy;
		}

		public int GetNodeType() {
			return this.nodeType;
		}

		public void SetNodeType(int type) {
			if(type >= 0 && type < NodeTypeCount) {
				this.nodeType = type;
			} else {
				throw new ProviderException("JsonElement Error", "Invalid JsonElement node type.");
			}
		}

		public string GetName() {
			return this.nodeName;
		}

		public void SetName(string name) {
			if(ValueHelper.IsNullOrEmpty(name)) {
				this.nodeName = "";
			} else {
				this.nodeName = name;
			}
		}

		public string GetValue() {
			return this.nodeValue;
		}

		/// <summary>
		/// A null-type node with a null value gives "null", and a string "x" goes through
		/// ValueHelper.AX. A leaf with value "" gives two quotes unless its type is string, and so
		/// does a string-typed node with value "". An object or array with value "" gives "", and a
		/// number leaf "42" gives "42".
		/// </summary>
		public string GetValueText() {
			string result;
			int type = this.valueType;
			string current = this.nodeValue;
			if(type == ValueNull && this.nodeValue == null) {
				result = "null";
			} else if(type == ValueString && !ValueHelper.IsNullOrEmpty(current)) {
				result = ValueHelper.AX(this.nodeValue);
			} else if(type != ValueString && this.nodeType != NodeLeaf || !"".Equals(current)) {
				result = current;
			} else {
				result = "\"\"";
			}

			return result;
		}

		public void SetValue(string value) {
			this.nodeValue = value;
		}

		public int GetValueType() {
			return this.valueType;
		}

		public void SetValueType(int type) {
			if(type >= 0 && type < ValueTypeCount) {
				this.valueType = type;
			} else {
				throw new ProviderException("JsonElement Error", "Invalid JsonElement value type.");
			}
		}

		public NodeList GetChildren() {
			return this.children;
		}

		public JsonNode GetChild(int index) {
			return (JsonNode)this.children.GetItem(index);
		}

		public void AddChild(JsonNode child) {
			this.GetChildren().Add(child);
		}

		public void ClearChildren() {
			this.GetChildren().Clear();
		}

		public void WriteTo(string indent, SqlTextBuilder builder, bool indented) {
			bool hasChildren = this.GetChildren().GetCount() > 0;
			string newLine;
			if(indented) {
				newLine = "\r\n";
			} else {
				newLine = "";
			}

			int index;
			if(builder.GetLength() > 0) {
				builder.Append(newLine);
			}

			// A nameless leaf is written as its value alone, as array items are.
			if(this.GetNodeType() == NodeLeaf && ValueHelper.IsNullOrEmpty(this.GetName())) {
				builder.Append(indent);
				builder.Append(this.GetValueText());
			} else {
				// Nothing goes before the bracket for the first node written, so a top-level
				// node's name never appears. A nameless object or array gets only the indent, and
				// "~empty~" writes the key as "".
				if(builder.GetLength() > 0 && (this.GetNodeType() == NodeObject || this.GetNodeType() == NodeArray) && this.GetName().Length == 0) {
					builder.Append(indent);
				} else if(builder.GetLength() > 0) {
					builder.Append(indent).Append("\"");
					if(!this.GetName().Equals("~empty~")) {
						builder.Append(this.GetName());
					}

					builder.Append("\":");
					if(indented) {
						builder.Append(" ");
					}
				}

				if(this.GetNodeType() == NodeArray) {
					builder.Append("[");
				} else if(this.GetNodeType() == NodeObject) {
					builder.Append("{");
				}

				if(!hasChildren) {
					// Leaves always write their value text; objects and arrays write it only when
					// their value is not null.
					if(this.GetNodeType() == NodeLeaf || this.nodeValue != null) {
						builder.Append(this.GetValueText());
					}

					string text = this.GetValue();
					// A childless array closes here only if its value is empty, and an object
					// closes unless its value text ends in "}".
					if(this.GetNodeType() == NodeArray && ValueHelper.IsNullOrEmpty(this.nodeValue)) {
						builder.Append("]");
					} else if(this.GetNodeType() == NodeObject && (ValueHelper.IsNullOrEmpty(text) || text.LastIndexOf('}') != text.Length - 1)) {
						builder.Append("}");
					}
				} else {
					for(index = 0; index < this.GetChildren().GetCount(); ++index) {
						if(index > 0) {
							builder.Append(",");
						}

						if(!indented) {
							this.GetChild(index).WriteTo("", builder, indented);
						} else {
							this.GetChild(index).WriteTo(indent + "  ", builder, indented);
						}
					}

					// After the children, the closing bracket goes on its own line at this node's
					// indent; a leaf that was given children closes with "}".
					if(this.GetNodeType() == NodeArray) {
						builder.Append(newLine).Append(indent).Append("]");
					} else if(this.GetNodeType() == NodeObject || hasChildren) {
						builder.Append(newLine).Append(indent).Append("}");
					}
				}

			}
		}

		static JsonNode() {
			NodeLeaf = 0;
			NodeObject = 1;
			NodeArray = 2;
			NodeTypeCount = 3;
			ValueNone = 0;
			ValueString = 1;
			ValueNumber = 2;
			ValueBoolean = 3;
			ValueNull = 4;
			ValueTypeCount = 5;
		}

		public static int NodeLeaf;
		public static int NodeObject;
		public static int NodeArray;
		public static int NodeTypeCount;
		public static int ValueNone;
		public static int ValueString;
		public static int ValueNumber;
		public static int ValueBoolean;
		public static int ValueNull;
		public static int ValueTypeCount;
	}

}
