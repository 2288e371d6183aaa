/*
 * A value type that groups six public, mutable column metadata fields.
 */
using System;
namespace DataProvider {
	internal struct ColumnDescriptor2 {
		public string ColumnName;
		public string SourceName;
		public string TypeName;
		public int Size;
		public Type ClrType;
		public string Description;
	}
}
