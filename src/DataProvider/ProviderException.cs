// Error raised by the provider: a code (a name such as "ConnectionException"), a message and an optional detail.
using System.Data.Common;

namespace DataProvider
{
    public class ProviderException : DbException
    {
        private readonly string code;
        private readonly string detail;

        public ProviderException(string code, string message) : this(code, message, null) { }

        public ProviderException(string code, string message, string detail) : base(message)
        {
            this.code = code;
            this.detail = detail;
        }

        public string GetCode() { return code; }
        public string GetMessage() { return Message; }
        public string GetErrorMessage() { return Message; }
        public string GetDetail() { return detail ?? Message; }
    }

    internal class ConnectionException : ProviderException
    {
        public ConnectionException(string message) : base("ConnectionException", message) { }
    }
}
