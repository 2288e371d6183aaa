namespace DataProvider
{
	/// <summary>
	/// The column descriptor.
	/// </summary>
	internal class ColumnDefinition2 : MySqlPacketBase
	{
		/// <summary>
		/// Flag of a NOT NULL column.
		/// </summary>
		private const int NOT_NULL_FLAG = 1;

		/// <summary>
		/// Flag of a primary key column.
		/// </summary>
		private const int PRI_KEY_FLAG = 2;

		/// <summary>
		/// Flag of an unsigned column.
		/// </summary>
		private const int UNSIGNED_FLAG = 32;

		/// <summary>
		/// Flag of a binary column.
		/// </summary>
		private const int BINARY_FLAG = 128;

		/// <summary>
		/// Flag of an auto-increment column.
		/// </summary>
		private const int AUTO_INCREMENT_FLAG = 512;

		/// <summary>
		/// The catalog of the column.
		/// </summary>
		public readonly string Catalog;

		/// <summary>
		/// The database name of the column.
		/// </summary>
		public readonly string Database;

		/// <summary>
		/// The name of the table of the column.
		/// </summary>
		public readonly string Table;

		/// <summary>
		/// The original name of the table of the column.
		/// </summary>
		public readonly string OrgTable;

		/// <summary>
		/// The name of the column.
		/// </summary>
		public readonly string Name;

		/// <summary>
		/// The original name of the column.
		/// </summary>
		public readonly string OrgName;

		/// <summary>
		/// The 2 byte unsigned integer representing the character set.
		/// </summary>
		public readonly short CharacterSet;

		/// <summary>
		/// Maximum length of the field.	
		/// </summary>
		public readonly int ColumnLength;

		/// <summary>
		/// Type of the column.
		/// </summary>
		public readonly int ColumnType;

		/// <summary>
		/// Bit-flags describing the column.
		/// </summary>
		public readonly short Flags;

		/// <summary>
		/// Number of decimal digits.
		/// </summary>
		public readonly byte Decimals;

		/// <summary>
		/// The default value of the column.
		/// </summary>
		public readonly string DefaultValue;

		/// <summary>
		/// The table information that owns the column.
		/// </summary>
		private MySqlTableInfo owner;

		/// <summary>
		/// Construct.
		/// </summary>
		/// <param name="length">Packet length.</param>
		/// <param name="packetNo">Packet number.</param>
		/// <param name="catalog">Catalog name.</param>
		/// <param name="database">Database name.</param>
		/// <param name="table">Table name.</param>
		/// <param name="orgTable">Original table name.</param>
		/// <param name="name">Column name.</param>
		/// <param name="orgName">Original column name.</param>
		/// <param name="charSetNo">Character set number.</param>
		/// <param name="colLen">Column length.</param>
		/// <param name="typ">Column type.</param>
		/// <param name="flags">Column flags.</param>
		/// <param name="decimals">Decimals number.</param>
		/// <param name="defaultValue">Default value.</param>
		public ColumnDefinition2(int length, int packetNo, string catalog, string database, string table, string orgTable,
			string name, string orgName, short charSetNo, int colLen, int typ, short flags, byte decimals, string defaultValue)
		{
			this.Catalog = catalog;
			this.Database = database;
			this.Table = table;
			this.OrgTable = orgTable;
			this.Name = name;
			this.OrgName = orgName;
			this.CharacterSet = charSetNo;
			this.ColumnLength = colLen;
			this.ColumnType = typ;
			this.Flags = flags;
			this.Decimals = decimals;
			this.DefaultValue = defaultValue;
		}

		/// <summary>
		/// Gets the table information of this column.
		/// </summary>
		/// <returns>Table information.</returns>
		public MySqlTableInfo GetOwner()
		{
			MySqlTableInfo fieldType = owner;
			return fieldType;
		}

		/// <summary>
		/// Sets the table information of this column.
		/// </summary>
		/// <param name="type">Table information.</param>
		public void SetOwner(MySqlTableInfo type)
		{
			owner = type;
		}

		/// <summary>
		/// Gets the real column type.
		/// </summary>
		/// <returns>Type.</returns>
		public int MapColumnType()
		{
			int realType = this.ColumnType;
			if (IsUnsigned())
			{
				switch (this.ColumnType)
				{
					case 1:
					case 2:
					case 3:
					case 8:
					case 9:
						return 500 + this.ColumnType;
				}
			}

			if (IsBinary())
			{
				switch (this.ColumnType)
				{
					case 254:
						realType = 600;
						break;
					case 253:
						realType = 601;
						break;
				}
			}
			else if (this.ColumnType == 252)
			{
				realType = 500 + this.ColumnType;
			}

			return realType;
		}

		/// <summary>
		/// Checks whether it is not NULL.
		/// </summary>
		/// <returns>Result.</returns>
		public bool IsNotNull()
		{
			bool result = (Flags & NOT_NULL_FLAG) > 0;
			return result;
		}

		/// <summary>
		/// Checks whether it is unsigned.
		/// </summary>
		/// <returns>Result.</returns>
		public bool IsUnsigned()
		{
			bool result = (Flags & UNSIGNED_FLAG) > 0;
			return result;
		}

		/// <summary>
		/// Checks whether it is a primary key.
		/// </summary>
		/// <returns>Result.</returns>
		public bool IsPrimaryKey()
		{
			bool result = (Flags & PRI_KEY_FLAG) > 0;
			return result;
		}

		/// <summary>
		/// Checks whether it auto-increment enabled.
		/// </summary>
		/// <returns>Result.</returns>
		public bool IsAutoIncrement()
		{
			bool result = (Flags & AUTO_INCREMENT_FLAG) > 0;
			return result;
		}

		/// <summary>
		/// Checks whether it is binary.
		/// </summary>
		/// <returns>Result.</returns>
		public bool IsBinary()
		{
			bool result = (Flags & BINARY_FLAG) > 0;
			return result;
		}
	}
}
