/*
 * Assigns a value to an item attribute, sets a namespace on an item, or copies one item into
 * another, using expressions resolved at run time. Both constructors go through Initialize, which
 * requires item or attr and rejects copyfrom together with attr. ApplySet works in a fixed order:
 * attribute value, then namespace, then copy. The value comes from the value attribute or, failing
 * that, from the output captured while running the child elements. Subclasses override the tag
 * name and value evaluation.
 */
using System;

namespace DataProvider
{
	internal class SetTag : ICacheWriter
	{

		private AttributeValue attrValue;
		private AttributeValue copyFromValue;
		private AttributeValue itemValue;
		private AttributeValue nsValue;
		/// <summary>
		/// Null when built from the string constructor; EvaluateValue and WriteOutput then use only
		/// valueText.
		/// </summary>
		protected internal ElementNode node;
		protected internal string valueText = null;

		public SetTag(ElementNode ele)
		{
			node = ele;

			string item = null;
			string attr = null;
			string val = null;
			string copyFrom = null;
			string ns = null;

			for (NodeEnumerator en = node.E.Iterate(); en.MoveNext();)
			{
				AttributeNode attrs = (AttributeNode) en.GetCurrent();
				string name = attrs.GetName();
				string value = attrs.GetValue();
				if (name.Equals("item"))
				{
					item = value;
				}
				else if (name.Equals("attr"))
				{
					attr = value;
				}
				else if (name.Equals("value"))
				{
					val = value;
				}
				else if (name.Equals("ns"))
				{
					ns = value;
				}
				else if (name.Equals("copyfrom"))
				{
					copyFrom = value;
				}
				else
				{
					// TagName is virtual and called during construction, so a subclass such as
					// SetCTag reports its own tag name.
					throw new MirorelSyntaxException(TagName(), "Unknown attribute \"" + name + "\".", node);
				}
			}
			Initialize(item, attr, val, ns, copyFrom);
		}

		public SetTag(string itemName, string attr, string val, string ns, string copyFrom)
		{
			Initialize(itemName, attr, val, ns, copyFrom);
		}

		private void Initialize(string itemName, string attr, string val, string ns, string copyFrom)
		{
			if (itemName != null)
			{
				this.itemValue = new AttributeValue(itemName, node);
			}
			if (attr != null)
			{
				this.attrValue = new AttributeValue(attr, node);
			}
			if (val != null)
			{
				this.valueText = val;
			}
			if (ns != null)
			{
				this.nsValue = new AttributeValue(ns, node);
			}
			if (copyFrom != null)
			{
				this.copyFromValue = new AttributeValue(copyFrom, node);
			}

			if ((this.attrValue == null) && (this.itemValue == null))
			{
				throw new MirorelSyntaxException(TagName(), "The 'attr' or the 'item' parameter  must be specified.", node);
			}

			if (((this.copyFromValue != null) && (this.attrValue != null)))
			{
				throw new MirorelSyntaxException(TagName(), "You cannot copy an item into an attribute.", node);
			}
		}

		public void Execute(ScriptContext context)
		{
			context.Flush();
			context.SetResultCode(node.r);
			ApplySet(this, context);
		}

		public static void ApplySet(SetTag set, ScriptContext context)
		{
			ElementInfo reqItem = null;
			// Without item, the target is PeekLocal. This same target also receives ns and
			// copyfrom.
			if (set.itemValue != null)
			{
				reqItem = context.GetOrCreateItem(set.itemValue.S(context));
			}
			else
			{
				reqItem = context.PeekLocal();
			}

			string attrName = null;
			if (set.attrValue != null)
			{
				attrName = set.attrValue.S(context);
			}

			// The value is evaluated only when there is an attribute name, so a tag with item
			// alone never runs its children.
			if (attrName != null)
			{
				string rt = set.EvaluateValue(context);
				// For attr "Addresses.Name", the dot at index 9 selects item "Addresses" and
				// attribute "Name". A dotted attr together with item is rejected, but only after
				// the value has been evaluated.
				int linNo = attrName.IndexOf('.');

				if ((set.itemValue != null) && (linNo != -1))
				{
					throw new MirorelSyntaxException(set.TagName(), "You can either specify an item name using the item parameter or as part of the attr not both. Item parameter specified is " + set.itemValue.S(context) + " and attr parameter specified is " + attrName + ".", set.node);
				}
				if (linNo != -1)
				{
					ElementInfo item = context.GetOrCreateItem(StringHelper.Substring(attrName, 0, linNo));
					item.SetValue(StringHelper.Substring(attrName, linNo + 1), rt);
				}
				else
				{
					reqItem.SetValue(attrName, rt);
				}
			}

			if (set.nsValue != null)
			{
				NamespaceInfo pair = new NamespaceInfo(set.nsValue.S(context));

				if (pair != null)
				{
					reqItem.SetAttribute(pair.O, pair.f);
				}
				else
				{
					throw new MirorelSyntaxException(set.TagName(), "Invalid namespace: " + set.nsValue.S(context), set.node);
				}
			}
			
			if ( set.copyFromValue != null)
			{
				// copyfrom must name an item that FindItem finds; its contents go into the target
				// through SetAll with true.
				ElementInfo copyFromItem = context.FindItem(set.copyFromValue.S(context));
						
				if (copyFromItem == null)
				{
						throw new MirorelSyntaxException(set.TagName(), "The item " + (set.copyFromValue.S(context)) + " does not exist.", set.node);
				}
				
				reqItem.SetAll(copyFromItem, true);
						
			}

		}

