using System;
using System.Text;

namespace DataProvider
{
	/// <summary>
	/// Byte buffer utilities.
	/// </summary>
	internal class TextEncoding
	{
		/// <summary>
		/// Header collection.
		/// </summary>
		private static HeaderCollection headers = null;

		/// <summary>
		/// Retrives the byte array from the given string.
		/// </summary>
		/// <param name="str">String.</param>
		/// <param name="enc">Encoding.</param>
		/// <returns>Byte array.</returns>
		public static byte[] GetBytes2(string str, string enc)
		{
			byte[] result;

			if (str == null)
			{
				result = null;
			}
			else
			{
				try
				{
					result = System.Text.Encoding.GetEncoding(enc).GetBytes(str);
				}
				catch (Exception e)
				{
					throw new ProviderException("getBytes", MySqlErrorInfo.GetExceptionMessage(e));
				}
			}

			return result;
		}

		/// <summary>
		/// Gets the string from a byte array.
		/// </summary>
		/// <param name="bytes">Byte array.</param>
		/// <param name="enc">Encoding.</param>
		/// <returns>String.</returns>
		public static string GetString2(byte[] bytes, string enc)
		{
			string result;

			if (bytes == null)
			{
				result = null;
			}
			else
			{
				result = DecodeString(bytes, 0, bytes.Length, enc);
			}

			return result;
		}

		/// <summary>
		/// Gets the string from a byte array.
		/// </summary>
		/// <param name="bytes">Byte array.</param>
		/// <param name="index">index.</param>
		/// <param name="len">Length.</param>
		/// <param name="enc">Encoding.</param>
		/// <returns>String.</returns>
		public static string DecodeString(byte[] bytes, int index, int len, string enc)
		{
			string result;

			if (bytes == null)
			{
				result = null;
			}
			else
			{
				try
				{
					result = System.Text.Encoding.GetEncoding(enc).GetString(bytes, index, len);
				}
				catch (Exception e)
				{
					throw new ProviderException("getString", MySqlErrorInfo.GetExceptionMessage(e));
				}
			}

			return result;
		}
	}
}
