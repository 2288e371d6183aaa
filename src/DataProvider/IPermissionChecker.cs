/*
 * Tests whether a script file holds a named permission.
 */
namespace DataProvider {
	internal interface IPermissionChecker {
		bool HasPermission(ScriptFile file, string permission);
	}
}
