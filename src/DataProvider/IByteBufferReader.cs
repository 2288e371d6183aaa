/*
 * A two-way byte channel with reads, two write overloads, error reporting, blocking control,
 * flushing and closing.
 */
using System;
namespace DataProvider {
	internal interface IByteBufferReader {
		int Read(byte[] buffer, int offset, int count);
		void Write(byte[] data, int offset, int count, int flags, int timeout);
		void Write(byte[] data);
		void ReportError(ExceptionText error);
		void Close();
		void SetBlocking(Boolean enabled);
		void Flush();
	}
}
