/*
 * A delegate with the standard event shape that takes System.Data.Common RowUpdatedEventArgs.
 */
using System.Data.Common;
namespace DataProvider {
  internal delegate void RowUpdatedHandler(object sender, RowUpdatedEventArgs e);
}
