/*
 * An enumerable set of IValueBag rows with a cursor: move to an index, get the current or next
 * row, reset, and read or set position, page size and maximum rows. It also binds to a schema
 * writer, records an error and reports whether it is closed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EvdeFen.Sql;
namespace DataProvider {
	internal interface IRowCollection : IEnumerable<IValueBag>, IEnumerable {
		Boolean HasRows();
		bool MoveTo(int index);
		IValueBag GetCurrent();
    void Bind(ISchemaWriter writer);
    void Reset();
    void SetError(ProviderException error);
    IValueBag Next();
    bool IsClosed();
    int GetPosition();
    void SetPosition(int position);
    int GetPageSize();
    void SetPageSize(int size);
    int GetMaxRows();
    void SetMaxRows(int count);
  }
}
