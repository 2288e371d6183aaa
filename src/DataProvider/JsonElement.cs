using System;

namespace DataProvider {

internal class JsonElement {
		private string elementName;
		private string elementValue;
		private int elementType;
		private NodeList children;

		public JsonElement() : this(null, null, ElementNull, null) {
		}

		public JsonElement(string name, string value, int type, NodeList childList) {
			this.SetName(name);
			this.SetValue(value);
			this.SetElementType(type);
			if (childList == null) {
				this.children = new NodeList();
			} else {
				if(ValueHelper.Ak(name) && childList.h() > 0) {
					throw new ProviderException("JsonElement Error", "You must specify an element name.");
				}

				this.children = childList;
			}
		}

		public string GetName() {
			return this.elementName;
		}

		public void SetName(string name) {
			if(this.children != null && ValueHelper.Ak(name)) {
				throw new ProviderException("JsonElement Error", "You must specify an element name.");
			} else {
				if(ValueHelper.Ak(name)) {
					this.elementName = "";
				} else {
					this.elementName = name;
				}

			}
		}

		public string GetValue() {
			return this.elementValue;
		}

		public string GetValueText() {
			string result;
			int type = this.elementType;
			string current = this.elementValue;
			if(type == ElementString && !ValueHelper.Ak(current)) {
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
			return (JsonElement)this.children.B(index);
		}

		public void WriteTo(string indent, SqlTextBuilder builder, bool indented) {
			bool hasChildren = this.GetChildren().h() > 0;
			string newLine;
			if(indented) {
				newLine = "\r\n";
			} else {
				newLine = "";
			}

			int index;
			if(builder.T() > 0) {
				builder.rY(newLine);
			}

			if(!hasChildren && ValueHelper.Ak(this.GetName())) {
				builder.rY(indent);
				if(this.GetElementType() == ElementString && ValueHelper.Ak(this.GetValue())) {
					builder.rY("\"");
				}

				builder.rY(this.GetElementType() == ElementString && !ValueHelper.Ak(this.GetValue()) ? this.GetValueText() : this.GetValue());
				if(this.GetElementType() == ElementString && ValueHelper.Ak(this.GetValue())) {
					builder.rY("\"");
				}
			} else {
				if(this.GetName().Equals("Row")) {
					if(hasChildren && this.GetChild(0).GetName().Equals("Row")) {
						builder.rY(indent).rY("[");
					} else if(this.GetElementType() == ElementObject) {
						builder.rY(indent).rY("{");
					} else if(indented) {
						indent = StringHelper.y(indent, 2);
						builder.x(builder.T() - 2);
					}
				} else {
					if(builder.T() > 0) {
						builder.rY(indent).rY("\"");
						if(!this.GetName().Equals("~empty~")) {
							builder.rY(this.GetName());
						}

						builder.rY("\":");
						if(indented) {
							builder.rY(" ");
						}
					}

					string text = this.GetValue();
					if(this.GetElementType() == ElementArray && ValueHelper.Ak(this.elementValue) || this.GetElementType() != ElementObject && hasChildren && this.GetChild(0).GetName().Equals("Row")) {
						builder.rY("[");
					} else if(this.GetElementType() == ElementObject && (ValueHelper.Ak(text) || text.IndexOf('{') != 0) || hasChildren) {
						builder.rY("{");
					}
				}

				if(!hasChildren) {
					if(this.elementValue != null) {
						builder.rY(this.GetValueText());
					}

					string closingText = this.GetValue();
					if(this.GetElementType() == ElementArray && ValueHelper.Ak(this.elementValue)) {
						builder.rY("]");
					} else if(this.GetElementType() == ElementObject && (ValueHelper.Ak(closingText) || closingText.LastIndexOf('}') != closingText.Length - 1)) {
						builder.rY("}");
					}
				} else {
					for(index = 0; index < this.GetChildren().h(); ++index) {
						if(index > 0) {
							builder.rY(",");
						}

						if(!indented) {
							this.GetChild(index).WriteTo("", builder, indented);
						} else {
							this.GetChild(index).WriteTo(indent + "  ", builder, indented);
						}
					}

					if(this.GetName().Equals("Row")) {
						if(hasChildren && this.GetChild(0).GetName().Equals("Row")) {
							builder.rY(newLine).rY(indent).rY("]");
						} else if(this.GetElementType() == ElementObject) {
							builder.rY(newLine).rY(indent).rY("}");
						}
					} else if(this.GetElementType() == ElementArray && ValueHelper.Ak(this.elementValue) || this.GetElementType() != ElementObject && hasChildren && this.GetChild(0).GetName().Equals("Row")) {
						builder.rY(newLine).rY(indent).rY("]");
					} else if(this.GetElementType() == ElementObject || hasChildren) {
						builder.rY(newLine).rY(indent).rY("}");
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
