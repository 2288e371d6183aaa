/*
 * Receives one log message as a string, with no level.
 */
namespace DataProvider {
	internal interface ILoggerSink {
		void Log(string message);
	}
}
