/*
 * The same twelve document callbacks as IConfigWriter, declared as a separate type, so an object
 * must implement both to be used through either one. They cover declaration, document boundaries,
 * elements, namespaces, comments, CDATA, entities, text and bytes.
 */
using System;
namespace DataProvider {
	internal interface IFileWriter {
		void WriteBytes(byte[] data);
		void OnXmlDeclaration(string text);
		void RecordElementContent(string ns, string element, string qualifiedName, Boolean isEmpty);
		void OnCommentText(string text);
		void OnTextEntity(int code, string text);
		void OnNamespaceDeclaration(string element, string[] namespaces);
		void OnEndDocument(string text);
		void OnStartDocument(string text);
		void OnCDataSection(string text);
		void AppendText(string name, string text);
		void MarkIgnoredElement(string ns, string element, string qualifiedName, Boolean isEmpty);
		void OnEntity(string name, string value);
	}
}
