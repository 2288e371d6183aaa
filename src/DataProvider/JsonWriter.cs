/*
 * Builds a JsonNode tree from path and value pairs and renders it as JSON. Each AddXPath call
 * rewrites a "$"-style path into slash form, takes the segments from ValueHelper.X and walks down
 * from the top-level node list, creating nodes or changing their type as it goes. The field
 * current holds the walk position and is reset to null after every call, failures included.
 * Segments with bracketed indexes go to AddIndexedNodes, which makes the node an array and pads it
 * so the index exists. ToString writes every top-level node into one builder.
 */
using System;

namespace DataProvider {

internal class JsonWriter {
		protected internal bool rowMode = false;
		protected internal bool indented = true;
		private NodeList nodes;
		protected internal SqlTextBuilder buffer = new SqlTextBuilder(1024);
		private JsonNode current;
		protected internal IndexList<int> predicateIndexes = new IndexList<int>();

		public JsonWriter() {
			this.nodes = new NodeList();
		}

		public void SetRowMode(bool value) {
			this.rowMode = value;
		}

		public void SetIndented(bool value) {
			this.indented = value;
		}

		public void AddXPathValue(string xpath, string value) {
			this.AddXPath(xpath, value, JsonNode.ValueNone);
		}

		public void AddXPath(string xpath, string value, int valueType) {
			try {
				xpath = this.NormalizePath(xpath);
				if(this.rowMode) {
					xpath = ValueHelper.C(xpath, "/Row[", "[");
					xpath = ValueHelper.C(xpath, "/Row", "[0]");
				}

				string[] segments = ValueHelper.X(xpath, false, '/');

				for(int position = 0; position < segments.Length; ++position) {
					string segment = segments[position];
					if(!segment.Equals("")) {
						bool isLast = position == segments.Length - 1;
						string name = this.StripPredicate(segment);
						int[] indexes = new int[] {-1};
						if(segment.IndexOf('[') > 0) {
							indexes = this.ParseIndexes(segment);
						}

						// An indexed segment becomes an array, the final plain segment a leaf, and
						// any other an object: for segments a, b[1] and c, a is an object, b an
						// array and c a leaf.
						int nodeType = JsonNode.NodeObject;
						if(indexes[0] >= 0) {
							nodeType = JsonNode.NodeArray;
						} else if(isLast) {
							nodeType = JsonNode.NodeLeaf;
						}

						string nodeValue = "";
						if(isLast) {
							// A value whose trimmed text starts with '[' or '{' is stored trimmed;
							// any other value is kept as given, spaces included.
							if(!ValueHelper.IsNullOrEmpty(value) && (value.Trim()[0] == 91 || value.Trim()[0] == 123)) {
								nodeValue = value.Trim();
							} else {
								nodeValue = value;
							}
						}

						// The first segment is matched by name against the top-level nodes, and
						// later ones against the current node's children. A match is reused, so
						// calls that share a path prefix add to the same subtree.
						if(this.current == null) {
							foreach(JsonNode node in this.nodes) {
								if(node.GetName().Equals(name)) {
									this.current = node;
									break;
								}
							}

							if(this.current == null) {
								this.current = new JsonNode(nodeType, name, "");
								this.nodes.Add(this.current);
							}

							if(indexes[0] >= 0) {
								this.current.SetNodeType(JsonNode.NodeArray);
								this.AddIndexedNodes(indexes, isLast, nodeType, nodeValue, valueType);
							} else if(isLast) {
								// A leaf value is set only on a node without children, so a path
								// ending at an existing object keeps its members.
								if(this.current.GetChildren().GetCount() == 0) {
									this.current.SetNodeType(nodeType);
									this.current.SetValue(nodeValue);
								}
							} else {
								this.current.SetNodeType(JsonNode.NodeObject);
							}
						} else {
							bool found = false;
							int foundIndex = -1;

							for(int index = 0; !found && index < this.current.GetChildren().GetCount(); ++index) {
								JsonNode child = this.current.GetChild(index);
								if(child.GetName().Equals(name)) {
									found = true;
									foundIndex = index;
								}
							}

							if(!found) {
								if(nodeType == JsonNode.NodeArray) {
									JsonNode arrayNode = new JsonNode(JsonNode.NodeArray, name, "");
									this.current.AddChild(arrayNode);
									this.current = arrayNode;
									this.AddIndexedNodes(indexes, isLast, nodeType, nodeValue, valueType);
								} else {
									JsonNode newNode = new JsonNode(nodeType, name, isLast ? nodeValue : "", isLast ? valueType : JsonNode.ValueNone);
									this.current.AddChild(newNode);
									this.current = newNode;
								}
							} else if(indexes[0] >= 0) {
								this.current = this.current.GetChild(foundIndex);
								this.AddIndexedNodes(indexes, isLast, nodeType, nodeValue, valueType);
							} else {
								this.current = this.current.GetChild(foundIndex);
								if(isLast && this.current.GetChildren().GetCount() == 0) {
									this.current.SetNodeType(nodeType);
									this.current.SetValue(nodeValue);
								}
							}
						}
					}
				}

				this.current = null;
			} catch (ProviderException ex) {
				this.current = null;
				throw new ConnectionException("Error adding XPath: " + ex.GetMessage());
			}
		}

