using System.Data.Common;

namespace System.Data.CData.MySQL {
    /// <summary>
    /// Represents the method that handles the <see cref="RowUpdated"/> events.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A <see cref="RowUpdatedEventArgs"/> that contains the event data. </param>
    public delegate void RowUpdatedEventHandler(object sender, RowUpdatedEventArgs e);
}
