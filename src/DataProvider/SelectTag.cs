/*
 * Runs a select element. The constructor requires exactly one of the value or attr attributes.
 * Execute resolves that attribute to a key string and runs each ICustomTag child whose i check
 * accepts the key. The default stored by SetOtherwise runs only when no child ran. WriteOutput
 * emits the same branching as generated code.
 */
using System;

namespace DataProvider
{

	internal sealed class SelectTag : ICacheWriter, IRowPrinter
	{
		private AttributeValue valueExpr;
		private AttributeValue attrExpr;
		private DefaultStatement otherwise;

		private ElementNode node;

		public SelectTag(ElementNode ele)
		{
			node = ele;
			// Attribute names match without regard to case here, unlike the exact Equals used by
			// the set tags; any other attribute aborts construction.
			for (NodeEnumerator en = node.E.Iterate(); en.MoveNext();)
			{
				AttributeNode attr = (AttributeNode) en.GetCurrent();
				string name = attr.GetName();
				string val = attr.GetValue();

				if (StringHelper.EqualsIgnoreCase(name, "value"))
				{
					valueExpr = new AttributeValue(val, node);
				}
				else if (StringHelper.EqualsIgnoreCase(name, "attr"))
				{
					attrExpr = new AttributeValue(val, node);
				}
				else
				{
					throw new MirorelSyntaxException("mirorel:select", "Unknown attribute " + name + ".", node);
				}
			}

			// These two checks allow value or attr but not both; a repeated attribute just
			// overwrites the earlier one.
			if ((valueExpr == null) && (attrExpr == null))
			{
				throw new MirorelSyntaxException("mirorel:select", "The parameter value OR attr must be specified for mirorel:select.", node);
			}

			if ((valueExpr != null) && (attrExpr != null))
			{
				throw new MirorelSyntaxException("mirorel:select", "Both value OR attr cannot be specified for mirorel:select.", node);
			}
		}

		public void Execute(ScriptContext context)
		{
			// Set in finally, so a child counts as having run even when its body ends with a
			// BreakException.
			bool flagThatExecIsCalled = false;
			context.Flush();
			context.SetResultCode(node.r);

			string nameWorked = ResolveSelectValue(this, context);

			// A TagEvaluationException from any branch or the default ends the select silently and
			// skips the remaining children.
			try
			{
				if (nameWorked != null)
				{
					NodeList subeles = node.GetChildren();
					// There is no break, so every matching child runs, not just the first.
					for (NodeEnumerator eni = subeles.Iterate(); eni.MoveNext();)
					{
						ElementNode sube = (ElementNode) eni.GetCurrent();
						if (sube.v is ICustomTag)
						{
							ICustomTag subele = (ICustomTag) sube.v;
							if (subele.i(nameWorked, context))
							{
								try
								{
									subele.XM(context);
								}
								catch (BreakException bexce)
								{
								}
								finally
								{
									flagThatExecIsCalled = true;
								}
							}
						}
					}
				}

				if (!flagThatExecIsCalled)
				{
					if (otherwise != null)
					{
						otherwise.Execute(context);
					}
				}
			}
			catch (TagEvaluationException aexce)
			{
			}
		}

		/// <summary>
		/// With value, the key is the evaluated expression. With attr, the key is read from an
		/// item.attribute path: for "Addresses.Name", the dot at index 9 splits item "Addresses"
		/// from attribute "Name", read through d.
		/// </summary>
		public static string ResolveSelectValue(SelectTag select, ScriptContext context)
		{
			string val = null;
			if (select.valueExpr != null)
			{
				val = select.valueExpr.S(context);
			}
			else
			{
				string input = select.attrExpr.S(context);
				int indexOfDot = input.IndexOf('.');

				if (indexOfDot != -1)
				{
					ElementInfo aic = context.GetOrCreateItem(StringHelper.Substring(input, 0, indexOfDot));

					val = aic.d(StringHelper.Substring(input, indexOfDot + 1));
				}
				else
				{
					// With no dot, indexOfDot is -1, so the substring from 0 is the whole input,
					// read from the item given by PeekOutput.
					ElementInfo aic = context.PeekOutput();
					val = aic.d(StringHelper.Substring(input, indexOfDot + 1));
				}
			}
			return (val);
		}

		public void SetOtherwise(ElementNode eleShell)
		{
			if (eleShell.v is DefaultStatement)
			{
				node.h(eleShell);
				this.otherwise = (DefaultStatement) eleShell.v;
			}
		}

		/// <summary>
		/// The key goes into a uniquely named String. Each ICustomTag child writes its branch
		/// through P with that name and the boolean name, which is null without a default.
		/// </summary>
		public void WriteOutput(CodeWriter mtw)
		{
			if (node != null)
			{
				mtw.WriteMember(node).NewLine();
			}

			string rvarname = null;
			if (this.otherwise != null)
			{
				rvarname = mtw.MakeUnique("boolean");
				mtw.WriteFormat("boolean {0} = false", rvarname).EndStatement();
			}

			string namewName = mtw.MakeUnique("String");
			mtw.Write("String ").Write(namewName).Write(" = MIRORELSelectKeyWord.Exec(").WriteCall("MIRORELSelectKeyWord", valueExpr, this.attrExpr).Write(", ").WriteName().Write(")").EndStatement();

			mtw.WriteFormat("if ({0} != null) ", namewName).Write("{").NewLine().Indent();

			NodeList subeles = node.GetChildren();
			for (NodeEnumerator eni = subeles.Iterate(); eni.MoveNext();)
			{
				ElementNode sube = (ElementNode) eni.GetCurrent();
				if (sube.v is ICustomTag)
				{
					ICustomTag subele = (ICustomTag) sube.v;
					subele.P(mtw, namewName, rvarname);
				}
			}

			mtw.Dedent().Write("}").NewLine();
			if (this.otherwise != null)
			{
				mtw.WriteFormat("if (!{0}) ", rvarname).Write("{").NewLine().Indent();
				this.otherwise.WriteOutput(mtw);
				mtw.Dedent().Write("}").NewLine();
			}
		}
	}
}
