/*
 * An expandable converter that lists an object's properties in a fixed, grouped order, unless the
 * hosting property grid is set to alphabetical sorting.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Resources;

namespace System.Data.CData.MySQL
{
	public class MySQLConnectionStringBuilderPropertySorter : ExpandableObjectConverter
	{
		public override bool GetPropertiesSupported(ITypeDescriptorContext context)
		{
			return (true);
		}

		public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
		{
			PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(value, attributes);
			// Alphabetical order is kept only when the editor service is a Control whose parent is
			// a PropertyGrid sorted alphabetically; in any other host the fixed order below
			// applies.
			if (context.GetService(typeof(IWindowsFormsEditorService)) is Control control && control.Parent is PropertyGrid)
			{
				if (((PropertyGrid)control.Parent).PropertySort == PropertySort.Alphabetical)
				{
					return (properties);
				}
			}

			// The names listed here come first, in this order, grouped as connection, database,
			// caching, logging, miscellaneous and schema settings; properties that are not named
			// follow in alphabetical order.
			return (properties.Sort(new string[] {
				"Server",
				"Port",
				"User",
				"Password",
				"IntegratedSecurity",

				"Database",

				"AutoCache",
				"CacheConnection",
				"CacheLocation",
				"CacheMetadata",
				"CacheProvider",
				"Offline",
				"QueryCache",

				"Logfile",
				"MaxLogFileSize",
				"Verbosity",

				"Other",
				"PseudoColumns",
				"QueryPassthrough",
				"Readonly",
				"RTK",
				"SupportEnhancedSQL",

				"Location",
				"Tables"
			}));
		}
	}
}
