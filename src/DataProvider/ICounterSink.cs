/*
 * Writes a log message tagged with an integer level.
 */
namespace DataProvider {
	internal interface ICounterSink {
		void WriteLog(string message, int level);
	}
}
