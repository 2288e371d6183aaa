/*
 * Holds one dynamically typed value and compares, adds and divides such values. The handler for
 * each pair comes from a nine-by-nine table indexed by the kinds of the left and right operands.
 * ValueBase sorts the stored object into a TypeKind on every assignment. CompareTo2, Equals and
 * the static Add use the two kinds' ordinals as row and column into operations, and each cell
 * holds a single shared BinaryOperation instance for that ordered pair. Many reversed pairs reuse
 * the forward class by swapping operands and negating the result. Null values are handled before
 * the table is read, and string handlers pass their parsed value back through UpdateValue.
 */
using System;

namespace DataProvider {
	/// <summary>
	/// Base for list items that wrap one boxed value; equality goes through the type table, and in
	/// CompareTo2 null values sort below every non-null value.
	/// </summary>
	internal abstract class ValueBase: IListItem {
		/// <summary>
		/// A DateTimeValue wrapper is unwrapped to its DateTime through V(), so GetTypeKind sees a
		/// plain DateTime and gives it kind DateTime instead of letting it fall through to Null.
		/// </summary>
		protected ValueBase(object value) {
			if (value != null && value is DateTimeValue) {
				value = ((DateTimeValue)value).V();
			}
			AssignValue(value);
		}

		/// <summary>
		/// Kind and value are set together here, so GetKindOrdinal matches the stored object's
		/// runtime type; both the constructor and SetValue come through this method.
		/// </summary>
		private void AssignValue(object value) {
			kind = GetTypeKind(value);
			currentValue = value;
		}

		/// <summary>
		/// Used as the row or column index into operations; the order is set by TypeKind, so an int
		/// gives 0 and a string gives 4.
		/// </summary>
		public int GetKindOrdinal() {
			var ordinal = kind.GetOrdinal();
			return ordinal;
		}

		public virtual object GetValue() {
			var value = currentValue;
			return value;
		}

		/// <summary>
		/// Reclassifies the value, so storing a string in an item that held an int moves the item
		/// from table row 0 to row 4.
		/// </summary>
		public virtual void SetValue(object value) {
			AssignValue(value);
		}

		/// <summary>
		/// Does nothing here; the string and date handlers call it after converting an operand (for
		/// example after parsing "42" for an int comparison), so an override could keep the
		/// converted value, but DataValue adds no override and the original object stays stored.
		/// </summary>
		public virtual void UpdateValue(object value) {
		}

		public override int GetHashCode() {
			// Every null value hashes to -1; any other value uses the hash of its own boxed
			// object.
			var hash = IsNull() ? -1 : currentValue.GetHashCode();
			return hash;
		}

		/// <summary>
		/// Equality follows the type table rather than the runtime type, so an int 3 equals a
		/// string "3": IntStringOperation parses the text and the difference is 0.
		/// </summary>
		public virtual bool Equals(IListItem other) {
			var equal = CompareTo2(other) == 0;
			return equal;
		}

		/// <summary>
		/// True only when no object is stored; a value of an unlisted type such as byte has kind
		/// Null but is not null here.
		/// </summary>
		public virtual bool IsNull() {
			return currentValue == null;
		}

		/// <summary>
		/// Nulls are settled first: two nulls give 0, a value against a null gives int.MaxValue,
		/// and a null against a value gives -int.MaxValue. Otherwise the handler at [this
		/// kind][other kind] decides. For example, int 3 against string "7" reaches
		/// IntStringOperation, whose Subtract gives 3 - 7 = -4, so the result is -1. Callers should
		/// rely only on the sign, since some handlers return raw differences.
		/// </summary>
		public virtual int CompareTo2(IListItem other) {
			try {
				return other == null || other.IsNull() ? (IsNull() ? 0 : int.MaxValue) : (IsNull() ? -int.MaxValue : operations[GetKindOrdinal()][other.GetKindOrdinal()].Compare(this, other));
			} catch (Exception exception) {
				// A handler failure, including cast, parse and conversion errors, is rethrown as a
				// plain Exception that names both runtime types and keeps the original as its
				// inner exception.
				throw new Exception("Cannot compare data type of " + other.GetValue().GetType().ToString() + " to " + GetValue().GetType().ToString() + " [" + exception.Message + "]", exception);
			}
		}

