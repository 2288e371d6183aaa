using System;

namespace DataProvider
{
	/// <summary>
	/// Buffer of the field slots of a row.
	/// </summary>
	internal class RowBuffer
	{
		/// <summary>
		/// Byte buffer.
		/// </summary>
		public byte[] Bytes;

		/// <summary>
		/// The field slots.
		/// </summary>
		public MySqlFieldSlot[] Items;

		/// <summary>
		/// Allocates the given number of field slots.
		/// </summary>
		/// <param name="length">Number of slots.</param>
		public void Allocate(int length)
		{
			Items = new MySqlFieldSlot[length];
			// Each slot gets its own instance, so Items never holds null entries after this.
			for (int i = 0; i < length; i++)
			{
				Items[i] = new MySqlFieldSlot();
			}
		}

		/// <summary>
		/// Releases the field slots.
		/// </summary>
		public void Reset()
		{
			// After this IsUnset is true. Allocate(0) leaves an empty array, for which IsUnset
			// stays false.
			Items = null;
		}

		/// <summary>
		/// Checks whether no field slots are allocated.
		/// </summary>
		/// <returns>True if no slots are allocated.</returns>
		public bool IsUnset()
		{
			bool b = Items == null ? true : false;
			return b;
		}
	}
}
