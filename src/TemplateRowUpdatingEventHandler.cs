/*
 * An internal delegate that takes a sender and TemplateRowUpdatingEventArgs and returns nothing.
 */
namespace System.Data.CData.MySQL {
  internal delegate void TemplateRowUpdatingEventHandler(object sender, TemplateRowUpdatingEventArgs e);
}