		/// <summary>
		/// Maps the runtime type to a TypeKind. Types outside the eight listed ones, such as byte
		/// or short, also get Null, which sends them to the last row and column of the table, where
		/// every cell is ObjectOperation.
		/// </summary>
		private static TypeKind GetTypeKind(object value) {
			TypeKind result;
			if (value == null) {
				result = TypeKind.Null;
			} else {
				// The is-tests match exact boxed types, so a boxed int is Int32 and never Int64;
				// no numeric widening happens at this step.
				if (value is long) {
					result = TypeKind.Int64;
				} else {
					if (value is int) {
						result = TypeKind.Int32;
					} else {
						if (value is double) {
							result = TypeKind.Double;
						} else {
							if (value is float) {
								result = TypeKind.Single;
							} else {
								if (value is bool) {
									result = TypeKind.Boolean;
								} else {
									if (value is string) {
										result = TypeKind.String;
									} else {
										if (value is DateTime) {
											result = TypeKind.DateTime;
										} else {
											if (value is decimal) {
												result = TypeKind.Decimal;
											} else {
												result = TypeKind.Null;
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Gives a DataValue holding null when either side is null; otherwise the handler picks the
		/// result type, so int 2 plus double 0.5 runs IntDoubleOperation and gives double 2.5.
		/// Pairs under ObjectOperation, such as DateTime with int, add to null, while pairs under
		/// UnsupportedOperation, such as int with bool, throw. Both arguments must be non-null
		/// references, since IsNull is called on each.
		/// </summary>
		public static IListItem Add(IListItem left, IListItem right) {
			IListItem result = left.IsNull() || right.IsNull() ? new DataValue(null) : new DataValue(operations[left.GetKindOrdinal()][right.GetKindOrdinal()].Add(left, right));
			return result;
		}

		/// <summary>
		/// Divides a value by an integer count and keeps the operand's numeric type where it can.
		/// Int and long use integer division, so 7 / 2 gives 3. A divisor of 0 throws
		/// DivideByZeroException for int, long, byte and decimal, but gives infinity or NaN for
		/// float and double. Null items, strings, bools, DateTimes and other types give
		/// ScalarValue.Null.
		/// </summary>
		public static IListItem Divide(IListItem dividend, int divisor) {
			IListItem result;
			if (dividend != null && !dividend.IsNull()) {
				var raw = dividend.GetValue();
				if (raw is float) {
					result = new DataValue((float)raw / divisor);
				} else {
					if (raw is double) {
						result = new DataValue((double)raw / divisor);
					} else {
						if (raw is int) {
							result = new DataValue((int)raw / divisor);
						} else {
							if (raw is long) {
								result = new DataValue((long)raw / divisor);
							} else {
								if (raw is decimal) {
									// MySQL's AVG of a DECIMAL keeps 4 more digits (div_precision_increment)
									int scale = ((decimal.GetBits((decimal)raw)[3] >> 16) & 0xFF) + 4;
									// Rounding caps the digits, and adding a zero built with that
									// scale pads trailing zeros, because decimal addition keeps
									// the larger scale. Example: 10.5m / 4 = 2.625; rounded to 5
									// places it stays 2.625, and adding 0.00000 gives 2.62500.
									result = new DataValue(decimal.Round((decimal)raw / divisor, scale) + new decimal(0, 0, 0, false, (byte)scale));
								} else if (raw is byte) {
									// A byte divided by an int is int division, so the result is
									// boxed as int, not byte.
									result = new DataValue((byte)raw / divisor);
								} else {
									result = ScalarValue.Null;
								}
							}
						}
					}
				}
			} else {
				result = ScalarValue.Null;
			}
			return result;
		}

		/// <summary>
		/// The boxed value; null here is what makes IsNull true.
		/// </summary>
		private object currentValue = null;

		/// <summary>
		/// Classification of currentValue, recomputed by AssignValue on every assignment.
		/// </summary>
		private TypeKind kind;

		/// <summary>
		/// Rows are the left operand's kind and columns the right operand's, both in TypeKind
		/// ordinal order: Int32, Int64, Single, Double, String, Boolean, DateTime, Decimal, Null.
		/// Adding or reordering a TypeKind needs a matching row and column here. Bool with bool,
		/// DateTime with DateTime and the whole last row and column use ObjectOperation. DateTime
		/// pairs with String only through the two date handlers.
		/// </summary>
		private static BinaryOperation[][] operations = {
				new BinaryOperation[] { IntOperation.IntOperationInstance, IntLongOperation.IntLongOperationInstance, IntFloatOperation.IntFloatOperationInstance, IntDoubleOperation.IntDoubleOperationInstance, IntStringOperation.IntStringOperationInstance, IntBoolOperation.IntBoolOperationInstance, ObjectOperation.ObjectOperationInstance, IntDecimalOperation.IntDecimalOperationInstance, ObjectOperation.ObjectOperationInstance },
				new BinaryOperation[] { LongIntOperation.LongIntOperationInstance, LongOperation.LongOperationInstance, LongFloatOperation.LongFloatOperationInstance, LongDoubleOperation.LongDoubleOperationInstance, LongStringOperation.LongStringOperationInstance, LongBoolOperation.LongBoolOperationInstance, ObjectOperation.ObjectOperationInstance, LongDecimalOperation.LongDecimalOperationInstance, ObjectOperation.ObjectOperationInstance },
				new BinaryOperation[] { FloatIntOperation.FloatIntOperationInstance, FloatLongOperation.FloatLongOperationInstance, FloatOperation.FloatOperationInstance, FloatDoubleOperation.FloatDoubleOperationInstance, FloatStringOperation.FloatStringOperationInstance, FloatBoolOperation.FloatBoolOperationInstance, ObjectOperation.ObjectOperationInstance, FloatDecimalOperation.FloatDecimalOperationInstance, ObjectOperation.ObjectOperationInstance },
				new BinaryOperation[] { DoubleIntOperation.DoubleIntOperationInstance, DoubleLongOperation.DoubleLongOperationInstance, DoubleFloatOperation.DoubleFloatOperationInstance, DoubleOperation.DoubleOperationInstance, DoubleStringOperation.DoubleStringOperationInstance, DoubleBoolOperation.DoubleBoolOperationInstance, ObjectOperation.ObjectOperationInstance, DoubleDecimalOperation.DoubleDecimalOperationInstance, ObjectOperation.ObjectOperationInstance },
				new BinaryOperation[] { StringIntOperation.StringIntOperationInstance, StringLongOperation.StringLongOperationInstance, StringFloatOperation.StringFloatOperationInstance, StringDoubleOperation.StringDoubleOperationInstance, StringOperation.StringOperationInstance, StringBoolOperation.StringBoolOperationInstance, StringDateTimeOperation.StringDateTimeOperationInstance, StringDecimalOperation.StringDecimalOperationInstance, ObjectOperation.ObjectOperationInstance },
				new BinaryOperation[] { BoolIntOperation.BoolIntOperationInstance, BoolLongOperation.BoolLongOperationInstance, BoolFloatOperation.BoolFloatOperationInstance, BoolDoubleOperation.BoolDoubleOperationInstance, BoolStringOperation.BoolStringOperationInstance, ObjectOperation.ObjectOperationInstance, ObjectOperation.ObjectOperationInstance, BoolDecimalOperation.BoolDecimalOperationInstance, ObjectOperation.ObjectOperationInstance },
				new BinaryOperation[] { ObjectOperation.ObjectOperationInstance, ObjectOperation.ObjectOperationInstance, ObjectOperation.ObjectOperationInstance, ObjectOperation.ObjectOperationInstance, DateTimeStringOperation.DateTimeStringOperationInstance, ObjectOperation.ObjectOperationInstance, ObjectOperation.ObjectOperationInstance, ObjectOperation.ObjectOperationInstance, ObjectOperation.ObjectOperationInstance },
				new BinaryOperation[] { DecimalIntOperation.DecimalIntOperationInstance, DecimalLongOperation.DecimalLongOperationInstance, DecimalFloatOperation.DecimalFloatOperationInstance, DecimalDoubleOperation.DecimalDoubleOperationInstance, DecimalStringOperation.DecimalStringOperationInstance, DecimalBoolOperation.DecimalBoolOperationInstance, ObjectOperation.ObjectOperationInstance, DecimalOperation.DecimalOperationInstance, ObjectOperation.ObjectOperationInstance },
				new BinaryOperation[] { ObjectOperation.ObjectOperationInstance, ObjectOperation.ObjectOperationInstance, ObjectOperation.ObjectOperationInstance, ObjectOperation.ObjectOperationInstance, ObjectOperation.ObjectOperationInstance, ObjectOperation.ObjectOperationInstance, ObjectOperation.ObjectOperationInstance, ObjectOperation.ObjectOperationInstance, ObjectOperation.ObjectOperationInstance }
		};

		/// <summary>
		/// One handler per ordered type pair. Compare returns a value whose sign orders the pair,
		/// not always -1, 0 or 1. Subtract returns a boxed value whose type the same class's
		/// Compare unboxes.
		/// </summary>
		private abstract class BinaryOperation {
			public BinaryOperation() {
			}

			public abstract object Add(IListItem left, IListItem right);
			public abstract object Subtract(IListItem left, IListItem right);
			public abstract int Compare(IListItem left, IListItem right);
		}

		/// <summary>
		/// Fallback handler: Add yields null, and comparison works only when the left value's type
		/// is assignable from the right value's type.
		/// </summary>
		private class ObjectOperation: BinaryOperation {
			public ObjectOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = null;
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				var leftValue = left.GetValue();
				var rightValue = right.GetValue();
				// Bool against bool passes this test, while a byte (kind Null) against an int
				// fails it and throws.
				if (!leftValue.GetType().IsAssignableFrom(rightValue.GetType())) {
					throw new Exception("Impossible to cast type of " + leftValue.GetType().ToString() + " to " + rightValue.GetType().ToString() + " for value '" + leftValue.ToString() + "'");
				} else {
					object result;
					// Comparable values use their own CompareTo; other values fall back to the
					// difference of their hash codes, which gives a repeatable but arbitrary
					// order.
					if (leftValue is IComparable && rightValue is IComparable) {
						result = ((IComparable)leftValue).CompareTo(rightValue);
					} else {
						result = leftValue.GetHashCode() - rightValue.GetHashCode();
					}
					return result;
				}
			}

			public override int Compare(IListItem left, IListItem right) {
				// The Subtract above either returns a boxed int or throws, so this unboxing does
				// not fail for this class.
				var result = (int)Subtract(left, right);
				return result;
			}
			public static ObjectOperation ObjectOperationInstance = new ObjectOperation();
		}

		/// <summary>
		/// Compares a string on the left with a DateTime on the right by converting the text
		/// through ValueConverter; Add and Subtract are inherited from ObjectOperation.
		/// </summary>
		private class StringDateTimeOperation: ObjectOperation {
			public StringDateTimeOperation() {
			}

			public override int Compare(IListItem left, IListItem right) {
				var leftValue = left.GetValue();
				var rightValue = right.GetValue();
				// The cast expects ConvertTo to return a DateTimeValue; any other result throws
				// InvalidCastException, which CompareTo2 wraps.
				var dateValue = (DateTimeValue)ValueConverter.Instance.ConvertTo(Convert.ToString(leftValue), 6, 0);
				var leftDate = dateValue.V();
				var rightDate = (DateTime)rightValue;
				// Hands the converted date back to the string item; in ValueBase this call has no
				// effect.
				left.UpdateValue(leftDate);
				var result = leftDate.CompareTo(rightDate);
				return result;
			}
			public static StringDateTimeOperation StringDateTimeOperationInstance = new StringDateTimeOperation();
		}

		/// <summary>
		/// Mirror of StringDateTimeOperation for a DateTime on the left: the right-hand string is
		/// converted and the two dates are compared directly, with no negation.
		/// </summary>
		private sealed class DateTimeStringOperation: StringDateTimeOperation {
			public DateTimeStringOperation() {
			}

			public override int Compare(IListItem left, IListItem right) {
				var leftValue = left.GetValue();
				var rightValue = right.GetValue();
				var dateValue = (DateTimeValue)ValueConverter.Instance.ConvertTo(Convert.ToString(rightValue), 6, 0);
				var rightDate = dateValue.V();
				var leftDate = (DateTime)leftValue;
				right.UpdateValue(rightDate);
				var result = leftDate.CompareTo(rightDate);
				return result;
			}
			public static DateTimeStringOperation DateTimeStringOperationInstance = new DateTimeStringOperation();
		}

		/// <summary>
		/// String pair: Add concatenates, so "ab" plus "cd" gives "abcd", and Compare ignores case
		/// through StringUtil. The inherited Subtract uses string.CompareTo and is not called by
		/// this Compare.
		/// </summary>
		private sealed class StringOperation: ObjectOperation {
			public StringOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (string)(left).GetValue() + (string)(right).GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var result = StringUtil.CompareIgnoreCase((string)left.GetValue(), (string)right.GetValue());
				return result;
			}
			public static StringOperation StringOperationInstance = new StringOperation();
		}

		/// <summary>
		/// Int with float: the int is promoted to float, so Add and Subtract return boxed floats.
		/// </summary>
		private sealed class IntFloatOperation: BinaryOperation {
			public IntFloatOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (int)left.GetValue() + (float)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (int)left.GetValue() - (float)right.GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var difference = (float)Subtract(left, right);
				// Only the sign of the difference matters; a NaN operand makes both tests false
				// and yields -1.
				var result = difference == 0f ? 0 : (difference > 0f ? 1 : -1);
				return result;
			}
			public static IntFloatOperation IntFloatOperationInstance = new IntFloatOperation();
		}

		/// <summary>
		/// Int with double: the int is promoted to double, and Compare reduces the difference to
		/// its sign.
		/// </summary>
		private sealed class IntDoubleOperation: BinaryOperation {
			public IntDoubleOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (int)left.GetValue() + (double)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (int)left.GetValue() - (double)right.GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var difference = (double)Subtract(left, right);
				var result = difference == 0d ? 0 : (difference > 0d ? 1 : -1);
				return result;
			}
			public static IntDoubleOperation IntDoubleOperationInstance = new IntDoubleOperation();
		}

		/// <summary>
		/// Base for pairs that can be compared but not added or subtracted: both arithmetic methods
		/// throw through ThrowCastError, and subclasses supply only Compare.
		/// </summary>
		private abstract class UnsupportedOperation: BinaryOperation {
			protected UnsupportedOperation() {
			}

			private void ThrowCastError(IListItem left, IListItem right) {
				var leftValue = left.GetValue();
				var rightValue = right.GetValue();
				throw new Exception("Cannot cast data type of " + leftValue.GetType().ToString() + " to " + rightValue.GetType().ToString() + " for value '" + leftValue.ToString() + "'");
			}

			public override object Add(IListItem left, IListItem right) {
				ThrowCastError(left, right);
				// ThrowCastError always throws, so this return is never reached.
				object result = null;
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				ThrowCastError(left, right);
				object result = null;
				return result;
			}
		}

		/// <summary>
		/// Int with bool: true counts as 1 and false as 0, and the raw difference is returned, so 5
		/// against true gives 4.
		/// </summary>
		private class IntBoolOperation: UnsupportedOperation {
			public IntBoolOperation() {
			}

			public override int Compare(IListItem left, IListItem right) {
				var leftNumber = (int)left.GetValue();
				var rightNumber = ((bool)right.GetValue()) ? 1 : 0;
				var result = leftNumber - rightNumber;
				return result;
			}
			public static IntBoolOperation IntBoolOperationInstance = new IntBoolOperation();
		}

		/// <summary>
		/// Reuses the int-with-bool rule by swapping the operands and negating: true against 5
		/// gives -(5 - 1) = -4.
		/// </summary>
		private sealed class BoolIntOperation: IntBoolOperation {
			public BoolIntOperation() {
			}

			public override int Compare(IListItem left, IListItem right) {
				var result = -(base.Compare(right, left));
				return result;
			}
			public static BoolIntOperation BoolIntOperationInstance = new BoolIntOperation();
		}

		/// <summary>
		/// Long with bool follows the same rule as int with bool, and the long difference is cast
		/// to int.
		/// </summary>
		private class LongBoolOperation: UnsupportedOperation {
			public LongBoolOperation() {
			}

			public override int Compare(IListItem left, IListItem right) {
				var leftNumber = (long)(left).GetValue();
				var rightNumber = ((bool)(right).GetValue()) ? 1L : 0L;
				var result = (int)(leftNumber - rightNumber);
				return result;
			}
			public static LongBoolOperation LongBoolOperationInstance = new LongBoolOperation();
		}

		/// <summary>
		/// Swaps the operands and negates, as BoolIntOperation does.
		/// </summary>
		private sealed class BoolLongOperation: LongBoolOperation {
			public BoolLongOperation() {
			}

			public override int Compare(IListItem left, IListItem right) {
				var result = -(base.Compare(right, left));
				return result;
			}
			public static BoolLongOperation BoolLongOperationInstance = new BoolLongOperation();
		}

		/// <summary>
		/// Float with bool: the int cast truncates the difference toward zero, so 2.5 against true
		/// gives (int)1.5 = 1.
		/// </summary>
		private class FloatBoolOperation: UnsupportedOperation {
			public FloatBoolOperation() {
			}

			public override int Compare(IListItem left, IListItem right) {
				var leftNumber = (float)(left).GetValue();
				var rightNumber = ((bool)(right).GetValue()) ? 1f : 0f;
				var result = (int)(leftNumber - rightNumber);
				return result;
			}
			public static FloatBoolOperation FloatBoolOperationInstance = new FloatBoolOperation();
		}

		/// <summary>
		/// Swaps the operands and negates the float-with-bool result.
		/// </summary>
		private sealed class BoolFloatOperation: FloatBoolOperation {
			public BoolFloatOperation() {
			}

			public override int Compare(IListItem left, IListItem right) {
				var result = -(base.Compare(right, left));
				return result;
			}
			public static BoolFloatOperation BoolFloatOperationInstance = new BoolFloatOperation();
		}

		/// <summary>
		/// Double with bool, truncated by the int cast in the same way as the float case.
		/// </summary>
		private class DoubleBoolOperation: UnsupportedOperation {
			public DoubleBoolOperation() {
			}

			public override int Compare(IListItem left, IListItem right) {
				var leftNumber = (double)(left).GetValue();
				var rightNumber = ((bool)(right).GetValue()) ? 1d : 0d;
				var result = (int)(leftNumber - rightNumber);
				return result;
			}
			public static DoubleBoolOperation DoubleBoolOperationInstance = new DoubleBoolOperation();
		}

		/// <summary>
		/// Swaps the operands and negates the double-with-bool result.
		/// </summary>
		private sealed class BoolDoubleOperation: DoubleBoolOperation {
			public BoolDoubleOperation() {
			}

			public override int Compare(IListItem left, IListItem right) {
				var result = -(base.Compare(right, left));
				return result;
			}
			public static BoolDoubleOperation BoolDoubleOperationInstance = new BoolDoubleOperation();
		}

		/// <summary>
		/// String with bool: "true" or "1" in any case reads as true, "false" or "0" reads as
		/// false, and any other text makes the inherited Subtract throw a cast error.
		/// </summary>
		private class StringBoolOperation: UnsupportedOperation {
			public StringBoolOperation() {
			}

			public override int Compare(IListItem left, IListItem right) {
				var leftFlag = StringUtil.EqualsIgnoreCase((string)left.GetValue(), "true") || StringUtil.EqualsIgnoreCase((string)left.GetValue(), "1");
				if (leftFlag == false) {
					var falseFlag = StringUtil.EqualsIgnoreCase((string)left.GetValue(), "false") || StringUtil.EqualsIgnoreCase((string)left.GetValue(), "0");
					if (falseFlag == false) {
						// Here base is UnsupportedOperation, whose Subtract always throws, so this
						// call rejects unrecognized text; its result is never used.
						base.Subtract(left, right);
					}
				}
				var rightFlag = (bool)right.GetValue();
				left.UpdateValue(leftFlag);
				// bool.GetHashCode is 1 for true and 0 for false, so "1" against false gives 1 - 0
				// = 1.
				var result = leftFlag.GetHashCode() - rightFlag.GetHashCode();
				return result;
			}
			public static StringBoolOperation StringBoolOperationInstance = new StringBoolOperation();
		}

		/// <summary>
		/// Bool with string: swaps so the string is on the left for the parsing logic, then
		/// negates; true against "0" gives -(0 - 1) = 1.
		/// </summary>
		private sealed class BoolStringOperation: StringBoolOperation {
			public BoolStringOperation() {
			}

			public override int Compare(IListItem left, IListItem right) {
				var result = -(base.Compare(right, left));
				return result;
			}
			public static BoolStringOperation BoolStringOperationInstance = new BoolStringOperation();
		}

		/// <summary>
		/// Int pair: Add and Subtract return a boxed int, and Compare reduces the difference to -1,
		/// 0 or 1. Compare calls Subtract virtually, so subclasses that parse a string operand
		/// reuse it unchanged.
		/// </summary>
		private class IntOperation: BinaryOperation {
			public IntOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (int)left.GetValue() + (int)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (int)left.GetValue() - (int)right.GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var difference = (int)Subtract(left, right);
				var result = difference == 0 ? 0 : (difference > 0 ? 1 : -1);
				return result;
			}
			public static IntOperation IntOperationInstance = new IntOperation();
		}

		/// <summary>
		/// Int with string: the right operand's text is parsed as an int, and the inherited Compare
		/// runs through this class's Subtract.
		/// </summary>
		private class IntStringOperation: IntOperation {
			public IntStringOperation() {
			}

			/// <summary>
			/// int.Parse uses the current culture and allows surrounding whitespace, so " 12 "
			/// gives 12, while "abc" or "1.5" fail and are rethrown carrying only the original
			/// message.
			/// </summary>
			private int ParseOperand(IListItem operand) {
				try {
					var parsed = int.Parse(operand.GetValue().ToString());
					operand.UpdateValue(parsed);
					return parsed;
				} catch (Exception exception) {
					throw new Exception("Parsing error " + exception.Message);
				}
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (int)left.GetValue() + ParseOperand(right);
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (int)left.GetValue() - ParseOperand(right);
				return result;
			}
			public static IntStringOperation IntStringOperationInstance = new IntStringOperation();
		}

		/// <summary>
		/// String with int: the operands are swapped so the int is on the left, and the Subtract
		/// result is negated. Example: "7" against 3 gives -(3 - 7) = 4, which the inherited
		/// Compare turns into 1.
		/// </summary>
		private sealed class StringIntOperation: IntStringOperation {
			public StringIntOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = base.Add(right, left);
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = -(int)base.Subtract(right, left);
				return result;
			}
			public static StringIntOperation StringIntOperationInstance = new StringIntOperation();
		}

		/// <summary>
		/// Long pair, built the same way as IntOperation; Compare reaches Subtract through virtual
		/// dispatch.
		/// </summary>
		private class LongOperation: BinaryOperation {
			public LongOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (long)left.GetValue() + (long)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (long)left.GetValue() - (long)right.GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var difference = (long)Subtract(left, right);
				var result = difference == 0L ? 0 : (difference > 0L ? 1 : -1);
				return result;
			}
			public static LongOperation LongOperationInstance = new LongOperation();
		}

		/// <summary>
		/// Long with string: the right operand's text is parsed with long.Parse before the
		/// arithmetic.
		/// </summary>
		private class LongStringOperation: LongOperation {
			public LongStringOperation() {
			}

			/// <summary>
			/// Works like the int parser but accepts values beyond the int range; the parsed long
			/// is passed to UpdateValue.
			/// </summary>
			private long ParseOperand(IListItem operand) {
				try {
					var parsed = long.Parse(operand.GetValue().ToString());
					operand.UpdateValue(parsed);
					return parsed;
				} catch (Exception exception) {
					throw new Exception("Parsing error " + exception.Message);
				}
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (long)left.GetValue() + ParseOperand(right);
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (long)left.GetValue() - ParseOperand(right);
				return result;
			}
			public static LongStringOperation LongStringOperationInstance = new LongStringOperation();
		}

		/// <summary>
		/// String with long: swaps so the long is on the left, and negates Subtract so the sign
		/// still means left minus right.
		/// </summary>
		private sealed class StringLongOperation: LongStringOperation {
			public StringLongOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = base.Add(right, left);
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = -(long)base.Subtract(right, left);
				return result;
			}
			public static StringLongOperation StringLongOperationInstance = new StringLongOperation();
		}

		/// <summary>
		/// Float pair; Compare reduces the float difference to its sign.
		/// </summary>
		private class FloatOperation: BinaryOperation {
			public FloatOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (float)left.GetValue() + (float)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (float)left.GetValue() - (float)right.GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var difference = (float)Subtract(left, right);
				var result = difference == 0f ? 0 : (difference > 0f ? 1 : -1);
				return result;
			}
			public static FloatOperation FloatOperationInstance = new FloatOperation();
		}

		/// <summary>
		/// Float with string: the right operand's text is parsed as a float before the arithmetic.
		/// </summary>
		private class FloatStringOperation: FloatOperation {
			public FloatStringOperation() {
			}

			/// <summary>
			/// float.Parse follows the current culture's decimal separator, so the same text can
			/// parse differently under different cultures.
			/// </summary>
			private float ParseOperand(IListItem operand) {
				try {
					var parsed = float.Parse(operand.GetValue().ToString());
					operand.UpdateValue(parsed);
					return parsed;
				} catch (Exception exception) {
					throw new Exception("Parsing error " + exception.Message);
				}
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (float)left.GetValue() + ParseOperand(right);
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (float)left.GetValue() - ParseOperand(right);
				return result;
			}
			public static FloatStringOperation FloatStringOperationInstance = new FloatStringOperation();
		}

		/// <summary>
		/// String with float: swaps the operands and negates Subtract, as StringIntOperation does.
		/// </summary>
		private sealed class StringFloatOperation: FloatStringOperation {
			public StringFloatOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = base.Add(right, left);
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = -(float)base.Subtract(right, left);
				return result;
			}
			public static StringFloatOperation StringFloatOperationInstance = new StringFloatOperation();
		}

