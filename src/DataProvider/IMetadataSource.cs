/*
 * Extends IStreamSource with entries keyed by path and name that can be added, read, set and
 * tested, plus moving, copying, listing files by pattern and resolving a directory.
 */
using System;
namespace DataProvider {
	internal interface IMetadataSource : IStreamSource {
		void AddEntry(string path, string name, string value);
		void Move(string source, string target);
		void Copy(string source, string target);
		FileEntry[] ListFiles(string path, string pattern, string options);
		Boolean Exists(string path, string name);
		string GetEntry(string path, string name);
		string GetDirectory(string path);
		void SetEntry(string path, string name, string value);
	}
}
