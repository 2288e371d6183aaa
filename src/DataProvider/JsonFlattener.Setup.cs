// Constructor and entry points of JsonFlattener: a JSON document read into the rows of a script's output.
using System;
namespace DataProvider
{
	internal partial class JsonFlattener
	{
		public JsonFlattener(ISchemaWriter writer, string repeatPath, string mode)
		{
			recordWriter = writer;
			pushMode = StringHelper.EqualsIgnoreCase(mode, PushDelimitedMode) ? DelimitedPush : StringHelper.EqualsIgnoreCase(mode, PushIndexedMode) ? IndexedPush : EachEntryPush;
			pathToKey = new HeaderCollection();
			keyToPath = new HeaderCollection();
			namePaths = new HeaderCollection();
			rawPaths = new HeaderCollection();
			pendingValues = new TypedHashtable<string, IndexList<string>>();
			constantValues = new TypedHashtable<string, string>();
			leafPaths = new TypedHashtable<string, string>();
			repeatPaths = new TypedHashtable<string, string>();
			textByPath = new TypedHashtable<string, SqlTextBuilder>();
			attrByPath = new TypedHashtable<string, SqlTextBuilder>();
			arrayTextByPath = new TypedHashtable<string, SqlTextBuilder>();
			seenNames = new TypedHashtable<string, bool>();
			rootWriters = new ExpressionList<IValueBag>();
			pendingWriters = new ExpressionList<IValueBag>();
			currentWriter = writer.CreateItem();
			altWriter = writer.CreateItem();
			currentValue = new SqlTextBuilder();
			currentPath = new SqlTextBuilder();
			currentKeyPath = new SqlTextBuilder();
			currentIndexPath = new SqlTextBuilder();
			indexBuffer = new SqlTextBuilder();
			rowPathBuffer = new SqlTextBuilder();
			pathLengths = new IndexList<int>();
			keyLengths = new IndexList<int>();
			indexLengths = new IndexList<int>();
			delimiter = ",";
			separator = '.';
			rawFormat = JsonFormat;
			rootName = "";
			rootPath = arrayPath = repeatedPath = previousContainer = previousToken = repeatToken = "";
			topLevel = true;
			preferAttributes = true;
			valueIsNull = true;
			rawDepth = itemLimit = limitDepth = repeatDepth = previousCount = -1;
			batchSize = 1;
			string path = (repeatPath ?? "/json").TrimEnd('/');
			if (path.EndsWith("/*")) repeatPaths.Put(path, path);
			else constantValues.Put(path, path);
			pathTracker = new JsonMarkupReader(this, null);
			pathTracker.SetArrayMode(true);
		}

		public void MapColumn(string column, string path)
		{
			namePaths.Put(path.TrimEnd('/'), column);
		}

		public void MapRaw(string column, string path, string format)
		{
			rawPaths.Put(path.TrimEnd('/'), column);
			rawFormat = StringHelper.EqualsIgnoreCase(format, XmlFormat) ? XmlFormat : JsonFormat;
		}

		public void Read(string json)
		{
			pathTracker.WriteString(json);
			if (pendingError != null) throw pendingError;
			pathTracker.EndOfInput();
		}
	}
}
