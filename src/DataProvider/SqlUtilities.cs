using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;

using EvdeFen.Sql;

namespace DataProvider
{
    /// <summary>
    /// Static methods for use within a project.  C# has no truly global functions so this will provide
    /// the ability to create static globals.
    /// </summary>
    internal class SqlUtilities
    {
        /// <summary>
        /// Every key is lowercase, because ResolveType lowercases its input before the lookup.
        /// </summary>
        private static Dictionary<string, Type> TypeMap;

        /// <summary>
        /// Static initializer here to make sure all keys are available at load time
        /// </summary>
        static SqlUtilities()
        {
            TypeMap = new Dictionary<string, Type>();
            TypeMap["string"] = typeof(string);
            TypeMap["int"] = typeof(System.Int32);
            TypeMap["int16"] = typeof(System.Int32);
            TypeMap["xs:int"] = typeof(System.Int32);
            TypeMap["integer"] = typeof(System.Int32);
            TypeMap["xs:integer"] = typeof(System.Int32);
            TypeMap["int32"] = typeof(System.Int32);
            TypeMap["long"] = typeof(System.Int64);
            TypeMap["xs:long"] = typeof(System.Int64);
            TypeMap["int64"] = typeof(System.Int64);
            TypeMap["bool"] = typeof(System.Boolean);
            TypeMap["xs:bool"] = typeof(System.Boolean);
            TypeMap["boolean"] = typeof(System.Boolean);
            TypeMap["xs:boolean"] = typeof(System.Boolean);
            TypeMap["datetime"] = typeof(System.DateTime);
            TypeMap["xs:datetime"] = typeof(System.DateTime);
            TypeMap["date"] = typeof(System.DateTime);
            TypeMap["xs:date"] = typeof(System.DateTime);
            TypeMap["decimal"] = typeof(System.Decimal);
            TypeMap["xs:decimal"] = typeof(System.Decimal);
            TypeMap["time"] = typeof(System.TimeSpan);
            TypeMap["xs:time"] = typeof(System.TimeSpan);
            TypeMap["double"] = typeof(System.Double);
            TypeMap["xs:double"] = typeof(System.Double);
            TypeMap["object"] = typeof(Object);
            TypeMap["type"] = typeof(System.Type);
        }

        /// <summary>
        /// Returns the DbType for the CLS type given, throws for unsupported types
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static DbType ToDbType(Type type)
        {
            DbType dbType;

            // TimeSpan is tested before the switch because its TypeCode is Object, so the switch
            // alone would map it to DbType.Object instead of DbType.Time.
            if (type == typeof(TimeSpan))
            {
                dbType = DbType.Time;
            }
            else
            {
                // A null type gives TypeCode.Empty, and types with no case here, such as char,
                // reach the default. Both throw rather than return a DbType.
                switch (Type.GetTypeCode(type))
                {
                    case TypeCode.SByte:
                        dbType = DbType.SByte;
                        break;
                    case TypeCode.UInt16:
                        dbType = DbType.UInt16;
                        break;
                    case TypeCode.UInt32:
                        dbType = DbType.UInt32;
                        break;
                    case TypeCode.UInt64:
                        dbType = DbType.UInt64;
                        break;
                    case TypeCode.Object:
                        dbType = DbType.Object;
                        break;
                    case TypeCode.DBNull:
                        dbType = DbType.Object;
                        break;
                    case TypeCode.Boolean:
                        dbType = DbType.Boolean;
                        break;
                    case TypeCode.Byte:
                        dbType = DbType.Byte;
                        break;
                    case TypeCode.Int16:
                        dbType = DbType.Int16;
                        break;
                    case TypeCode.Int32:
                        dbType = DbType.Int32;
                        break;
                    case TypeCode.Int64:
                        dbType = DbType.Int64;
                        break;
                    case TypeCode.Single:        //float
                        dbType = DbType.Single;
                        break;
                    case TypeCode.Double:
                        dbType = DbType.Double;
                        break;
                    case TypeCode.Decimal:
                        dbType = DbType.Decimal;
                        break;
                    case TypeCode.DateTime:
                        dbType = DbType.DateTime;
                        break;
                    case TypeCode.String:
                        dbType = DbType.String;
                        break;
                    case TypeCode.Empty:
                    default:
                        throw new SystemException(ErrorFactory3.GetMessage("Invalid data type"));
                }
            }

            return dbType;
        }

