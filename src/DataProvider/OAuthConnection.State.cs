// The other half of OAuthConnection: its constructor and state (settings file path, re-entry guard, lock objects).
namespace DataProvider
{
    internal partial class OAuthConnection
    {
        private string settingsPath = "";
        private bool suppressErrors = true;
        private bool isCheckingOAuth = false;
        private static readonly object sleepGate;
        private static readonly object tokenLock;

        public OAuthConnection(EvdeFen.Sql.IDataAccess inner) : base(inner)
        {
        }
    }
}
