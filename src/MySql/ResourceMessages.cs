/*
 * Holds a fixed table of user-facing messages and serves lookups from it through one shared
 * instance. The constructor fills a string-to-string table whose keys are the English message
 * texts, including their {0}-style placeholders. Localize returns the mapped value only when the
 * locale matches ResourceHelper.h and the key is present; otherwise it returns the input text
 * itself. GetMessage and CreateException both hand the shared Instance, a key and arguments to
 * ResourceHelper. Callers must pass the key text character for character, or the lookup misses.
 */
using System;

namespace DataProvider
{
	/// <summary>
	/// The string resoure manager.
	/// </summary>
	internal class ResourceMessages : IStringTransform
	{
		/// <summary>
		/// A message catalogs based upon HashTable.
		/// </summary>
		TypedHashtable<string, string> messages = null;

		/// <summary>
		/// Constructor.
		/// </summary>
		protected ResourceMessages()
		{
			// The table is built once per instance. The constructor is protected, so the static
			// Instance is the only object created here, and every lookup through GetMessage and
			// CreateException shares this one table.
			messages = new TypedHashtable<string, string>();

			// Each Put uses the English text as the key. Many entries map a key to itself, so the
			// matching locale gets identical text while every message still goes through the same
			// lookup path.
			messages.Put("The remoting daemon can not be started.", "The remoting daemon can not be started.");
			// Key and value differ in wording here, so a lookup under the matching locale returns
			// text that is not the key. The {0} placeholder appears in both, so the same argument
			// fills it either way.
			messages.Put("The MySQL Remoting feature is only available with the Professional or Enterprise server license of the {0}.",
				"The MySQL Remoting feature is only available with the Professional, Enterprise and Server license of the {0}.");
			messages.Put("The TDS Remoting feature is only available with an Enterprise server license of the {0}.",
				"The TDS Remoting feature is only available with the Enterprise license of the {0}.");
			messages.Put("The variable name cannot be empty.", "The variable name cannot be empty.");
			messages.Put("Unknown command.", "Unknown command.");
			messages.Put("The connection is not open.", "The connection is not open.");
			messages.Put("The database name cannot be empty.", "The database name cannot be empty.");
			messages.Put("The connection string cannot be empty.", "The connection string cannot be empty.");
			messages.Put("The provider prefix cannot be empty.", "The provider prefix cannot be empty.");
			messages.Put("The connection cannot be null.", "The connection cannot be null.");
			messages.Put("The property bag cannot be null.", "The property bag cannot be null.");
			messages.Put("The SQL text cannot be null.", "The SQL text cannot be null.");
			messages.Put("The procedure name cannot be null.", "The procedure name cannot be null.");
			messages.Put("The function name cannot be null.", "The function name cannot be null.");
			messages.Put("The parameters cannot be null.", "The parameters cannot be null.");
			messages.Put("The schema database cannot be null.", "The schema database cannot be null.");
			messages.Put("No database selected.", "No database selected.");
			messages.Put("Database Changed.", "Database Changed.");
			messages.Put("No prepared SQL statement.", "No prepared SQL statement.");
			// The key contains \r\n pairs inside the text, so a caller must pass the same
			// carriage-return and line-feed sequences for the lookup to hit.
			messages.Put("Parameters to a stored procedure must be explicitly named. Pass the variable name and value as a parameter to the stored procedure. \r\nFor example, \r\nset @param1=123 \r\ncall myproc(@param1)",
				"Parameters to a stored procedure must be explicitly named. Pass the variable name and value as a parameter to the stored procedure. \r\nFor example, \r\nset @param1,123 \r\ncall myproc(@param1)");
			messages.Put("The type of the parameters specified is not valid.", "The type of the parameters specified is not valid.");
			messages.Put("The number of parameters specified is not valid.", "The number of parameters specified is not valid.");
			messages.Put("The parameter '{0}' could not be found.", "The parameter '{0}' could not be found.");
			// Keys are matched exactly, down to punctuation. For example, the key at 1223 has no
			// final period, so a caller passing that text with a period would miss the table and
			// get its own text back.
			messages.Put("Handshake is necessary for communication.", "Handshake is necessary for communication.");
			messages.Put("The column index is not supported from nonquery result.", "The column index is not supported from nonquery result.");
			messages.Put("The statement is not prepared.", "The statement is not prepared.");
			messages.Put("No current row.", "No current row.");
			messages.Put("Invalid row packet.", "Invalid row packet.");
			messages.Put("Invalid column count.", "Invalid column count.");
			messages.Put("Invalid packet header.", "Invalid packet header.");
			messages.Put("Invalid packet size.", "Invalid packet size.");
			messages.Put("Invalid handshake authentication packet.", "Invalid handshake authentication packet.");
			messages.Put("The protocol version must greater than 4.1.", "The protocol version must greater than 4.1.");
			messages.Put("The driver supports only version 10 of the protocol.", "The driver supports only version 10 of the protocol.");
			messages.Put("Invalid authentication switch request packet", "Invalid authentication switch request packet");
			messages.Put("Expect an EOF packet.", "Expect an EOF packet.");
			messages.Put("Invalid response packet from server.", "Invalid response packet from server.");
			messages.Put("No expected response packet from server.", "No expected response packet from server.");
			messages.Put("Error creating handshake initialization packet.", "Error creating handshake initialization packet.");
			messages.Put("Error creating EOF packet.", "Error creating EOF packet.");
			messages.Put("Error creating field packet.", "Error creating field packet.");
			messages.Put("Error creating data packet.", "Error creating data packet.");
			messages.Put("Error creating result set header packet.", "Error creating result set header packet.");
			messages.Put("Cannot list fields for table", "Cannot list fields for table");
			messages.Put("The operation is timeout.", "The operation is timeout.");
			messages.Put("Empty statement.", "Empty statement.");
			messages.Put("Syntax error.", "Syntax error.");
			messages.Put("The primary key must be the only criteria of SQL statement.", "The primary key must be the only criteria of SQL statement.");
			messages.Put("LIKE or WHERE clause is missing.", "LIKE or WHERE clause is missing.");
			messages.Put("FROM clause is missing.", "FROM clause is missing.");
			messages.Put("The input parameters count are not matched.", "The input parameters count are not matched.");
			messages.Put("No 'PROCEDURE' or 'FUNCTION' defines.", "No 'PROCEDURE' or 'FUNCTION' defines.");
			messages.Put("The data packet cannot be null.", "The data packet cannot be null.");
			// These two keys are the texts PacketReader and PacketWriter pass to GetMessage when a
			// read or write fails without an underlying exception. ByteWriter.ThrowWriteError uses
			// the same write text as a plain literal and skips this lookup.
			messages.Put("Cannot read bytes from the stream.", "Cannot read bytes from the stream.");
			messages.Put("Cannot write bytes to the stream.", "Cannot write bytes to the stream.");
			messages.Put("No parser or statement.", "No parser or statement.");
			messages.Put("The stream mode is expected.", "The stream mode is expected.");
			messages.Put("Display this help and exit.", "Display this help and exit.");
			messages.Put("The database that clients will use to connect. If multiple databases are specified in the config file, connections are allowed to only the database specified on the command line.",
				"The database that clients will use to connect. If multiple databases are specified in the config file, connections are allowed to only the database specified on the command line.");
			messages.Put("The user allowed to connect. Use a configuration file to configure multiple users. If a user is specified on the command line, then only that user is given access.",
				"The user allowed to connect. Use a configuration file to configure multiple users. If a user is specified on the command line, then only that user is given access.");
			messages.Put("The password for the user specified with the user option. If both user and password are set on the command line, the users section in the config file is ignored.",
				"The password for the user specified with the user option. If both user and password are set on the command line, the users section in the config file is ignored.");
			messages.Put("The connection string used to connect to the data source being surfaced.  If no connection string is specified on the command line, the connection string is read from the config file.",
				"The connection string used to connect to the data source being surfaced.  If no connection string is specified on the command line, the connection string is read from the config file.");
			// These are help-text entries for command-line options. The defaults they name (port
			// 3306, 25 connections, 20 seconds, log level 1) are only words in the text; nothing
			// here enforces them.
			messages.Put("The port number to use to listen for TCP/IP connections. The default is 3306.", "The port number to use to listen for TCP/IP connections. The default is 3306.");
			messages.Put("The maximum number of allowed TCP/IP connections. The default value is 25 connections.", "The maximum number of allowed TCP/IP connections. The default value is 25 connections.");
			messages.Put("The session timeout time in seconds. The default is 20.", "The session timeout time in seconds. The default is 20.");
			messages.Put("The path of configuration file for the daemon.", "The path of configuration file for the daemon.");
			messages.Put("The protocol used for remoting. The options are: MYSQL or TDS. The default value is MYSQL.", "The protocol used for remoting. The options are: MYSQL or TDS. The default value is MYSQL.");
			messages.Put("The path of the logfile.", "The path of the logfile.");
			messages.Put("The verbosity of the log. The options are 1 (errors only), 2 (informational). The default is 1.",
				"The verbosity of the log. The options are 1 (errors only), 2 (informational). The default is 1.");
			messages.Put("The database to test the connection with. If this property is not specified, the default database is used.",
				"The database to test the connection with. If this property is not specified, the default database is used.");
			messages.Put("Displays the NodeId of this machine.", "Displays the NodeId of this machine.");
			messages.Put("Displays the version of the driver.", "Displays the version of the driver.");
			messages.Put("Installs the license on this machine. This option will prompt you for the type of license and other details.",
				"Installs the license on this machine. This option will prompt you for the type of license and other details.");
			messages.Put("Install remoting service.", "Install remoting service.");
			messages.Put("Uninstall remoting service.", "Uninstall remoting service.");
			messages.Put("Whether the log is recorded daily (0), weekly (1), or monthly (2). The default is daily",
				"Whether the log is recorded daily (0), weekly (1), or monthly (2). The default is daily");
			messages.Put("{0} remoting server starts.", "remoting server starts.");
			messages.Put("Local port: {0}.", "Local port: {0}.");
			messages.Put("Test connection successful.", "Test connection successful.");
			messages.Put("The connection string must be specified.", "The connection string must be specified.");
			messages.Put("The connection string is {0}.", "The connection string is {0}.");
			// This key has two placeholders, and the arguments fill {0} and {1} in the order they
			// are passed.
			messages.Put("Incoming connection request from: {0}:{1}.", "Incoming connection request from: {0}:{1}.");
			messages.Put("The DSN '{0}' does not exist.", "The DSN '{0}' does not exist.");
			messages.Put("{0} remoting server is starting.", "{0} remoting server is starting.");
			messages.Put("The remoting server can't write to the log file at '{0}'. Error: {1}.", "The remoting server can't write to the log file at '{0}'. Error: {1}.");
			messages.Put("The data format of the value '{0}' is invalid for type '{1}'.", "The data format of the value '{0}' is invalid for type '{1}'.");
			messages.Put("The table '{0}' doesn't exists.", "The table '{0}' doesn't exists.");
			// From here on, most values are Japanese text instead of a copy of the key. Under the
			// matching locale these messages come back in that language; under any other locale
			// Localize returns the English key unchanged.
			messages.Put("The database '{0}' already exists.", "データベース'{0}'は既に存在しています。");
			messages.Put("A privilege for the database '{0}' already exists.", "データベース'{0}'用の特権が既に存在しています。");
			messages.Put("Unknown database '{0}'.", "不明なデータベース'{0}'。");
			messages.Put("Unknown store procedure '{0}'.", "不明なストアドプロシージャ '{0}'。");
			messages.Put("The packet '{0}' is not supported.", "パケット'{0}'はサポートされていません。");
			messages.Put("The command '{0}' is not supported.", "コマンド'{0}'はサポートされていません。");
			messages.Put("The function '{0}' is not supported.", "関数'{0}'はサポートされていません。");
			messages.Put("The SQL statement '{0}' is not supported.", "SQLステートメント'{0}'はサポートされていません。");
			messages.Put("Unrecognized keyword: '{0}'.", "未知のキーワード：'{0}'");
			messages.Put("The variable '{0}' cannot be found.", "変数'{0}'が見つかりませんでした。");
			messages.Put("The table '{0}' cannot be found.", "テーブル'{0}'が見つかりませんでした。");
			// The value places {1} before {0}. Placeholders are resolved by index rather than
			// position, so the first argument still fills {0} and the second fills {1}.
			messages.Put("The column '{0}' cannot be found in table '{1}'.", "テーブル'{1}'に列'{0}'が見つかりませんでした。");
			messages.Put("The column '{0}' cannot be found in result.", "結果に列'{0}'が見つかりませんでした。");
			messages.Put("There is an error in the SQL syntax; check the manual that corresponds to your '{0}' for the right syntax for SQL '{1}'",
				"SQL構文のエラーです。SQL '{1}'の正しい構文について、'{0}'の製品マニュアルをご参照ください。");
			messages.Put("The index '{0}' is out of range.", "インデックス'{0}'は範囲外です。");
			messages.Put("The operation '{0}' is denied by server.", "操作'{0}'はサーバーから却下されました。");
			// The key ends with {2} directly after the period, so a caller supplies three
			// arguments; the third is appended with no separating space.
			messages.Put("Access denied for user '{0}'@'{1}'.{2}", "ユーザー'{0}'@'{1}'.{2}に対して、アクセスが却下されました。");
			messages.Put("Failure executing the SQL statement '{0}'.", "SQLステートメント'{0}'の実行に失敗しました。");
		}

