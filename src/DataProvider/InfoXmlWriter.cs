/*
 * Collects name and text pairs from XML elements into a HeaderCollection, working on top of
 * BufferedXmlWriter. MarkIgnoredElement captures an element's name attribute, and
 * RecordElementContent then stores the element's text under that name. GetDocument returns the
 * live collection itself.
 */
using CData;
namespace DataProvider
{
	internal sealed class InfoXmlWriter : BufferedXmlWriter
	{
		private string currentName = null;
		private HeaderCollection info = new HeaderCollection();
		public HeaderCollection GetDocument()
		{
			HeaderCollection result = info;
			return result;
		}
		public override void MarkIgnoredElement(string namespaceUri, string localName, string qualifiedName, bool isEmpty)
		{
			// Resetting the name first means an element without a usable name attribute never
			// reuses the previous element's name.
			currentName = null;
			base.MarkIgnoredElement(namespaceUri, localName, qualifiedName, isEmpty);
			if (isRecording && base.xmlWriter.GetAttributeCount() > 0)
			{
				string attributeName = base.xmlWriter.GetAttributeName(0);
				// Only the first attribute is checked, compared case-insensitively, so a name
				// attribute placed after another attribute is not picked up.
				if (attributeName != null && StringHelper.EqualsIgnoreCase(attributeName, "name"))
				{
					currentName = base.xmlWriter.GetAttributeValue(0);
				}
				
			}
			
		}
		public override void RecordElementContent(string namespaceUri, string localName, string qualifiedName, bool isEmpty)
		{
			if (isRecording && currentName != null)
			{
				// Entries with an empty name or no content are skipped. If a name is already
				// stored, its first value is kept and the later duplicate is dropped.
				if (!(ValueHelper.IsEmpty(currentName) || content == null || info.ContainsKey(currentName)))
				{
					info.Put(currentName, content.ToString());
				}
				
			}
			
			base.RecordElementContent(namespaceUri, localName, qualifiedName, isEmpty);
		}
		public InfoXmlWriter() : base()
		{
		}
	}
}
