using System.Data.Common;

namespace System.Data.CData.MySQL {
    /// <summary>
    /// Represents the method that will handle the <see cref="RowUpdating"/> event.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A <see cref="RowUpdatingEventArgs"/> that contains the event data. </param>
    public delegate void RowUpdatingEventHandler(object sender, RowUpdatingEventArgs e);
}