		/// <summary>
		/// Double pair; Compare reduces the double difference to its sign.
		/// </summary>
		private class DoubleOperation: BinaryOperation {
			public DoubleOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (double)left.GetValue() + (double)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (double)left.GetValue() - (double)right.GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var difference = (double)Subtract(left, right);
				var result = difference == 0d ? 0 : (difference > 0d ? 1 : -1);
				return result;
			}
			public static DoubleOperation DoubleOperationInstance = new DoubleOperation();
		}

		/// <summary>
		/// Double with string: the right operand's text is parsed as a double.
		/// </summary>
		private class DoubleStringOperation: DoubleOperation {
			public DoubleStringOperation() {
			}

			/// <summary>
			/// double.Parse also uses the current culture; a failure is rethrown with the original
			/// message.
			/// </summary>
			private double ParseOperand(IListItem operand) {
				try {
					var parsed = double.Parse(operand.GetValue().ToString());
					operand.UpdateValue(parsed);
					return parsed;
				} catch (Exception exception) {
					throw new Exception("Parsing error " + exception.Message);
				}
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (double)left.GetValue() + ParseOperand(right);
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (double)left.GetValue() - ParseOperand(right);
				return result;
			}
			public static DoubleStringOperation DoubleStringOperationInstance = new DoubleStringOperation();
		}