        /// <summary>
        /// To get the type from the string.  It is not case sensitive.  If it is not a valid type then it will return the string type.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static Type GetTypeByName(string type)
        {
            return (SqlUtilities.ResolveType(type, false));
        }

        /// <summary>
        /// To get the type from the string.  It is not case sensitive.  If it is not a valid type then it will return the string type,
        /// or null when nullIfInvalid is set.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="nullIfInvalid"></param>
        /// <returns></returns>
        public static Type ResolveType(string type, bool nullIfInvalid)
        {
            // Null or empty text always yields string, even when nullIfInvalid is set.
            if (string.IsNullOrEmpty(type))
            {
                return typeof(string);
            }
            // The map lookup ignores case, but the Type.GetType fallback below gets the text as
            // given, so a full type name such as "System.Guid" must keep its casing.
            string key = type.ToLower();
            Type result = TypeMap.ContainsKey(key) ? TypeMap[key] : null;
            if (result != null)
            {
                return result;
            }
            // Type.GetType can throw on a malformed name. That is treated the same as not found.
            try
            {
                result = Type.GetType(type);
                if (result != null)
                {
                    return result;
                }
            }
            catch
            {
            }
            return nullIfInvalid ? null : typeof(string);
        }

        /// <summary>
        /// Return the string of the database column type 
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static string ToTypeName(DbType type)
        {
            // Some names returned here, such as "uint", "ulong" and "float", are not TypeMap keys,
            // so passing them back through GetTypeByName yields string.
            string name;
            switch (type)
            {
                case DbType.SByte:
                    name = "int";
                    break;
                case DbType.UInt16:
                    name = "uint";
                    break;
                case DbType.UInt32:
                    name = "uint";
                    break;
                case DbType.UInt64:
                    name = "ulong";
                    break;
                case DbType.Boolean:
                    name = "boolean";
                    break;
                case DbType.Byte:
                    name = "uint";
                    break;
                case DbType.Int16:
                    name = "int";
                    break;
                case DbType.Int32:
                    name = "int";
                    break;
                case DbType.Int64:
                    name = "long";
                    break;
                case DbType.Single:
                    name = "float";
                    break;
                case DbType.Double:
                    name = "double";
                    break;
                case DbType.Decimal:
                    name = "decimal";
                    break;
                case DbType.DateTime:
                    name = "datetime";
                    break;
                case DbType.Time:
                    name = "time";
                    break;
                default:
                    name = "string";
                    break;
            }
            return name;
        }

        /// <summary>
        /// Return the CommandBehavior from the int
        /// </summary>
        /// <param name="behavior"></param>
        /// <returns></returns>
        public static System.Data.CommandBehavior ToCommandBehavior(int behavior)
        {
            // The cast does no validation, so any int passes through, including values that are
            // not defined CommandBehavior flags.
            System.Data.CommandBehavior result = (System.Data.CommandBehavior)behavior;
            return result;
        }

        /// <summary>
        /// Return the int from the CommandBehavior
        /// </summary>
        /// <param name="behavior"></param>
        /// <returns></returns>
        public static int ToInt(System.Data.CommandBehavior behavior)
        {
            int result = (int)behavior;
            return result;
        }

        /// <summary>
        /// Test if the given tag should be considered true.  This will be true with y, 1, yes, true
        /// otherwise, false
        /// </summary>
        /// <param name="yesno"></param>
        /// <returns></returns>
        public static bool ParseBool(string yesno)
        {
            // Only 1, y, yes and true, ignoring case and surrounding spaces, read as true.
            // Everything else, including unrecognized text, reads as false.
            if ((yesno == null) || (yesno.Length <= 0))
                return false;
            yesno = yesno.Trim().ToLower();
            if (yesno.Equals("1") || yesno.Equals("y") || yesno.Equals("yes") || yesno.Equals("true"))
                return true;
            if (yesno.Equals("0") || yesno.Equals("n") || yesno.Equals("no") || yesno.Equals("false"))
                return false;
            return false;
        }

        /// <summary>
        /// Parses a connection string into a map of its keys and values.  The first occurrence of a key wins.
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static HeaderCollection ParseKeyValues(string connection)
        {
            HeaderCollection result = new HeaderCollection();
            ConnectionStringParser parser = new ConnectionStringParser(connection);
            ConnectionStringEntry entry;
            while ((entry = parser.NextPair()) != null)
            {
                // Keys are compared in normalized form, so a later duplicate is dropped even if it
                // is spelled differently. A null value is stored as an empty string.
                if (!result.ContainsKey(entry.NormalizedKey))
                {
                    result.Set(entry.NormalizedKey, entry.Value == null ? "" : entry.Value);
                }
            }
            return result;
        }

