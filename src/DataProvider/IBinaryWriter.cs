/*
 * A base reporting contract with a text message and a server certificate that comes with a
 * writable accept array.
 */
namespace DataProvider {
	internal interface IBinaryWriter {
		void ReportMessage(string message);
    void ReportServerCertificate(byte[] encoded, string subject, string issuer, string status, bool[] accept);
	}
}
