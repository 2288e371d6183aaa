/*
 * Token callbacks for a current value, an end token, an indexed value, an unknown token and a
 * general token.
 */
namespace DataProvider {
	internal interface IStringSink {
		void SetCurrentValue(string value);
		void ProcessEndToken(string token);
		void OnIndexValue(int index, string value);
		void OnUnknownToken(string token);
		void HandleToken(string token);
	}
}