		/// <summary>
		/// Gets the translated message of the given string.
		/// </summary>
		/// <param name="locale">Locale.</param>
		/// <param name="text">Text.</param>
		/// <returns>Message.</returns>
		public string Localize(string locale, string text)
		{
			// Starting from the input means any miss, whether from a different locale or an
			// unknown key, yields the caller's text unchanged.
			string msg = text;

			// Equals is called on locale itself, so a null locale throws NullReferenceException
			// before any lookup happens. Only this one locale value reaches the table.
			if (locale.Equals(ResourceHelper.h))
			{
				// The lookup uses the exact text as the key, and a null result is treated as "not
				// in the table".
				string s = messages.Get(text);
				// Keeping the original on null lets unlisted text pass through. For example, under
				// the matching locale "Unknown command." returns the table value, while any text
				// not in the table returns itself.
				if (s != null)
				{
					msg = s;
				}
			}
			return msg;
		}


		/// <summary>
		/// Gets the message of the given key.
		/// </summary>
		/// <param name="key">Key.</param>
		/// <param name="args">Message arguments.</param>
		/// <returns>Message.</returns>
		public static string GetMessage(string key, params object[] args)
		{
			// Formatting is done by ResourceHelper.Format with the shared table. The key and the
			// params array are passed through unchanged, and the formatted string is returned as
			// is.
			string msg = ResourceHelper.Format(Instance, key, args);
			return msg;
		}

		/// <summary>
		/// Creates an exception with the message of the given key.
		/// </summary>
		/// <param name="locale">Locale.</param>
		/// <param name="key">Key.</param>
		/// <param name="args">Arguments.</param>
		/// <returns>Exception.</returns>
		public static ProviderException CreateException(string locale, string key, params object[] args)
		{
			// The exception is built through ResourceHelper from the shared Instance, the locale,
			// the key and the arguments. It is returned rather than thrown, so the caller must
			// throw it for it to take effect.
			ProviderException ex = ResourceHelper.H(Instance, locale, key, args);
			return ex;
		}

		/// <summary>
		/// The resource string manager.
		/// </summary>
		public static ResourceMessages Instance = new ResourceMessages();
	}
}
