/*
 * Declares IBinaryWriterExtended's six streaming callbacks and IBinaryWriter's two members itself,
 * without inheriting either interface, so the types are not interchangeable.
 */
using System;
namespace DataProvider {
	internal interface IRowSink {
		void ReportStatus(int code, string message);
		void ReportHeader(string name, int index, string value);
		void ReportData(byte[] data, Boolean final);
		void ReportFailure(int code, string message);
		void ReportProgress(int percent, string message);
		void ReportEnd();
		void ReportServerCertificate(byte[] encoded, string subject, string issuer, string status, Boolean[] accept);
		void ReportMessage(string message);
	}
}
