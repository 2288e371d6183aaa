// Base of the mirorel condition tags (equals, notequals, null, notnull): the parsed element and its attributes.
namespace DataProvider
{
    internal abstract class ConditionNode
    {
        protected ElementNode T;
        protected object app;
        protected AttributeValue U;
        protected AttributeValue G;
        protected AttributeValue p;
        protected string apo;
        protected string apq;
    }
}
