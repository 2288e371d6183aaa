/*
 * A property-grid editor that opens a modal file dialog and returns the chosen path, or the
 * unchanged value when the dialog is cancelled.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;

namespace System.Data.CData.MySQL
{
	public class FileSelector : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return (UITypeEditorEditStyle.Modal);
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			OpenFileDialog d = new OpenFileDialog();
			// Lets the user pick or type the path of a file that does not exist yet.
			d.CheckFileExists = false;
			if (d.ShowDialog() == DialogResult.OK)
			{
				return (d.FileName);
			}

			return (value);
		}
	}
}
