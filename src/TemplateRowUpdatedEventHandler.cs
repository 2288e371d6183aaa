/*
 * An internal delegate that takes a sender and TemplateRowUpdatedEventArgs and returns nothing.
 */
namespace System.Data.CData.MySQL {
  internal delegate void TemplateRowUpdatedEventHandler(object sender, TemplateRowUpdatedEventArgs e);
}
