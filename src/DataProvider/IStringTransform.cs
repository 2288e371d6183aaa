/*
 * Maps a key and text to a localized string.
 */
namespace DataProvider {
	internal interface IStringTransform {
		string Localize(string key, string text);
	}
}
