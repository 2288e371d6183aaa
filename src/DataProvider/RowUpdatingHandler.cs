/*
 * A delegate with the standard event shape that takes System.Data.Common RowUpdatingEventArgs.
 */
using System.Data.Common;
namespace DataProvider {
  internal delegate void RowUpdatingHandler(object sender, RowUpdatingEventArgs e);
}
