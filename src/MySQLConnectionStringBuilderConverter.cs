/*
 * A type converter that treats property values as plain strings in both directions. It also offers
 * a drop-down of allowed values, taken from a CandidateValueAttribute on the property being
 * edited.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Resources;
using System.Globalization;
using System.Security.Permissions;

namespace System.Data.CData.MySQL
{
	public class MySQLConnectionStringBuilderConverter : TypeConverter
	{
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destType)
		{
			return (true);
		}

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type srcType)
		{
			return (true);
		}

		public override object ConvertTo(ITypeDescriptorContext context, global::System.Globalization.CultureInfo culture, object value, Type destType)
		{
			// The as-cast does no conversion, so any non-string value converts to null.
			return (value as string);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, global::System.Globalization.CultureInfo culture, object value)
		{
			return (value as string);
		}

		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return (true);
		}

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			// The attribute text is split on commas without trimming, so "a, b" yields "a" and "
			// b"; a property without the attribute falls back to the base behaviour.
			if (context.PropertyDescriptor.Attributes[typeof(CandidateValueAttribute)] is CandidateValueAttribute attribute)
			{
				return (new StandardValuesCollection(attribute.Value.Split(',')));
			}

			return (base.GetStandardValues(context));
		}
	}
}
