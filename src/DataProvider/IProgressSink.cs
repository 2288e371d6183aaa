/*
 * Reports a message and then a percent, the reverse of the argument order the other sinks use.
 */
namespace DataProvider {
	internal interface IProgressSink {
		void ReportProgress(string message, int percent);
	}
}