		/// <summary>
		/// Only paths starting with '$' are rewritten. Dots outside quotes become slashes, a quoted
		/// bracket key becomes its own segment with its dots kept, and numeric brackets stay. For
		/// example, "$.a['b.c'][2]" becomes "/a/b.c[2]".
		/// </summary>
		private string NormalizePath(string path) {
			if(path.IndexOf('$') == 0) {
				path = StringHelper.Substring(path, 1);
				SqlTextBuilder builder = new SqlTextBuilder("/");
				bool quoted = false;
				char previous = '/';

				for(int index = 0; index < path.Length; ++index) {
					if(path[index] == '.') {
						if(quoted) {
							builder.Append(".");
						} else if(builder.CharAt(builder.GetLength() - 1) != '/') {
							builder.Append("/");
						}
					} else if(path[index] == '[') {
						if(path[index + 1] == '\'') {
							if(builder.CharAt(builder.GetLength() - 1) != '/') {
								builder.Append("/");
							}
						} else {
							builder.Append("[");
						}
					} else if(path[index] == '\'') {
						if(quoted) {
							quoted = false;
						} else {
							quoted = true;
						}
					} else if(path[index] == ']') {
						if(previous != '\'') {
							builder.Append(']');
						}
					} else {
						builder.Append(path[index]);
					}

					previous = path[index];
				}

				string result = builder.ToString();
				return result;
			} else {
				string result = path;
				return result;
			}
		}

		/// <summary>
		/// Adds fillers until the parent has count children; each filler has a null value and the
		/// null value type, so filler leaves print as null.
		/// </summary>
		private void PadChildren(JsonNode parent, int count, int nodeType) {
			for(int index = parent.GetChildren().GetCount(); index < count; ++index) {
				JsonNode filler = new JsonNode(nodeType, "", null, JsonNode.ValueNull);
				parent.AddChild(filler);
			}

		}

		/// <summary>
		/// A node that is not yet an array has its old content moved into a first element: a leaf's
		/// value, or an object holding copies of its children, which is why the children can be
		/// cleared right after. Each index is then padded with fillers; an index equal to the child
		/// count appends a new node, while a lower one descends into the existing child. For a leaf
		/// path, indexes {2} on an empty array add two null fillers and then the value at position
		/// 2.
		/// </summary>
		private void AddIndexedNodes(int[] indexes, bool isLeaf, int nodeType, string value, int valueType) {
			JsonNode node = null;
			if(this.current.GetNodeType() != JsonNode.NodeArray) {
				if(this.current.GetNodeType() == JsonNode.NodeLeaf) {
					node = new JsonNode(JsonNode.NodeLeaf, "", this.current.GetValue(), this.current.GetValueType());
				} else {
					node = new JsonNode(JsonNode.NodeObject, "", "", JsonNode.ValueNone, this.current.GetChildren());
				}

				this.current.SetNodeType(JsonNode.NodeArray);
				this.current.ClearChildren();
				this.current.AddChild(node);
				node = null;
			}

			for(int position = 0; position < indexes.Length; ++position) {
				if(isLeaf) {
					this.PadChildren(this.current, indexes[position], position == indexes.Length - 1 ? JsonNode.NodeLeaf : nodeType);
				} else {
					this.PadChildren(this.current, indexes[position], position == indexes.Length - 1 ? JsonNode.NodeObject : nodeType);
				}

				if(indexes[position] == this.current.GetChildren().GetCount()) {
					if(position == indexes.Length - 1) {
						if(isLeaf) {
							if(value != null || valueType == JsonNode.ValueNull) {
								node = new JsonNode(JsonNode.NodeLeaf, "", value, valueType);
							}
						} else {
							node = new JsonNode(JsonNode.NodeObject, "", "");
						}
					} else {
						node = new JsonNode(nodeType, "", "");
					}

					if(node != null) {
						this.current.AddChild(node);
						this.current = node;
					}
				} else {
					this.current = this.current.GetChild(indexes[position]);
					// At the last index, an existing element takes a new leaf value only when it
					// has no children, and otherwise becomes an object; at an inner index it
					// becomes an array.
					if(position == indexes.Length - 1) {
						if(isLeaf) {
							if(this.current.GetChildren().GetCount() == 0) {
								this.current.SetNodeType(JsonNode.NodeLeaf);
								this.current.SetValue(value);
								this.current.SetValueType(valueType);
							}
						} else {
							this.current.SetNodeType(JsonNode.NodeObject);
						}
					} else {
						this.current.SetNodeType(JsonNode.NodeArray);
					}
				}
			}

		}

		/// <summary>
		/// Each part that ValueHelper.X returns for ']' is read after its '[' by ValueHelper.Al,
		/// and any failure becomes a ProviderException naming the segment. A segment without ']'
		/// gives {-1}, meaning no index.
		/// </summary>
		private int[] ParseIndexes(string segment) {
			int[] result;
			string[] parts;
			int index;
			if(segment.IndexOf(']') > 0) {
				parts = ValueHelper.X(segment, true, ']');
				result = new int[parts.Length];

				for(index = 0; index < parts.Length; ++index) {
					try {
						int start = parts[index].IndexOf('[');
						result[index] = ValueHelper.Al(parts[index].Substring(start + 1));
					} catch (Exception) {
						throw new ProviderException("JsonWriter Error", "Illegal XPath, predicate only supports indicies. XPath=" + segment);
					}
				}
			} else {
				result = new int[] {-1};
			}

			return result;
		}

		private string StripPredicate(string segment) {
			int start = segment.IndexOf('[');
			return start >= 0 ? StringHelper.Substring(segment, 0, start) : segment;
		}

		/// <summary>
		/// An output of exactly "[]" or "{}", meaning an empty root, is returned as an empty
		/// string.
		/// </summary>
		public override string ToString() {
			SqlTextBuilder builder = new SqlTextBuilder();

			for(int index = 0; index < this.nodes.GetCount(); ++index) {
				((JsonNode)this.nodes.GetItem(index)).WriteTo("", builder, this.indented);
			}

			return !builder.ToString().Equals("[]") && !builder.ToString().Equals("{}") ? builder.ToString() : "";
		}
	}

}
