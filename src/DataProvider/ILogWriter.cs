/*
 * Declares the same five reporting members as IBlobRowWriter, but neither interface inherits the
 * other.
 */
namespace DataProvider {
	internal interface ILogWriter {
		void ReportCertificate(byte[] encoded, string subject, string issuer, string status, int code, int flags);
		void ReportCertificate(byte[] encoded, string subject, string issuer, string status, bool accepted);
		void ReportEvent(string name, int code, string message, int value);
		void ReportError(int code, string description);
		void ReportMessage(string message);
	}
}
