// Constructor and entry points of XmlEventWriter: an XML document read into the rows of a script's output.
namespace DataProvider
{
	internal partial class XmlEventWriter
	{
		public XmlEventWriter(ISchemaWriter writer, string repeat)
		{
			nodeFactory = writer;
			ElementAliases = new HeaderCollection();
			ContentAliases = new HeaderCollection();
			MappedPaths = new HeaderCollection();
			encapsulatedColumns = new HeaderCollection();
			PendingValues = new TypedHashtable<string, IndexList<string>>();
			RepeatPaths = new TypedHashtable<string, string>();
			ExcludedPaths = new TypedHashtable<string, string>();
			SkipPaths = new TypedHashtable<string, string>();
			Nodes = new ExpressionList<IValueBag>();
			PendingNodes = new ExpressionList<IValueBag>();
			Counters = new ExpressionList<HeaderCollection>();
			CurrentNode = writer.CreateItem();
			CandidateNode = writer.CreateItem();
			currentPath = new SqlTextBuilder();
			contentPath = new SqlTextBuilder();
			repeatPath = new SqlTextBuilder();
			textBuffer = new SqlTextBuilder();
			encapsulationPath = new SqlTextBuilder();
			pathLengths = new IndexList<int>();
			contentLengths = new IndexList<int>();
			repeatLengths = new IndexList<int>();
			wrapperLengths = new IndexList<int>();
			elementText = new TypedHashtable<string, SqlTextBuilder>();
			contentText = new TypedHashtable<string, SqlTextBuilder>();
			rowText = new TypedHashtable<string, SqlTextBuilder>();
			contentMarker = rowMarker = repeatMarker = namespacePrefix = "";
			valueSeparator = ",";
			pathSeparator = '.';
			encapsulationFormat = XmlFormatName;
			wrapRepeats = true;
			string path = (repeat ?? "/").TrimEnd('/');
			if (path.EndsWith("/*")) SkipPaths.Put(path, path);
			else RepeatPaths.Put(path, path);
			valueSource = new MirorelParser(this, null);
		}

		public void MapColumn(string column, string path)
		{
			MappedPaths.Put(path, column);
		}

		public void Read(string xml)
		{
			valueSource.U(xml);
			if (PendingError != null) throw PendingError;
			for (int i = 0; i < Nodes.GetCount(); i++)
			{
				IValueBag row = nodeFactory.GetResultItem();
				ValueHelper.K(Nodes.GetItem(i), row, false);
				NodeEnumerator keys = PendingValues.GetKeys();
				while (keys.MoveNext())
				{
					string key = (string)keys.GetCurrent();
					foreach (string value in PendingValues.Get(key)) row.Add(key, value);
				}
				nodeFactory.Flush();
			}
		}
	}
}
