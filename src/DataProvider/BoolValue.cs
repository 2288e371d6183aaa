/*
 * Models a three-valued boolean with shared True, False and Unknown instances, combined under
 * three-valued logic where a decisive operand settles the result and otherwise Unknown is
 * returned. The Unknown state comes from the private constructor and is detected through IsNull.
 */
using System;

namespace DataProvider
{
    internal class BoolValue : ScalarValue
    {
        public static BoolValue LogicalOr(IListItem first, IListItem second)
        {
            BoolValue result;
            // One True operand is enough, so Or(True, Unknown) gives True, while Or(False,
            // Unknown) falls through to Unknown because only two False operands give False.
            if (first.Equals(True) || second.Equals(True))
            {
                result = True;
            }
            else if (first.Equals(False) && second.Equals(False))
            {
                result = False;
            }
            else
            {
                result = Unknown;
            }
            return result;
        }

        public static BoolValue LogicalAnd(IListItem first, IListItem second)
        {
            BoolValue result;
            // One False operand decides, so And(False, Unknown) gives False, but And(True,
            // Unknown) gives Unknown.
            if (first.Equals(True) && second.Equals(True))
            {
                result = True;
            }
            else if (first.Equals(False) || second.Equals(False))
            {
                result = False;
            }
            else
            {
                result = Unknown;
            }
            return result;
        }
        /// <summary>
        /// Null for both base arguments gives the Unknown state, which Copy recreates whenever
        /// IsNull holds.
        /// </summary>
        private BoolValue()
            : base(null, null)
        {
        }
        public static BoolValue True = new BoolValue(true);
        public static BoolValue False = new BoolValue(false);
        public static BoolValue Unknown = new BoolValue();
        public BoolValue(bool value)
            : base(value, value ? "true" : "false")
        {
        }
        public override String ToString()
        {
            String result;
            if (IsNull())
            {
                result = base.ToString();
            }
            else
            {
                result = (bool)GetValue() ? "true" : "false";
            }
            return result;
        }
        public override IListItem Copy()
        {
            IListItem result;
            result = IsNull() ? new BoolValue() : new BoolValue((bool)GetValue());
            return result;
        }
        public override int GetHashCode()
        {
            int result;
            // Unknown, true and false map to three distinct codes: -int.MaxValue, int.MaxValue and
            // 0.
            result = this.IsNull() ? -int.MaxValue : (bool)GetValue() ? int.MaxValue : 0;
            return result;
        }
    }
}
