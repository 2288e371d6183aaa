/*
 * Supplies an IBlobHandleSet, the three-value group that IBlobReader and IBlobSource inherit.
 */
namespace DataProvider {
	internal interface IBlobProvider {
		IBlobHandleSet GetParameters();
	}
}
