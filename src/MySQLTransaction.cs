/*
 * Tracks one pending transaction on a MySQLConnection and passes Commit or Rollback to that
 * connection. A flag keeps it pending until the first finish; any later finish throws, and
 * disposing while still pending rolls back.
 */
using System;
using System.Data;
using System.Data.Common;
using DataProvider;

namespace System.Data.CData.MySQL
{
	public class MySQLTransaction : DbTransaction
	{
		private MySQLConnection connection;
		private bool open;
		private IsolationLevel isolationLevel;

		/// <summary>
		/// The isolation level defaults to ReadCommitted.
		/// </summary>
		public MySQLTransaction(MySQLConnection connection)
			: this (connection, IsolationLevel.ReadCommitted)
		{
		}

		public MySQLTransaction(MySQLConnection connection, IsolationLevel isolationLevel)
		{
			this.connection = connection;
			open = true;
			this.isolationLevel = isolationLevel;
		}

		public override IsolationLevel IsolationLevel
		{
			get { return (isolationLevel); }
		}

		public override void Commit()
		{
			if (!open)
			{
				throw new InvalidOperationException(ErrorFactory3.Format ("Transaction has already been committed or is not pending"));
			}

			// With a null connection, Commit only marks the transaction finished.
			if (connection != null)
			{
				connection.CommitTransaction();
			}

			// If CommitTransaction throws, this line is skipped, so the transaction stays pending
			// and can still be rolled back or disposed.
			open = false;
		}

		public override void Rollback()
		{
			if (!open)
			{
				throw new InvalidOperationException(ErrorFactory3.Format ("Transaction has already been committed or is not pending"));
			}

			if (connection != null)
			{
				connection.RollbackTransaction();
			}

			open = false;
		}

		protected override DbConnection DbConnection
		{
			get { return (connection); }
		}

		public MySQLConnection Connection
		{
			get { return (connection); }
		}

		protected override void Dispose(bool disposing)
		{
			// When disposing is false, no rollback is attempted.
			if (disposing)
			{
				if (open && (null != Connection))
				{
					this.Rollback();
				}
			}
		}
	}
}
