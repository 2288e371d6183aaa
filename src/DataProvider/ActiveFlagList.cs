/*
 * Holds a list of expression nodes with an active flag that starts as given and can afterwards
 * only be switched off.
 */
namespace DataProvider
{
    internal class ActiveFlagList : ExpressionList<IExprNode>
    {
        private bool active;

        public ActiveFlagList(bool active)
        {
            this.active = active;
        }

        public bool IsActive()
        {
            return active;
        }

        public void Deactivate()
        {
            active = false;
        }
    }
}
