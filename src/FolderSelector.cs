/*
 * A property-grid editor that shows a modal folder browser and returns the selected directory
 * path.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;

namespace System.Data.CData.MySQL
{
	public class FolderSelector : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return (UITypeEditorEditStyle.Modal);
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			FolderBrowserDialog d = new FolderBrowserDialog();
			if (d.ShowDialog() == DialogResult.OK)
			{
				return (d.SelectedPath);
			}

			// Any result other than OK, such as Cancel, leaves the property value as it was.
			return (value);
		}
	}
}
