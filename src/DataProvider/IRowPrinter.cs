/*
 * Accepts one ElementNode through SetOtherwise and has no other members.
 */
namespace DataProvider {
	internal interface IRowPrinter {
		void SetOtherwise(ElementNode node);
	}
}
