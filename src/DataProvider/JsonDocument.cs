/*
 * Turns its top-level JsonElement list into JSON text, with each element writing itself
 * recursively into one shared builder; output that is exactly "[]" or "{}" is returned as an empty
 * string.
 */
using System;

namespace DataProvider {

internal class JsonDocument  {
		protected internal bool wrapped = false;
		protected internal bool flattened = false;
		protected internal bool indented = true;
		private NodeList elements;

		public JsonDocument() {
			this.elements = new NodeList();
		}

		public override string ToString() {
			SqlTextBuilder builder = new SqlTextBuilder();

			for(int index = 0; index < this.elements.GetCount(); ++index) {
				((JsonElement)this.elements.GetItem(index)).WriteTo("", builder, this.indented);
			}

			return !builder.ToString().Equals("[]") && !builder.ToString().Equals("{}") ? builder.ToString() : "";
		}
	}

}
