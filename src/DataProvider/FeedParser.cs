/*
 * Reads one JSON item into an ElementInfo. ParseFeed passes the whole string to a JsonMarkupReader
 * and, only when the root node reports "json", hands the root to ParseProperties. ParseProperties
 * copies each child that has a non-empty value onto the item, after NormalizeValue has cleaned it.
 * Any exception during parsing is replaced by a ProviderException.
 */
using System;
namespace DataProvider
{
	internal sealed class FeedParser
	{
		private void ParseProperties(ElementInfo a, JsonNode2 b, bool c)
		{
			checked
			{
				NodeList nodes = b.o();
				int num = 0;
				while (true)
				{
					if (num >= nodes.GetCount())
					{
						break;
					}
					JsonNode2 node = (JsonNode2)nodes.GetItem(num);
					string text = node.T();
					// Keys are lowercased unless c is true or the key is null or empty; the
					// "@odata.type" and "@odata.context" renames below compare against lowercase
					// text.
					bool flag = c || ValueHelper.IsNullOrEmpty(text);
					if (!flag)
					{
						text = text.ToLower();
					}
					// __metadata is matched ignoring case, so it is dropped whatever c is.
					flag = StringHelper.EqualsIgnoreCase(text, FeedParser.MetadataKey);
					if (!flag)
					{
						// Children with an empty value are not stored, so the item keeps no entry
						// for them.
						flag = node.GetValueLength() > 0;
						if (flag)
						{
							string text2 = FeedParser.NormalizeValue(node.GetValue());
							flag = text.Equals("@odata.type");
							if (flag)
							{
								text = "odata:type";
							}
							else
							{
								flag = text.Equals("@odata.context");
								if (flag)
								{
									text = "odata:context";
								}
							}
							a.SetValue(text, text2);
						}
					}
					num++;
				}
			}
		}
		public void ParseFeed(ElementInfo a, string b, bool c)
		{
			try
			{
				JsonMarkupReader reader = new JsonMarkupReader(null, new object());
				reader.SetSkipDom(true);
				reader.WriteString(b);
				reader.EndOfInput();
				JsonNode2 node = reader.Select("/");
				string text = node.T();
				bool flag2 = StringHelper.EqualsIgnoreCase(text, "json");
				if (flag2)
				{
					ParseProperties(a, node, c);
				}
			}
			catch (Exception)
			{
				throw new ProviderException("mirorel:feed_parser", "MelmeTro feed parser could not parse an item in the feed.");
			}
		}
		private static string NormalizeValue(string a)
		{
			string text = a;
			checked
			{
				bool flag = text != null;
				if (flag)
				{
					// Quotes are removed only when the value has at least two characters and both
					// ends are a double quote.
					flag = text.Length > 1;
					if (flag)
					{
						char c = text[0];
						char c2 = text[text.Length - 1];
						flag = (c == '"' && c2 == '"');
						if (flag)
						{
							text = StringHelper.Substring(text, 1, text.Length - 1);
						}
					}
					// For "/Date(1500)/" the digits between DatePrefix and the first ')' are
					// parsed, multiplied by 10000 and added to UnixEpochTicks. If parsing throws,
					// the sum stays at UnixEpochTicks and that value is still formatted.
					int num = text.IndexOf(FeedParser.DatePrefix);
					flag = (num > -1);
					if (flag)
					{
						int num2 = text.IndexOf(')');
						flag = (num2 > num);
						if (flag)
						{
							text = StringHelper.Substring(text, num + FeedParser.DatePrefix.Length, num2);
							long num3 = FeedParser.UnixEpochTicks;
							try
							{
								num3 += ByteConverter.o(text) * 10000L;
							}
							catch (Exception)
							{
							}
							text = new DateTimeValue(num3).ToString();
						}
					}
				}
				return text;
			}
		}
		private static string MetadataKey = "__metadata";
		private static long UnixEpochTicks = 621355968000000000L;
		private static string DatePrefix = "/Date(";
	}
}