        /// <summary>
        /// Breadth-first search, because nodes are taken from the front of the list, so a match
        /// nearer the root wins. Every node that is not a SqlCriteria must be a SqlCondition, or
        /// the cast throws.
        /// </summary>
        internal static SqlExpression FindRightOperand(SqlConditionNode condition, string columnName)
        {
            if (condition == null)
                return null;
            IndexList<SqlExpression> pending = new IndexList<SqlExpression>();
            pending.Add(condition);
            while (pending.GetCount() > 0)
            {
                // Only the right operand of the first criteria whose left side is a general column
                // equal to columnName is returned. Null means no match or a null condition.
                SqlExpression current = pending.TakeAt(0);
                if (current is SqlCriteria)
                {
                    SqlCriteria criteria = (SqlCriteria)current;
                    if (criteria.GetLeft() is SqlGeneralColumn && ((SqlColumn)criteria.GetLeft()).Equals(columnName))
                        return criteria.GetRight();
                }
                else
                {
                    SqlCondition node = (SqlCondition)current;
                    pending.Add(node.GetLeft());
                    pending.Add(node.GetRight());
                }
            }
            return null;
        }

        /// <summary>
        /// This function will sets the parameters from the SqlParser based on the given QueryParameters.
        /// All values will be converted to strings in the end.  If the arraynames are given then the
        /// entire array will be bound to this name.
        /// </summary>
        /// <param name="parser"></param>
        /// <param name="currentParams"></param>
        /// <param name="arrayNames"></param>
        /// <exception cref="ProviderException"</exception>
        public static void BindStatementParameters(SqlParser parser, ExpressionList<QueryParameter> currentParams, string[] arrayNames)
        {
            if ((parser != null) && (parser.GetStatement() != null))
            {
                SqlCollection<SqlValueExpression> parameterList = parser.GetStatement().GetParameterList();
                if (parameterList != null)
                {
                    foreach (SqlValueExpression expression in parameterList)
                    {
                        // Each placeholder must match a parameter by name, with or without '@', or
                        // the whole bind stops with a ProviderException. Placeholders bound before
                        // the failure keep their new values.
                        QueryParameter parameter = SqlUtilities.FindParameterByName(currentParams, expression.GetParameterName());
                        if (parameter == null)
                        {
                            throw new ProviderException("EvdeFenStatement", ErrorFactory3.GetMessage("Unable to bind the parameter: {0}.", expression.GetParameterName()));
                        }
                        expression.UpdateValue(new SqlValue(parameter.GetDataType(), parameter.GetOriginalValue(), arrayNames));
                    }
                }
            }
        }

        /// <summary>
        /// This function will bind all of the used variables into the given SqlParser.  The OpenQuery
        /// method will be looking for them based on their index rather than name.  If the arraynames are 
        /// are set then it will also map to that new name.
        /// </summary>
        /// <param name="parser"></param>
        /// <param name="currentParams"></param>
        /// <param name="arrayNames"></param>
        /// <exception cref="ProviderException"</exception>
        public static void BindParametersByIndex(SqlParser parser, ExpressionList<QueryParameter> currentParams, string[] arrayNames)
        {
            if ((parser != null) && (parser.GetStatement() != null))
            {
                SqlCollection<SqlValueExpression> parameterList = parser.GetStatement().GetParameterList();
                if (parameterList != null)
                {
                    int index = 0;
                    foreach (SqlValueExpression expression in parameterList)
                    {
                        // Binding is positional: the i-th placeholder takes the i-th parameter
                        // whatever its name. Too few parameters throws. Extra parameters are
                        // ignored.
                        QueryParameter parameter = SqlUtilities.ParameterAt(currentParams, index);
                        if (parameter == null)
                        {
                            throw new ProviderException("EvdeFenStatement", ErrorFactory3.GetMessage("Unable to bind the parameter: {0}.", expression.GetParameterName()));
                        }
                        expression.UpdateValue(new SqlValue(parameter.GetDataType(), parameter.GetOriginalValue(), arrayNames));
                        index++;
                    }
                }
            }
        }

        /// <summary>
        /// If this is a cache resultset grab the number at the time of execution
        /// </summary>
        /// <param name="set"></param>
        /// <returns></returns>
        public static long CountRows(IResultSet set)
        {
            long count;
            // Cache result sets report their cursor state here instead of rows affected.
            if (set is CacheResultSetBase)
            {
                count = ((CacheResultSetBase)set).GetCursorState();
            }
            else
            {
                count = set.GetRowsAffected();
            }
            return count;
        }

