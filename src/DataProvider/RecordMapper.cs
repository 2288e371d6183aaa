/*
 * Base class for mappers that turn metadata objects into ordered value lists and back again.
 * Subclasses override GetFields, ToRecord and FromRecord, whose defaults here return null. The
 * protected helpers read typed values from the session's current row and convert an extra-info
 * HeaderCollection to and from an XML string.
 */
using System;
using CData;
namespace DataProvider
{
	/// <summary>
	/// Metadata converter. 
	/// </summary>
	internal abstract class RecordMapper
	{
		public virtual FieldDescriptor[] GetFields()
		{
			return null;
		}
		public virtual NodeList ToRecord(object item)
		{
			return null;
		}
		public virtual object FromRecord(DatabaseSession session)
		{
			return null;
		}
		protected internal object ReadValue(DatabaseSession session, int ordinal)
		{
			Object result = session.GetValue(ordinal);
			// DBNull is folded into null so that callers test a single absent case before applying
			// their default.
			if (result == null || result == System.DBNull.Value)
			{
				result = null;
			}
			
			return result;
		}
		protected internal int ReadInt(DatabaseSession session, int ordinal, int defaultValue)
		{
			Object value = ReadValue(session, ordinal);
			if (value == null)
			{
				return defaultValue;
			}
			else
			{
				// A present value must be a string, or the cast throws. The default is also passed
				// to ParseInt.
				return ValueHelper.ParseInt((String) value, defaultValue);
			}
			
		}
		protected internal bool ReadBool(DatabaseSession session, int ordinal, bool defaultValue)
		{
			Object value = ReadValue(session, ordinal);
			if (value == null)
			{
				return defaultValue;
			}
			else
			{
				return ValueHelper.ParseBool((String) value, defaultValue);
			}
			
		}
		protected internal String ReadString(DatabaseSession session, int ordinal, String defaultValue)
		{
			Object value = ReadValue(session, ordinal);
			if (value == null)
			{
				return defaultValue;
			}
			else
			{
				// Unlike the int and bool readers, a present string is returned unparsed, so an
				// empty string stays empty rather than becoming the default.
				return (String) value;
			}
			
		}
		protected internal HeaderCollection ParseExtraInfo(String xml)
		{
			if (!ValueHelper.IsEmpty(xml))
			{
				InfoXmlWriter writer = new InfoXmlWriter();
				// This names the Info element path that SerializeExtraInfo writes, so the writer
				// handles exactly those elements.
				writer.AddIgnoredElement("/Root/Info");
				writer.TryWriteXml(xml);
				return writer.GetDocument();
			}
			
			return null;
		}
		protected internal String SerializeExtraInfo(HeaderCollection info)
		{
			if (info != null)
			{
				SqlTextBuilder builder = new SqlTextBuilder();
				builder.Append("<Root>");
				// Keys and values must be strings for the casts to succeed. Both are XML-encoded:
				// one entry a=1 gives <Root><Info name="a">1</Info></Root>. An empty collection
				// gives <Root></Root>, which is not empty text, so ParseExtraInfo parses it rather
				// than returning null.
				for (NodeEnumerator keys = info.GetKeys(); keys.HasNext(); )
				{
					String name = (String) keys.Next();
					String value = (String) info.Get(name);
					builder.Append("<Info name=\"").Append(ValueHelper.EncodeXml(name)).Append("\">");
					builder.Append(ValueHelper.EncodeXml(value));
					builder.Append("</Info>");
				}
				
				builder.Append("</Root>");
				return builder.ToString();
			}
			
			return null;
		}
	}
}
