/*
 * Central store of the user-facing text for the provider's errors and status notices. All fields
 * are static strings, and one helper builds a message from an integer type code. The groups cover
 * arguments and connections, statements and parameters, the handshake and packets, SQL parsing,
 * and streams.
 */
namespace DataProvider {
  internal sealed class MySqlMessages {
    /// <summary>
    /// Builds the text by concatenation, so a type of 7 yields "The data type '7' is not
    /// supported." Any int value is accepted, negative ones included.
    /// </summary>
    public static string GetUnsupportedTypeMessage(int type) {
      return "The data type '" + type + "' is not supported.";
    }

    /// <summary>
    /// Public constructor even though every member is static. Creating an instance gives no access
    /// to anything beyond the static members.
    /// </summary>
    public MySqlMessages() { }

    /// <summary>
    /// These fields are static and not readonly or const, so an assignment anywhere changes the
    /// text seen by every later caller in the process.
    /// </summary>
    public static string VariableNameEmpty = "The variable name cannot be empty.";
    public static string UnknownCommand = "Unknown command.";
    public static string ConnectionNotOpen = "The connection is not open.";
    public static string DatabaseNameEmpty = "The database name cannot be empty.";
    public static string ConnectionStringEmpty = "The connection string cannot be empty.";
    public static string ProviderPrefixEmpty = "The provider prefix cannot be empty.";
    public static string ConnectionNull = "The connection cannot be null.";
    public static string PropertyBagNull = "The property bag cannot be null.";
    public static string SqlTextNull = "The SQL text cannot be null.";
    public static string ProcedureNameNull = "The procedure name cannot be null.";
    public static string FunctionNameNull = "The function name cannot be null.";
    public static string ParametersNull = "The parameters cannot be null.";
    public static string SchemaDatabaseNull = "The schema database cannot be null.";
    public static string NoDatabaseSelected = "No database selected.";
    public static string DatabaseChanged = "Database Changed.";
    public static string NoPreparedStatement = "No prepared SQL statement.";
    /// <summary>
    /// Embeds \r\n line breaks, so the text prints as four lines, with the set and call lines shown
    /// as a usage example.
    /// </summary>
    public static string StoredProcedureParametersNotNamed = "Parameters to a stored procedure must be explicitly named. Pass the variable name and value as a parameter to the stored procedure. \r\nFor example, \r\nset @param1=123 \r\ncall myproc(@param1)";
    public static string ParameterTypeInvalid = "The type of the parameters specified is not valid.";
    public static string ParameterCountInvalid = "The number of parameters specified is not valid.";
    /// <summary>
    /// Texts from here to HandshakePacketError concern the connection handshake, the authentication
    /// exchange and the checks on packet headers, sizes and types.
    /// </summary>
    public static string HandshakeRequired = "Handshake is necessary for communication.";
    public static string ColumnIndexNotSupported = "The column index is not supported from nonquery result.";
    public static string StatementNotPrepared = "The statement is not prepared.";
    public static string NoCurrentRow = "No current row.";
    public static string InvalidRowPacket = "Invalid row packet.";
    public static string InvalidColumnCount = "Invalid column count.";
    public static string InvalidPacketHeader = "Invalid packet header.";
    public static string InvalidPacketSize = "Invalid packet size.";
    public static string InvalidHandshakeAuthPacket = "Invalid handshake authentication packet.";
    public static string ProtocolVersionTooLow = "The protocol version must greater than 4.1.";
    public static string UnsupportedProtocolVersion = "The driver supports only version 10 of the protocol.";
    public static string InvalidAuthSwitchPacket = "Invalid authentication switch request packet";
    public static string EofPacketExpected = "Expect an EOF packet.";
    public static string InvalidResponsePacket = "Invalid response packet from server.";
    public static string NoExpectedResponsePacket = "No expected response packet from server.";
    public static string HandshakePacketError = "Error creating handshake initialization packet.";
    public static string EofPacketError = "Error creating EOF packet.";
    public static string FieldPacketError = "Error creating field packet.";
    public static string DataPacketError = "Error creating data packet.";
    public static string ResultHeaderPacketError = "Error creating result set header packet.";
    /// <summary>
    /// Contains no table name and no closing period, unlike most texts here.
    /// </summary>
    public static string CannotListFields = "Cannot list fields for table";
    public static string OperationTimeout = "The operation is timeout.";
    /// <summary>
    /// Texts from here to ProcedureOrFunctionMissing describe problems found while reading the
    /// structure of an SQL statement.
    /// </summary>
    public static string EmptyStatement = "Empty statement.";
    public static string SyntaxError = "Syntax error.";
    public static string PrimaryKeyCriteriaOnly = "The primary key must be the only criteria of SQL statement.";
    public static string LikeOrWhereMissing = "LIKE or WHERE clause is missing.";
    public static string FromClauseMissing = "FROM clause is missing.";
    public static string InputParameterCountMismatch = "The input parameters count are not matched.";
    public static string ProcedureOrFunctionMissing = "No 'PROCEDURE' or 'FUNCTION' defines.";
    /// <summary>
    /// The remaining texts concern data packets, stream reads and writes, and the parser state.
    /// </summary>
    public static string DataPacketNull = "The data packet cannot be null.";
    public static string StreamReadError = "Cannot read bytes from the stream.";
    public static string StreamWriteError = "Cannot write bytes to the stream.";
    public static string NoParserOrStatement = "No parser or statement.";
    public static string StreamModeExpected = "The stream mode is expected.";
  }
}
