/*
 * Produces a string from two string arrays and returns a description of itself.
 */
namespace DataProvider {
	internal interface IJoinBuilder {
		string Invoke(string[] left, string[] right);
		string GetDescription();
	}
}