		/// <summary>
		/// String with double: swaps the operands and negates Subtract so the sign means left minus
		/// right.
		/// </summary>
		private sealed class StringDoubleOperation: DoubleStringOperation {
			public StringDoubleOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = base.Add(right, left);
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = -(double)base.Subtract(right, left);
				return result;
			}
			public static StringDoubleOperation StringDoubleOperationInstance = new StringDoubleOperation();
		}

		/// <summary>
		/// Long with float: the long is converted to float, so results are floats and very large
		/// longs lose precision.
		/// </summary>
		private sealed class LongFloatOperation: BinaryOperation {
			public LongFloatOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (long)left.GetValue() + (float)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (long)left.GetValue() - (float)right.GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var difference = (float)Subtract(left, right);
				var result = difference == 0f ? 0 : (difference > 0f ? 1 : -1);
				return result;
			}
			public static LongFloatOperation LongFloatOperationInstance = new LongFloatOperation();
		}

		/// <summary>
		/// Long with double: the long is converted to double before the arithmetic.
		/// </summary>
		private sealed class LongDoubleOperation: BinaryOperation {
			public LongDoubleOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (long)left.GetValue() + (double)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (long)left.GetValue() - (double)right.GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var difference = (double)Subtract(left, right);
				var result = difference == 0d ? 0 : (difference > 0d ? 1 : -1);
				return result;
			}
			public static LongDoubleOperation LongDoubleOperationInstance = new LongDoubleOperation();
		}

		/// <summary>
		/// Int with long: the int widens to long, so Compare works on an exact long difference.
		/// </summary>
		private sealed class IntLongOperation: BinaryOperation {
			public IntLongOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (int)left.GetValue() + (long)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (int)left.GetValue() - (long)right.GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var difference = (long)Subtract(left, right);
				var result = difference == 0L ? 0 : (difference > 0L ? 1 : -1);
				return result;
			}
			public static IntLongOperation IntLongOperationInstance = new IntLongOperation();
		}

		/// <summary>
		/// Long with int: the int widens to long.
		/// </summary>
		private sealed class LongIntOperation: BinaryOperation {
			public LongIntOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (long)left.GetValue() + (int)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (long)left.GetValue() - (int)right.GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var difference = (long)Subtract(left, right);
				var result = difference == 0L ? 0 : (difference > 0L ? 1 : -1);
				return result;
			}
			public static LongIntOperation LongIntOperationInstance = new LongIntOperation();
		}

		/// <summary>
		/// Float with int: the int is converted to float.
		/// </summary>
		private sealed class FloatIntOperation: BinaryOperation {
			public FloatIntOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (float)left.GetValue() + (int)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (float)left.GetValue() - (int)right.GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var difference = (float)Subtract(left, right);
				var result = difference == 0f ? 0 : (difference > 0f ? 1 : -1);
				return result;
			}
			public static FloatIntOperation FloatIntOperationInstance = new FloatIntOperation();
		}

		/// <summary>
		/// Double with int: the int widens to double.
		/// </summary>
		private sealed class DoubleIntOperation: BinaryOperation {
			public DoubleIntOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (double)left.GetValue() + (int)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (double)left.GetValue() - (int)right.GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var difference = (double)Subtract(left, right);
				var result = difference == 0d ? 0 : (difference > 0d ? 1 : -1);
				return result;
			}
			public static DoubleIntOperation DoubleIntOperationInstance = new DoubleIntOperation();
		}

		/// <summary>
		/// Float with long: the long is converted to float.
		/// </summary>
		private sealed class FloatLongOperation: BinaryOperation {
			public FloatLongOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (float)left.GetValue() + (long)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (float)left.GetValue() - (long)right.GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var difference = (float)Subtract(left, right);
				var result = difference == 0f ? 0 : (difference > 0f ? 1 : -1);
				return result;
			}
			public static FloatLongOperation FloatLongOperationInstance = new FloatLongOperation();
		}

		/// <summary>
		/// Double with long: the long is converted to double.
		/// </summary>
		private sealed class DoubleLongOperation: BinaryOperation {
			public DoubleLongOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (double)left.GetValue() + (long)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (double)left.GetValue() - (long)right.GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var difference = (double)Subtract(left, right);
				var result = difference == 0d ? 0 : (difference > 0d ? 1 : -1);
				return result;
			}
			public static DoubleLongOperation DoubleLongOperationInstance = new DoubleLongOperation();
		}

		/// <summary>
		/// Double with float: the float widens to double, so results are doubles.
		/// </summary>
		private sealed class DoubleFloatOperation: BinaryOperation {
			public DoubleFloatOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (double)left.GetValue() + (float)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (double)left.GetValue() - (float)right.GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var difference = (double)Subtract(left, right);
				var result = difference == 0d ? 0 : (difference > 0d ? 1 : -1);
				return result;
			}
			public static DoubleFloatOperation DoubleFloatOperationInstance = new DoubleFloatOperation();
		}

		/// <summary>
		/// Float with double: the float widens to double, and Compare unboxes the difference as a
		/// double.
		/// </summary>
		private sealed class FloatDoubleOperation: BinaryOperation {
			public FloatDoubleOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (float)left.GetValue() + (double)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (float)left.GetValue() - (double)right.GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var difference = (double)Subtract(left, right);
				var result = difference == 0d ? 0 : (difference > 0d ? 1 : -1);
				return result;
			}
			public static FloatDoubleOperation FloatDoubleOperationInstance = new FloatDoubleOperation();
		}

		/// <summary>
		/// Decimal pair: decimal arithmetic throws OverflowException instead of wrapping, and
		/// Compare maps the difference's sign to -1, 0 or 1.
		/// </summary>
		private class DecimalOperation: BinaryOperation {
			public DecimalOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (decimal)left.GetValue() + (decimal)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (decimal)left.GetValue() - (decimal)right.GetValue();
				return result;
			}

			public override int Compare(IListItem left, IListItem right) {
				var difference = (decimal)Subtract(left, right);
				var result = (difference > 0) ? 1 : ((difference < 0) ? -1 : 0);
				return result;
			}
			public static DecimalOperation DecimalOperationInstance = new DecimalOperation();
		}

		/// <summary>
		/// Decimal with long: the long converts to decimal exactly, and the inherited Compare calls
		/// this Subtract.
		/// </summary>
		private class DecimalLongOperation: DecimalOperation {
			public DecimalLongOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (decimal)left.GetValue() + (long)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (decimal)left.GetValue() - (long)right.GetValue();
				return result;
			}
			public static DecimalLongOperation DecimalLongOperationInstance = new DecimalLongOperation();
		}

		/// <summary>
		/// Long with decimal: swaps the operands and negates Subtract.
		/// </summary>
		private sealed class LongDecimalOperation: DecimalLongOperation {
			public LongDecimalOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = base.Add(right, left);
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = -(decimal)base.Subtract(right, left);
				return result;
			}
			public static LongDecimalOperation LongDecimalOperationInstance = new LongDecimalOperation();
		}

		/// <summary>
		/// Decimal with int: the int converts to decimal exactly.
		/// </summary>
		private class DecimalIntOperation: DecimalOperation {
			public DecimalIntOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (decimal)left.GetValue() + (int)right.GetValue();
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (decimal)left.GetValue() - (int)right.GetValue();
				return result;
			}
			public static DecimalIntOperation DecimalIntOperationInstance = new DecimalIntOperation();
		}

		/// <summary>
		/// Int with decimal: swaps the operands and negates Subtract.
		/// </summary>
		private sealed class IntDecimalOperation: DecimalIntOperation {
			public IntDecimalOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = base.Add(right, left);
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = -(decimal)base.Subtract(right, left);
				return result;
			}
			public static IntDecimalOperation IntDecimalOperationInstance = new IntDecimalOperation();
		}

		/// <summary>
		/// Decimal with float: new decimal(float) keeps at most seven significant digits and throws
		/// OverflowException for NaN, infinity or values outside the decimal range.
		/// </summary>
		private class DecimalFloatOperation: DecimalOperation {
			public DecimalFloatOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (decimal)left.GetValue() + new decimal((float)right.GetValue());
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (decimal)left.GetValue() - new decimal((float)right.GetValue());
				return result;
			}
			public static DecimalFloatOperation DecimalFloatOperationInstance = new DecimalFloatOperation();
		}

		/// <summary>
		/// Float with decimal: swaps the operands and negates Subtract.
		/// </summary>
		private sealed class FloatDecimalOperation: DecimalFloatOperation {
			public FloatDecimalOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = base.Add(right, left);
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = -(decimal)base.Subtract(right, left);
				return result;
			}
			public static FloatDecimalOperation FloatDecimalOperationInstance = new FloatDecimalOperation();
		}

		/// <summary>
		/// Decimal with double: new decimal(double) keeps at most fifteen significant digits and
		/// throws OverflowException on NaN, infinity or values out of range.
		/// </summary>
		private class DecimalDoubleOperation: DecimalOperation {
			public DecimalDoubleOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (decimal)left.GetValue() + new decimal((double)right.GetValue());
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (decimal)left.GetValue() - new decimal((double)right.GetValue());
				return result;
			}
			public static DecimalDoubleOperation DecimalDoubleOperationInstance = new DecimalDoubleOperation();
		}

		/// <summary>
		/// Double with decimal: swaps the operands and negates Subtract.
		/// </summary>
		private sealed class DoubleDecimalOperation: DecimalDoubleOperation {
			public DoubleDecimalOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = base.Add(right, left);
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = -(decimal)base.Subtract(right, left);
				return result;
			}
			public static DoubleDecimalOperation DoubleDecimalOperationInstance = new DoubleDecimalOperation();
		}

		/// <summary>
		/// Decimal with string: the right operand's text is parsed as a decimal.
		/// </summary>
		private class DecimalStringOperation: DecimalOperation {
			public DecimalStringOperation() {
			}

			/// <summary>
			/// decimal.Parse uses the current culture; the parsed value is passed to UpdateValue
			/// before it is returned.
			/// </summary>
			private decimal ParseOperand(IListItem operand) {
				try {
					var parsed = decimal.Parse(operand.GetValue().ToString());
					operand.UpdateValue(parsed);
					return parsed;
				} catch (Exception exception) {
					throw new Exception("Parsing error " + exception.Message);
				}
			}

			public override object Add(IListItem left, IListItem right) {
				object result = (decimal)left.GetValue() + ParseOperand(right);
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = (decimal)left.GetValue() - ParseOperand(right);
				return result;
			}
			public static DecimalStringOperation DecimalStringOperationInstance = new DecimalStringOperation();
		}

		/// <summary>
		/// String with decimal: swaps the operands and negates Subtract.
		/// </summary>
		private sealed class StringDecimalOperation: DecimalStringOperation {
			public StringDecimalOperation() {
			}

			public override object Add(IListItem left, IListItem right) {
				object result = base.Add(right, left);
				return result;
			}

			public override object Subtract(IListItem left, IListItem right) {
				object result = -(decimal)base.Subtract(right, left);
				return result;
			}
			public static StringDecimalOperation StringDecimalOperationInstance = new StringDecimalOperation();
		}

		/// <summary>
		/// Decimal with bool: the int cast truncates the difference toward zero, so 2.5m against
		/// false gives 2.
		/// </summary>
		private class DecimalBoolOperation: UnsupportedOperation {
			public DecimalBoolOperation() {
			}

			public override int Compare(IListItem left, IListItem right) {
				var leftNumber = (decimal)left.GetValue();
				var rightNumber = ((bool)right.GetValue()) ? new decimal(1) : new decimal(0);
				var result = (int)(leftNumber - rightNumber);
				return result;
			}
			public static DecimalBoolOperation DecimalBoolOperationInstance = new DecimalBoolOperation();
		}

		/// <summary>
		/// Swaps the operands and negates the decimal-with-bool result.
		/// </summary>
		private sealed class BoolDecimalOperation: DecimalBoolOperation {
			public BoolDecimalOperation() {
			}

			public override int Compare(IListItem left, IListItem right) {
				var result = -(base.Compare(right, left));
				return result;
			}
			public static BoolDecimalOperation BoolDecimalOperationInstance = new BoolDecimalOperation();
		}

		/// <summary>
		/// Fixed set of nine kinds. The private constructor means only the static instances below
		/// exist, and each takes the next ordinal in field order, from Int32 at 0 to Null at 8.
		/// </summary>
		public sealed class TypeKind: IComparable<TypeKind> {
			private TypeKind() {
				// C# runs static field initializers in textual order, so reordering the fields
				// below renumbers the kinds and misaligns the operations table.
				ordinal = nextOrdinal++;
			}

			public int GetOrdinal() {
				var result = ordinal;
				return result;
			}

			/// <summary>
			/// Orders kinds by ordinal, so String (4) against Int32 (0) gives 4.
			/// </summary>
			public int CompareTo(TypeKind other) {
				var result = ordinal - other.ordinal;
				return result;
			}
			private int ordinal = 0;
			private static int nextOrdinal = 0;
			public static TypeKind Int32 = new TypeKind();
			public static TypeKind Int64 = new TypeKind();
			public static TypeKind Single = new TypeKind();
			public static TypeKind Double = new TypeKind();
			public static TypeKind String = new TypeKind();
			public static TypeKind Boolean = new TypeKind();
			public static TypeKind DateTime = new TypeKind();
			public static TypeKind Decimal = new TypeKind();
			public static TypeKind Null = new TypeKind();
		}
	}

	/// <summary>
	/// Concrete value type with no added behavior; Add and Divide build their results as this type.
	/// </summary>
	internal class DataValue: ValueBase, IListItem {
		public DataValue(object value): base(value) {
		}
	}

}
