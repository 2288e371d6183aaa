/*
 * Sets a target, sends with a context either asynchronously or not, and returns info.
 */
using System;
namespace DataProvider {
	internal interface IPageRequest {
		void SetTarget(string target);
		void Send(ScriptContext context, Boolean async);
    InfoResult GetInfo(ScriptContext context);
	}
}
