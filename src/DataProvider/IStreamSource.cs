/*
 * File-system style access: it opens input or output streams with an encoding and a binary or
 * append flag, and renames, deletes, creates directories, resolves paths and reads lengths.
 */
using System;
namespace DataProvider {
	internal interface IStreamSource {
		System.IO.Stream OpenInputStream(string path, string encoding, Boolean binary);
		System.IO.Stream OpenOutputStream(string path, string encoding, Boolean append);
		void Rename(string source, string target);
		void Delete(string path);
		void CreateDirectory(string path);
		string ResolvePath(string path);
		long GetLength(string path);
	}
}
