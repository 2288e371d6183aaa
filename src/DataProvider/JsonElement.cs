/*
 * Holds one named JSON value of a fixed kind with optional children, and writes the tree as JSON
 * text. WriteTo recurses into the children with one shared SqlTextBuilder, two extra spaces of
 * indent per level and commas between siblings. Elements named "Row" get their own bracket rules:
 * a Row whose first child is also a Row becomes an array, an object-typed Row becomes an object,
 * and any other Row adds no wrapper. The type codes are the static fields set in the static
 * constructor.
 */
using System;

namespace DataProvider {

internal class JsonElement {
		private string elementName;
		private string elementValue;
		private int elementType;
		private NodeList children;

		public JsonElement() : this(null, null, ElementNull, null) {
		}

		/// <summary>
		/// A non-empty child list requires a name. A null list is replaced by a new empty one,
		/// while a given list is stored as the same reference.
		/// </summary>
		public JsonElement(string name, string value, int type, NodeList childList) {
			this.SetName(name);
			this.SetValue(value);
			this.SetElementType(type);
			if (childList == null) {
				this.children = new NodeList();
			} else {
				if(ValueHelper.IsNullOrEmpty(name) && childList.GetCount() > 0) {
					throw new ProviderException("JsonElement Error", "You must specify an element name.");
				}

				this.children = childList;
			}
		}

		public string GetName() {
			return this.elementName;
		}

		/// <summary>
		/// Once children exists, an empty name is refused; during construction children is still
		/// null, so an empty name there is stored as "".
		/// </summary>
		public void SetName(string name) {
			if(this.children != null && ValueHelper.IsNullOrEmpty(name)) {
				throw new ProviderException("JsonElement Error", "You must specify an element name.");
			} else {
				if(ValueHelper.IsNullOrEmpty(name)) {
					this.elementName = "";
				} else {
					this.elementName = name;
				}

			}
		}

		public string GetValue() {
			return this.elementValue;
		}

		/// <summary>
		/// Non-empty strings go through ValueHelper.AX. Any other type, or a string or null element
		/// with a non-empty value, returns the stored value, so a null-type element with a null
		/// value returns null. Only a string or null element whose value is exactly "" yields a
		/// pair of quotes.
		/// </summary>
		public string GetValueText() {
			string result;
			int type = this.elementType;
			string current = this.elementValue;
			if(type == ElementString && !ValueHelper.IsNullOrEmpty(current)) {
				result = ValueHelper.AX(this.elementValue);
			} else if(type != ElementString && type != ElementNull || !"".Equals(current)) {
				result = current;
			} else {
				result = "\"\"";
			}

			return result;
		}

		public void SetValue(string value) {
			this.elementValue = value;
		}

		public int GetElementType() {
			return this.elementType;
		}

		public void SetElementType(int type) {
			if(type >= 0 && type <= 5) {
				this.elementType = type;
			} else {
				throw new ProviderException("JsonElement Error", "Invalid JsonElement type.");
			}
		}

		public NodeList GetChildren() {
			return this.children;
		}

		public JsonElement GetChild(int index) {
			return (JsonElement)this.children.GetItem(index);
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

			// A nameless leaf writes only its value, and an empty string value becomes two quote
			// marks with nothing between them.
			if(!hasChildren && ValueHelper.IsNullOrEmpty(this.GetName())) {
				builder.Append(indent);
				if(this.GetElementType() == ElementString && ValueHelper.IsNullOrEmpty(this.GetValue())) {
					builder.Append("\"");
				}

				builder.Append(this.GetElementType() == ElementString && !ValueHelper.IsNullOrEmpty(this.GetValue()) ? this.GetValueText() : this.GetValue());
				if(this.GetElementType() == ElementString && ValueHelper.IsNullOrEmpty(this.GetValue())) {
					builder.Append("\"");
				}
			} else {
				// When indented and neither case holds, two characters are cut from the indent and
				// from the builder. After earlier text, that removes the line break just appended,
				// so this Row adds no level of its own.
				if(this.GetName().Equals("Row")) {
					if(hasChildren && this.GetChild(0).GetName().Equals("Row")) {
						builder.Append(indent).Append("[");
					} else if(this.GetElementType() == ElementObject) {
						builder.Append(indent).Append("{");
					} else if(indented) {
						indent = StringHelper.Substring(indent, 2);
						builder.SetLength(builder.GetLength() - 2);
					}
				} else {
					// The key is written only after earlier text, so the first element written
					// never gets one; the name "~empty~" writes an empty key.
					if(builder.GetLength() > 0) {
						builder.Append(indent).Append("\"");
						if(!this.GetName().Equals("~empty~")) {
							builder.Append(this.GetName());
						}

						builder.Append("\":");
						if(indented) {
							builder.Append(" ");
						}
					}

					string text = this.GetValue();
					// This opens with "[" for an array with an empty value, or for any non-object
					// whose first child is a Row. It opens with "{" for an object whose value does
					// not already begin with "{", and for any element with children.
					if(this.GetElementType() == ElementArray && ValueHelper.IsNullOrEmpty(this.elementValue) || this.GetElementType() != ElementObject && hasChildren && this.GetChild(0).GetName().Equals("Row")) {
						builder.Append("[");
					} else if(this.GetElementType() == ElementObject && (ValueHelper.IsNullOrEmpty(text) || text.IndexOf('{') != 0) || hasChildren) {
						builder.Append("{");
					}
				}

				if(!hasChildren) {
					if(this.elementValue != null) {
						builder.Append(this.GetValueText());
					}

					string closingText = this.GetValue();
					if(this.GetElementType() == ElementArray && ValueHelper.IsNullOrEmpty(this.elementValue)) {
						builder.Append("]");
					} else if(this.GetElementType() == ElementObject && (ValueHelper.IsNullOrEmpty(closingText) || closingText.LastIndexOf('}') != closingText.Length - 1)) {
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

					// The closing brackets mirror the opening choices above, each on its own line
					// at this element's indent.
					if(this.GetName().Equals("Row")) {
						if(hasChildren && this.GetChild(0).GetName().Equals("Row")) {
							builder.Append(newLine).Append(indent).Append("]");
						} else if(this.GetElementType() == ElementObject) {
							builder.Append(newLine).Append(indent).Append("}");
						}
					} else if(this.GetElementType() == ElementArray && ValueHelper.IsNullOrEmpty(this.elementValue) || this.GetElementType() != ElementObject && hasChildren && this.GetChild(0).GetName().Equals("Row")) {
						builder.Append(newLine).Append(indent).Append("]");
					} else if(this.GetElementType() == ElementObject || hasChildren) {
						builder.Append(newLine).Append(indent).Append("}");
					}
				}

			}
		}

		static JsonElement() {
			ElementString = 0;
			ElementNumber = 1;
			ElementBoolean = 2;
			ElementNull = 3;
			ElementObject = 4;
			ElementArray = 5;
		}

		public static int ElementString;
		public static int ElementNumber;
		public static int ElementBoolean;
		public static int ElementNull;
		public static int ElementObject;
		public static int ElementArray;
	}

}