        /// <summary>
        /// Main logging for actions, this should always be used to save milestones within execution.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="parser"></param>
        /// <param name="mode"></param>
        /// <param name="next"></param>
        /// <param name="rowCount"></param>
        /// <param name="pageStartTime"></param>
        /// <param name="totalRows"></param>
        /// <param name="startTime"></param>
        public static void LogPageResult(BaseConnection connection, SqlParser parser, int mode, QueryContext next, long rowCount, long pageStartTime, long totalRows, long startTime)
        {
            // A rowCount of -1 is not added to the total. The summed total lives only in this
            // call, so the caller must keep its own running total across pages.
            long pageRows = rowCount;
            SqlTextBuilder message = new SqlTextBuilder();
            if (pageRows > -1)
            {
                totalRows += pageRows;
            }
            // A page line is written when another page follows, or when this page holds fewer rows
            // than the total so far. A single 10-row page with totalRows 0 makes the total 10, and
            // 10 < 10 is false, so only the summary is logged. A second 5-row page after it makes
            // the total 15, and 5 < 15, so the page line is logged.
            if (next != null || pageRows < totalRows)
            {
                message.Append(MessageCatalog.Format("Page successful: {0} results ({1} ms).", pageRows, SystemUtil.UnixTimeMillis() - pageStartTime));
                if (next != null)
                {
                    message.Append(MessageCatalog.Format("NextPage: [{0}]. ", next.GetSourceName()));
                }
                connection.WriteLog(message.ToString(), 2);
                // The builder is emptied so the summary below does not repeat the page text.
                message.SetLength(0);
            }
            if (next == null)
            {
                message.Append(MessageCatalog.Format("Executed query: [{0}].", parser.GetOriginal()));
                if (CacheFlags.HasFlagTwo(mode))
                {
                    message.Append(MessageCatalog.Format(" Mode: [Schema Only].", new object[0]));
                }
                bool isQuery = parser.GetSelect() != null;
                if (isQuery)
                {
                    message.Append(MessageCatalog.Format("Success: {0} results ({1} ms).", totalRows, SystemUtil.UnixTimeMillis() - startTime));
                }
                else
                {
                    message.Append(MessageCatalog.Format("Success: ({0} ms).", SystemUtil.UnixTimeMillis() - startTime));
                }
                connection.WriteLog(message.ToString(), 1);
            }
        }

