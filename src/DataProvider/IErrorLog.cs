/*
 * Logs an error given as an exception, a message, or a source with a message.
 */
using System;
namespace DataProvider {
	internal interface IErrorLog {
		void LogError(Exception error);
		void LogError(string message);
		void LogError(string source, string message);
	}
}
