/*
 * A sink for certificates, errors, named events and messages; the two certificate overloads differ
 * only in taking either two integer codes or an accepted flag.
 */
using System;
namespace DataProvider {
	internal interface IBlobRowWriter {
		void ReportCertificate(byte[] encoded, string subject, string issuer, string status, int code, int flags);
		void ReportCertificate(byte[] encoded, string subject, string issuer, string status, Boolean accepted);
		void ReportError(int code, string description);
		void ReportEvent(string name, int code, string message, int value);
		void ReportMessage(string message);
	}
}
