using System;
using System.Data;
using System.Data.Common;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Reflection;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using DataProvider;

namespace System.Data.CData.MySQL
{
	[ToolboxItem ("System.Data.CData.MySQL.MySQLDataAdapterToolboxItem, System.Data.CData.MySQL.Designer, Version=16.0.0.40, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf")]
	[Designer ("System.Data.CData.MySQL.MySQLDataAdapterDesigner, System.Data.CData.MySQL.Designer, Version=16.0.0.40, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf")]
	public class MySQLDataAdapter : BatchingDataAdapter, IDbDataAdapter, IDataAdapter
	{
		private static readonly object EventRowUpdated = new object();
		private static readonly object EventRowUpdating = new object();
		private MySQLCommand selectCommand;
		private MySQLCommand insertCommand;
		private MySQLCommand updateCommand;
		private MySQLCommand deleteCommand;

		[ParenthesizePropertyName (true)]
		[Editor (typeof (AboutMySQLConnectionTypeEditor), typeof (UITypeEditor))]
		[Description ("Information about the component. Click to visit the product web page.")]
		[DefaultValue ("CData ADO.NET Provider for MySQL 2016 - www.provider.example")]
		public string About
		{
			get { return ("CData ADO.NET Provider for MySQL 2016 [Build 6012]"); }
			set { /* NoOp for Design Time Assembly Load */ }
		}

		public MySQLDataAdapter()
		{
		}

		public MySQLDataAdapter(MySQLCommand command)
		{
			this.selectCommand = command;
		}

		public MySQLDataAdapter(String commandText, MySQLConnection connection)
		{
			this.selectCommand = new MySQLCommand(commandText, connection);
		}

		public MySQLDataAdapter(String commandText, String connectionString)
		{
			this.selectCommand = new MySQLCommand(commandText, new MySQLConnection(connectionString));
		}

		#region MySQL Specific
		/// <summary>Gets or sets an SQL statement used to select rows in the data source.</summary>
		/// <remarks>During the Fill operation, the command is executed to select rows from the data source into the DataSet.  If the command returns no rows, no tables are added to the DataSet, and no exception is raised. </remarks>
		public MySQLCommand SelectCommand
		{
			get { return (this.selectCommand); }
			set { this.selectCommand = value; }
		}

		IDbCommand IDbDataAdapter.SelectCommand
		{
			get { return (this.selectCommand); }
			set { this.selectCommand = (MySQLCommand)value; }
		}
		#endregion

		#region MySQL Specific
		/// <summary>Gets or sets an SQL statement used to insert new rows into the data source.</summary>
		/// <remarks>When this command is set it is necessary to set the SourceColumn for each parameter.</remarks>
		public MySQLCommand InsertCommand
		{
			get { return (this.insertCommand); }
			set { this.insertCommand = value; }
		}

		IDbCommand IDbDataAdapter.InsertCommand
		{
			get { return (this.insertCommand); }
			set { this.insertCommand = (MySQLCommand)value; }
		}
		#endregion

		#region MySQL Specific
		/// <summary>Gets or sets an SQL statement used to update rows in the data source.</summary>
		/// <remarks>When this command is set it is necessary to set the SourceColumn for each parameter.</remarks>
		public MySQLCommand UpdateCommand
		{
			get { return (this.updateCommand); }
			set { this.updateCommand = value; }
		}

		IDbCommand IDbDataAdapter.UpdateCommand
		{
			get { return (this.updateCommand); }
			set { this.updateCommand = (MySQLCommand)value; }
		}
		#endregion

		#region MySQL Specific
		/// <summary>Gets or sets an SQL statement used to delete rows in the data source.</summary>
		/// <remarks>When this command is set it is necessary to set the SourceColumn for each parameter.</remarks>
		public MySQLCommand DeleteCommand
		{
			get { return (this.deleteCommand); }
			set { this.deleteCommand = value; }
		}

		IDbCommand IDbDataAdapter.DeleteCommand
		{
			get { return (this.deleteCommand); }
			set { this.deleteCommand = (MySQLCommand)value; }
		}
		#endregion

		#region MySQL Specific
		/// <summary>Creation method for RowUpdatedEventArgs subclasses for updated events</summary>
		protected override RowUpdatedEventArgs CreateRowUpdatedEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
		{
			return (new TemplateRowUpdatedEventArgs(dataRow, command, statementType, tableMapping));
		}

		/// <summary>Creation method for RowUpdatingEventArgs subclasses for updating events</summary>
		protected override RowUpdatingEventArgs CreateRowUpdatingEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
		{
			return (new TemplateRowUpdatingEventArgs(dataRow, command, statementType, tableMapping));
		}

		/// <summary>This event is raised before the Update is performed for every row.</summary>
		/// <remarks>When an individual row is updated, this event is raised before row update with an instance of a TemplateRowUpdatingEventArgs</remarks>
		public event RowUpdatingEventHandler RowUpdating
		{
			add { Events.AddHandler(EventRowUpdating, value); }
			remove { Events.RemoveHandler(EventRowUpdating, value); }
		}

		/// <summary>This event is raised after the Update has been performed for every row.</summary>
		/// <remarks>When an individual row is updated, this event is raised after row update with an instance of a TemplateRowUpdatedEventArgs.</remarks>
		public event RowUpdatedEventHandler RowUpdated
		{
			add { Events.AddHandler(EventRowUpdated, value); }
			remove { Events.RemoveHandler(EventRowUpdated, value); }
		}

		/// <summary>This method raises the RowUpdatingEvent event.</summary>
		protected override void OnRowUpdating(RowUpdatingEventArgs value)
		{
			RowUpdatingEventHandler handler = (RowUpdatingEventHandler)Events[EventRowUpdating];
			if ((null != handler) && (null != value))
			{
				handler(this, value);
			}
		}

		/// <summary>This method raises the RowUpdatedEvent event.</summary>
		protected override void OnRowUpdated(RowUpdatedEventArgs value)
		{
			RowUpdatedEventHandler handler = (RowUpdatedEventHandler)Events[EventRowUpdated];
			if ((null != handler) && (null != value))
			{
				handler(this, value);
			}
		}
		#endregion

		#region MySQL Specific
		protected override ProviderConnection GetConnection()
		{
			if ((null != this.selectCommand) && (null != this.selectCommand.Connection))
			{
				return (this.selectCommand.Connection);
			}
			else if ((null != this.insertCommand) && (null != this.insertCommand.Connection))
			{
				return (this.insertCommand.Connection);
			}
			else if ((null != this.updateCommand) && (null != this.updateCommand.Connection))
			{
				return (this.updateCommand.Connection);
			}
			else if ((null != this.deleteCommand) && (null != this.deleteCommand.Connection))
			{
				return (this.deleteCommand.Connection);
			}

			return (null);
		}
		#endregion
	}
}
