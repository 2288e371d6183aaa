/*
 * A set variant named mirorel:setc whose value is the raw value attribute text or else node.N(),
 * with no evaluation and no child execution.
 */
namespace DataProvider
{
	internal sealed class SetCTag : SetTag
	{
		public SetCTag(ElementNode ele) : base(ele)
		{
		}

		protected internal override string TagName()
		{
			return ("mirorel:setc");
		}

		protected internal override string EvaluateValue(ScriptContext context)
		{
			string content = "";

			if ((valueText == null) && (node != null))
			{
				content = (node.N());
			}
			else if (valueText != null)
			{
				content = (valueText);

			}
			return (content);
		}
	}
}
