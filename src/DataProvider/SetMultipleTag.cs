/*
 * Runs a block of name=value lines as a sequence of set operations. The element body is split into
 * lines, and each line becomes a SetTag carrying the shared item and ns attributes. Those SetTags
 * are applied in order or written out as generated code. Parsing happens again on every Execute
 * and WriteOutput call, so errors in the body surface only then.
 */
using System;

// Sets multiple values using code, one assignment per line, like:
// v1=${Addresses.Name} OR v1=someConstantValue
// The mirorel tag should look like:
// <mirorel:setm item="Addresses">
// 
// v1=${Addresses.Name}
//
// </mirorel:setm>
namespace DataProvider
{
	internal sealed class SetMultipleTag : ICacheWriter
	{
		private string itemName;
		private string ns;
		private string code;
		private ElementNode node;

		public SetMultipleTag(ElementNode e)
		{
			node = e;
			string item = null;
			string setItem = node.N();
			string ns = null;

			for (NodeEnumerator en = node.E.Iterate(); en.MoveNext();)
			{
				AttributeNode attr = (AttributeNode) en.GetCurrent();
				string name = attr.GetName();
				string val = attr.GetValue();
				if (name.Equals("item"))
				{
					item = val;
				}
				else if (name.Equals("ns"))
				{
					ns = val;
				}
				else
				{
					throw new MirorelSyntaxException("mirorel:setm", "Unknown attribute \"" + name + "\".", node);
				}
			}

			Initialize(item, setItem, ns);
		}

		private void Initialize(string itemToSet, string setItem, string ns)
		{
			this.itemName = itemToSet;
			this.code = setItem;
			this.ns = ns;

		}

		public void Execute(ScriptContext context)
		{
			context.Flush();
			context.SetResultCode(node.r);
			ExecuteAll(this, context);
		}

		public static void ExecuteAll(SetMultipleTag setm, ScriptContext context)
		{
			// A ProviderException from any line is rethrown as a syntax error quoting the whole
			// block; nothing here undoes the earlier lines.
			NodeList sets = ParseSets(setm);
			try
			{
				for (int j = 0; j < sets.GetCount(); j++)
				{
					SetTag.ApplySet((SetTag) sets.GetItem(j), context);
				}
			}
			catch (ProviderException ibre)
			{
				throw new MirorelSyntaxException("mirorel:setm", "Failed to execute set code: \"" + setm.code + "\". Error: " + ValueHelper.GetErrorMessage(ibre), setm.node);
			}
		}

		// Convert the code lines to mirorel:set tags to execute
		private static NodeList ParseSets(SetMultipleTag setm)
		{
			NodeList res = new NodeList();
			string newline = "\n";
			string[] lines = ValueHelper.Ni(setm.code, newline);
			if (lines != null)
			{
				for (int i = 0; i < lines.Length; i++)
				{
					string line = lines[i];
					if (ValueHelper.IsNullOrEmpty(line))
					{
						continue;
					}
					int indexOfEqual = line.IndexOf('=');
					// A line needs a non-empty name before '='. No '=' (-1) or a leading '=' (0)
					// is rejected.
					if (indexOfEqual <= 0)
					{
						throw new MirorelSyntaxException("mirorel:setm", "Invalid set code: \"" + line + "\".", setm.node);

					}
					string name = StringHelper.Substring(line, 0, indexOfEqual).Trim();
					string val = StringHelper.Substring(line, indexOfEqual + 1).Trim();

					// A value opening with ''' may span lines. Following lines are appended with
					// \n until one ends with '''. If none does, the rest of the block is taken
					// with no closing marker stripped.
					if (val.StartsWith("'''"))
					{
						val = StringHelper.Substring(val, 3);
						while (!val.EndsWith("'''") && i < lines.Length - 1)
						{
							val += newline + lines[++i];
						}
						if (val.EndsWith("'''"))
						{
							val = StringHelper.Substring(val, 0, val.Length - 3);
						}
					}
					else if (val.StartsWith("\""))
					{
						val = StringHelper.Substring(val, 1);
						if (val.EndsWith("\""))
						{
							val = StringHelper.Substring(val, 0, val.Length - 1);
						}
					}
		

			        // The line's name becomes the attr. This SetTag has no node, so EvaluateValue
			        // treats its value, never null here, as an expression.
			        res.Add(new SetTag(setm.itemName, name, val, setm.ns, null));
				}
			}
			return (res);
		}

		public void WriteOutput(CodeWriter mtw)
		{
			mtw.WriteMember(node).NewLine();
			NodeList sets = ParseSets(this);
			for (int j = 0; j < sets.GetCount(); j++)
			{
				((SetTag) sets.GetItem(j)).WriteOutput(mtw);
			}
		}
	}
}
