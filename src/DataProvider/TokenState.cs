// State of the OAuth access token.
namespace DataProvider
{
    public enum TokenState { Unknown, Missing, Valid, Expiring, Expired }
}
