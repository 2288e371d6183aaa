/*
 * A property attribute that carries one integer, NamedInt, which is set by name in the attribute
 * usage and is zero when not set.
 */
using System;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace System.Data.CData.MySQL
{
	[AttributeUsage (AttributeTargets.Property, Inherited=false, AllowMultiple=false)]
	public sealed class MyBrowsableAttribute : Attribute
	{
		private int namedInt;

		public MyBrowsableAttribute()
		{
		}

		public int NamedInt
		{
			get { return namedInt; }
			set { namedInt = value; }
		}
	}
}
