/*
 * Extends IBinaryWriter with eleven reporting callbacks for status, headers, failures, codes,
 * progress, info, resets, cookies, status lines, lengths and data chunks. Every callback returns
 * void, so the receiver can pass anything back only by writing into an array argument such as the
 * cancel flags.
 */
using System;
namespace DataProvider {
	internal interface IBinaryDataWriter : IBinaryWriter {
		void ReportStatus(int code, string message);
		void ReportHeader(string name, int index, string value);
		void ReportFailure(int code, string message);
		void ReportCode(int code);
		void ReportProgress(int percent, string message);
    void ReportInfo(string name, string value);
    void ReportReset(string reason, Boolean[] cancel);
    void ReportCookie(string name, string value, string expires, string domain, string path, Boolean secure);
		void ReportStatusLine(string version, int code, string description);
		void ReportLength(int length);
		/// <summary>
		/// A chunk is described by a direction code, a 64-bit position and a length next to its
		/// bytes.
		/// </summary>
		void ReportData(int direction, long position, int length, byte[] data);
	}
}
