/*
 * Describes one stored metadata field by name, ordinal position, type name and maximum size, with
 * the short constructor defaulting to "string" and 2000.
 */
namespace DataProvider
{
	internal class FieldDescriptor
	{
		public readonly string Name;
		public readonly int Ordinal;
		public readonly string TypeName;
		public readonly int MaxSize;
		public FieldDescriptor(string name, int ordinal) : base()
		{
			Name = name;
			this.Ordinal = ordinal;
			TypeName = "string";
			MaxSize = 2000;
		}
		public FieldDescriptor(string name, int ordinal, string typeName, int maxSize) : base()
		{
			Name = name;
			this.Ordinal = ordinal;
			TypeName = typeName;
			MaxSize = maxSize;
		}
	}
}
