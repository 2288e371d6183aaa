/*
 * Extends IBinaryWriter with streaming callbacks: status, headers, data chunks flagged as final,
 * failures, progress and an end signal.
 */
namespace DataProvider {
	internal interface IBinaryWriterExtended : IBinaryWriter {
		void ReportStatus(int code, string message);
    void ReportHeader(string name, int index, string value);
    void ReportData(byte[] data, bool final);
		void ReportFailure(int code, string message);
		void ReportProgress(int percent, string message);
		void ReportEnd();
	}
}
