/*
 * Paging state as get/set pairs for cursor, page size, offset, total, has-more and endpoint, plus
 * first-page and last-page queries that have no setters.
 */
using System;
namespace DataProvider {
	internal interface IPagingState {
		void SetCursor(string cursor);
		string GetCursor();
		void SetPageSize(int size);
		int GetPageSize();
		void SetOffset(int offset);
		int GetOffset();
		void SetTotal(int total);
		int GetTotal();
		void SetHasMore(Boolean hasMore);
		Boolean GetHasMore();
		Boolean IsFirstPage();
		Boolean IsLastPage();
		void SetEndpoint(EndpointInfo endpoint);
		EndpointInfo GetEndpoint();
	}
}