        /// <summary>
        /// Gets the parameter with the matching name.  This will be used during the opening of a SqlParser since it
        /// will pass things with the '@'.  This will match unformatted and formatted names.  So if searching for
        /// 'a' it will match '@a' and 'a'
        /// </summary>
        /// <param name="currentParams"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static QueryParameter FindParameterByName(ExpressionList<QueryParameter> currentParams, string name)
        {
            for (int index = 0; index < currentParams.GetCount(); index++)
            {
                QueryParameter parameter = currentParams.GetItem(index);
                // One leading '@' is removed from both sides before comparing, so "@a" and "a"
                // match. The first match in list order is returned.
                string searched = name.StartsWith("@") ? StringHelper.Substring(name, 1) : name;
                string candidate = parameter.GetName();
                candidate = candidate != null && candidate.StartsWith("@") ? StringHelper.Substring(candidate, 1) : candidate;
                if (ValueHelper.AreSame(searched, candidate))
                {
                    return parameter;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the parameter at the given index, or null if there is none.
        /// </summary>
        /// <param name="currentParams"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static QueryParameter ParameterAt(ExpressionList<QueryParameter> currentParams, int index)
        {
            // A null list or an index at or past the end yields null instead of throwing.
            if ((currentParams != null) && (index < currentParams.GetCount()))
            {
                return currentParams.GetItem(index);
            }
            return null;
        }

        /// <summary>
        /// This is the sum of the character codes as decimal text. For "ab", 97 + 98 gives "195",
        /// and an empty name gives "0". Names that use the same characters in any order give the
        /// same result.
        /// </summary>
        public static string HashName(string name)
        {
            long sum = 0;
            for (int index = 0; index < name.Length; index++)
            {
                char character = name[index];
                sum += (int)character;
            }
            return sum + "";
        }

        /// <summary>
        /// An alias longer than 15 characters is replaced by "rsbexpr" followed by its character
        /// sum. An alias of 15 characters or fewer is returned unchanged.
        /// </summary>
        public static string BuildFormulaAlias(SqlFormulaColumn formula)
        {
            SqlTextBuilder builder = new SqlTextBuilder();
            AppendFormulaName(formula, builder);
            string alias = builder.ToString();
            if (alias.Length > 15)
            {
                alias = "rsbexpr" + HashName(alias);
            }
            return alias;
        }

        /// <summary>
        /// Nested formulas are flattened into one name joined by '_'. Wildcard arguments add
        /// nothing. A literal that fails to evaluate adds an empty part, which leaves a trailing
        /// '_'.
        /// </summary>
        private static void AppendFormulaName(SqlFormulaColumn formula, SqlTextBuilder builder)
        {
            if (builder.GetLength() > 0)
            {
                builder.Append("_");
            }
            builder.Append(formula.GetColumnName());
            foreach (SqlExpression parameter in formula.GetParameters())
            {
                if (parameter is SqlFormulaColumn)
                {
                    AppendFormulaName((SqlFormulaColumn)parameter, builder);
                }
                else if (!(parameter is SqlWildcardColumn))
                {
                    string part = "";
                    if (parameter is SqlColumn)
                    {
                        part = ((SqlColumn)parameter).GetColumnName();
                    }
                    else
                    {
                        try
                        {
                            part = parameter.Evaluate().GetValueAsString("");
                        }
                        catch (Exception)
                        {
                        }
                    }
                    builder.Append("_" + SanitizeName(part));
                }
            }
        }

        private static string SanitizeName(string name)
        {
            return ValueHelper.Sanitize(name);
        }

        public static bool IsNumeric(object value)
        {
            return (value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint || value is long || value is ulong || value is float || value is double || value is decimal);
        }

        /// <summary>
        /// Any parse failure, including null or out-of-range input, is rethrown as a
        /// ProviderException that quotes the input.
        /// </summary>
        public static int ParseInt(string value)
        {
            try
            {
                return int.Parse(value);
            }
            catch (Exception)
            {
                throw new ProviderException("mirorel:parseint", "Not a valid integer [" + value + "].");
            }
        }

        /// <summary>
        /// Returns the product folder inside the application data location.
        /// </summary>
        public static String GetProductDataFolder()
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            object[] atts = assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false);
            String product = null;
            if (atts.Length > 0)
            {
                System.Reflection.AssemblyProductAttribute prod_att = atts[0] as System.Reflection.AssemblyProductAttribute;
                if (prod_att != null)
                {
                    product = prod_att.Product;
                }
            }
            // When the assembly has no product attribute, its simple name is used as the folder
            // name.
            if (product == null)
            {
                product = assembly.GetName().Name;
            }

            return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "EvdeFen\\" + product);
        }

        /// <summary>
        /// Returns the application data location.
        /// </summary>
        public static string GetAppDataFolder()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        }

        /// <summary>
        /// Maps a type name to the SqlValueType used for the parameter
        /// </summary>
        /// <param name="type"></param>
        public static SqlValueType ToSqlValueType(string type)
        {
            // Null yields NULL, and any unlisted name yields STRING. Names TypeMap accepts but not
            // listed here, such as "int64" or "bool", therefore become STRING, and "time" becomes
            // DATETIME.
            if (type == null)
            {
                return SqlValueType.NULL;
            }
            type = type.ToLower();
            if (type.Equals("int") || type.Equals("xs:int") || type.Equals("integer") || type.Equals("xs:integer") || type.Equals("int32"))
            {
                return SqlValueType.NUMBER;
            }
            if (type.Equals("decimal") || type.Equals("xs:decimal"))
            {
                return SqlValueType.NUMBER;
            }
            if (type.Equals("time") || type.Equals("xs:time"))
            {
                return SqlValueType.DATETIME;
            }
            if (type.Equals("long") || type.Equals("xs:long"))
            {
                return SqlValueType.NUMBER;
            }
            if (type.Equals("boolean") || type.Equals("xs:boolean"))
            {
                return SqlValueType.BOOLEAN;
            }
            if (type.Equals("datetime") || type.Equals("xs:datetime") || type.Equals("date") || type.Equals("xs:date"))
            {
                return SqlValueType.DATETIME;
            }
            if (type.Equals("double") || type.Equals("xs:double"))
            {
                return SqlValueType.NUMBER;
            }
            if (type.Equals("object"))
            {
                return SqlValueType.UNKNOWN;
            }
            return SqlValueType.STRING;
        }
    }
}
