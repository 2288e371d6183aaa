/*
 * Exposes one BigNumber modulus; three blob interfaces inherit this member.
 */
namespace DataProvider {
	internal interface IStreamHolder {
		BigNumber GetModulus();
	}
}
