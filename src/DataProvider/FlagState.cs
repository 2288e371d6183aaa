/*
 * Holds one mutable boolean flag, which starts false.
 */
namespace DataProvider
{
	internal sealed class FlagState
	{
		/// <summary>
		/// Writable by any code in this assembly.
		/// </summary>
		public bool Active = false;
		public FlagState()
		{
		}
	}
}
