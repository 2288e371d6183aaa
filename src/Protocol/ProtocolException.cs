namespace DataProvider
{
	/// <summary>
	/// Exception raised by the protocol with an error code.
	/// </summary>
	internal class ProtocolException : System.Exception
	{
		/// <summary>
		/// The error code.
		/// </summary>
		private int errorCode;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="code">Error code.</param>
		/// <param name="message">Message.</param>
		public ProtocolException(int code, string message) : base(message)
		{
			errorCode = code;
		}
	}
}