		protected internal virtual string TagName()
		{
			return "mirorel:set";
		}

		/// <summary>
		/// Without value text, the children run with output redirected to a fresh ByteBuffer, and
		/// the captured bytes become the value; finally restores the previous output even if a
		/// child throws. Value text is evaluated as an expression on each call, and with neither
		/// the value is empty.
		/// </summary>
		protected internal virtual string EvaluateValue(ScriptContext context)
		{
			string content = "";

			if ((valueText == null) && (node != null))
			{
				ResponseStream baos = null;
				try
				{
					ByteBuffer sos = new ByteBuffer();
					baos = context.GetCallerInternal();
					context.SetCallerContext(sos);
					// Calling all sub mirorel-tags
					for (NodeEnumerator eni = node.GetChildren().Iterate(); eni.MoveNext();)
					{
						ElementNode sube = (ElementNode) eni.GetCurrent();
						// Children with no v are skipped; any other v is cast to ICacheWriter, and
						// that cast throws if it does not fit.
						if (sube.v != null)
						{
							((ICacheWriter) sube.v).Execute(context);
						}
					}
					content = ByteConverter.GetString(sos.ToArray());
				}
				finally
				{
					context.SetCallerContext(baos);
				}
			}
			else if (valueText != null)
			{
				content = (new AttributeValue(valueText, node)).S(context);
			}
			return (content);
		}
		

		public void WriteOutput(CodeWriter mtw)
		{
			if (node != null)
			{
				mtw.WriteMember(node).NewLine();
			}

			// Only the part of lX's result after its last dot is kept; for "a.b.C" that is "C".
			string tagn = ValueHelper.lX(this);

			int offset = tagn.LastIndexOf('.');
			if (offset > 0)
			{
				tagn = StringHelper.Substring(tagn, offset + 1);
			}
			// The generated code mirrors EvaluateValue. It swaps the template stream for an
			// in-memory one and writes the children's code. It then reads the captured text into
			// streamVal and restores the old stream in finally.
			if ((valueText == null) && (node != null))
			{
				// Top - alloc a temporary output stream
				// to capture the default value of the element and then...
				string osname = mtw.MakeUnique("");
				mtw.Write("OutputStream " + osname + " = null").EndStatement();
				mtw.Write("try {").NewLine().Indent();
				mtw.Write("ByteArrayOutputStream memStream = new ByteArrayOutputStream()").EndStatement();
				mtw.Write(osname + " = ").WriteName().Write(".getTemplateStream()").EndStatement();
				mtw.WriteName().Write(".setTemplateStream(memStream)").EndStatement();
				
				// ...execute the children...
				for (NodeEnumerator eni = node.GetChildren().Iterate(); eni.MoveNext();)
				{
					ElementNode sube = (ElementNode) eni.GetCurrent();
					if (sube.v != null)
					{
						((ICacheWriter) sube.v).WriteOutput(mtw);
					}
				}
				BufferVariable s1 = new BufferVariable();
				s1.u = "streamVal";
				mtw.Write("String streamVal = Utilities.getString(memStream.toByteArray())").EndStatement();
				// ...close the temporary output stream...
				mtw.Write("MIRORELSetcKeyWord").Write(".Exec(").WriteCall("MIRORELSetcKeyWord", itemValue, this.attrValue, s1, nsValue, this.copyFromValue).Write(", ").WriteName().Write(")").EndStatement().Dedent();
				mtw.Write("} finally {").NewLine().Indent();
				mtw.WriteName().Write(".setTemplateStream(" + osname + ")").EndStatement().Dedent();
				mtw.Write("}").NewLine();
			}
			else if (valueText != null)
			{
				mtw.Write(tagn).Write(".Exec(").WriteCall(tagn, itemValue, this.attrValue, valueText, nsValue, this.copyFromValue).Write(", ").WriteName().Write(")").EndStatement();
			}
		}

	}
}
