/*
 * Receives XML-like parse events: content, text, element start and end with an empty flag, empty
 * elements with namespaces, attributes, comments, processing nodes, entities and namespace
 * prefixes. Several parameter lists match IFileWriter callbacks under different names.
 */
namespace DataProvider {
	internal interface IStringWriter {
		void SetContent(string content);
		void OnTextNode(string text);
		void OnElementEnd(string ns, string element, string qualifiedName, bool isEmpty);
		void OnElementNode(string text);
		void OnAttributeNode(int code, string text);
		void OnEmptyElement(string element, string[] namespaces);
		void OnCommentNode(string text);
		void OnProcessingNode(string text);
		void OnEntityNode(string text);
		void OnNamespaceNode(string prefix, string uri);
		void OnElementStart(string ns, string element, string qualifiedName, bool isEmpty);
		void OnAttributeValue(string name, string value);
	}
}
