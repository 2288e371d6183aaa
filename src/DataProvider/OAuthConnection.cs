using System;
using System.IO;
namespace DataProvider
{
#pragma warning disable 467, 549, 628, 1591, 1573
    internal partial class OAuthConnection : SqlDataAccessBase, EvdeFen.Sql.INextPageWatcher
    {
        /// <summary>
        /// Sets the connection parameters
        /// </summary>
        /// <param name="connection">Connection Parameters</param>
        public override void SetConnection(EvdeFen.Sql.IDataConnection connection)
        {
            base.SetConnection(connection);
        }
        /// <summary>
        /// Gets the auto commit state for the connection
        /// </summary>
        /// <returns>Auto commit state</returns>
        public override bool GetAutoCommit()
        {
            EnsureTokenForMode(AuthTrigger.Metadata);
            if (InnerAccess != null)
            {
                return InnerAccess.GetAutoCommit();
            }
            return true;
        }

        /// <summary>
        /// Sets the auto commit mode for the connection
        /// </summary>
        /// <param name="autoCommit">Auto commit mode</param>
        public override void SetAutoCommit(bool autoCommit)
        {
            EnsureTokenForMode(AuthTrigger.Metadata);
            if (InnerAccess != null)
            {
                InnerAccess.SetAutoCommit(autoCommit);
            }
        }

        /// <summary>
        /// Begins a transaction
        /// </summary>
        public override void BeginTransaction()
        {
            EnsureTokenForMode(AuthTrigger.Metadata);
            if (InnerAccess != null)
            {
                InnerAccess.BeginTransaction();
            }
        }

        /// <summary>
        /// Commits a transaction
        /// </summary>
        public override void CommitTransaction()
        {
            EnsureTokenForMode(AuthTrigger.Metadata);
            if (InnerAccess != null)
            {
                InnerAccess.CommitTransaction();
            }
        }

        /// <summary>
        /// Rollback a transaction
        /// </summary>
        public override void RollbackTransaction()
        {
            EnsureTokenForMode(AuthTrigger.Metadata);
            if (InnerAccess != null)
            {
                InnerAccess.RollbackTransaction();
            }
        }

        /// <summary>
        /// Gets the isolation level
        /// </summary>
        /// <returns></returns>
        public override int GetIsolationLevel()
        {
            EnsureTokenForMode(AuthTrigger.Metadata);
            if (InnerAccess != null)
            {
                return InnerAccess.GetIsolationLevel();
            }
            return -1;
        }

        /// <summary>
        /// Sets the isolation level
        /// </summary>
        /// <param name="level">isolation level</param>
        public override void SetIsolationLevel(int level)
        {
            EnsureTokenForMode(AuthTrigger.Metadata);
            if (InnerAccess != null)
            {
                InnerAccess.SetIsolationLevel(level);
            }
        }

        /// <summary>
        /// Gets all catalogs available 
        /// </summary>
        /// <returns>List of catalogs</returns>
        public override string[] GetCatalogs()
        {
            if (InnerAccess != null)
            {
                return InnerAccess.GetCatalogs();
            }
            return new string[0];
        }

        /// <summary>
        /// Gets metadata about schemas in a given catalog.
        /// </summary>
        /// <param name="catalog">Catalog</param>
        /// <returns>Array of schema info</returns>
        public override EvdeFen.Sql.SchemaInfo[] GetSchemas(string catalog)
        {
            if (InnerAccess != null)
            {
                return InnerAccess.GetSchemas(catalog);
            }
            return new EvdeFen.Sql.SchemaInfo[0];
        }

        /// <summary>
        /// Gets metadata about tables in a given catalog and schema.
        /// </summary>
        /// <param name="catalog">Catalog</param>
        /// <param name="schema">Schema</param>
        /// <returns>Array of table info</returns>
        public override EvdeFen.Sql.TableInfo[] GetTables(string catalog, string schema)
        {
            EnsureTokenForMode(AuthTrigger.Metadata);
            if (InnerAccess != null)
            {
                return InnerAccess.GetTables(catalog, schema);
            }
            return new EvdeFen.Sql.TableInfo[0];
        }

        /// <summary>
        /// Gets metadata about views in a given catalog and schema.
        /// </summary>
        /// <param name="catalog">Catalog</param>
        /// <param name="schema">Schema</param>
        /// <returns>Array of view info</returns>
        public override EvdeFen.Sql.TableInfo[] GetViews(string catalog, string schema)
        {
            EnsureTokenForMode(AuthTrigger.Metadata);
            if (InnerAccess != null)
            {
                return InnerAccess.GetViews(catalog, schema);
            }
            return new EvdeFen.Sql.TableInfo[0];
        }

        /// <summary>
        /// Gets metadata about columns in a given catalog, schema, and table.
        /// </summary>
        /// <param name="catalog">Catalog</param>
        /// <param name="schema">Schema</param>
        /// <param name="table">Table</param>
        /// <returns>Array of column info</returns>
        public override EvdeFen.Sql.ColumnInfo[] GetColumns(string catalog, string schema, string table)
        {
            EnsureTokenForMode(AuthTrigger.Metadata);
            if (InnerAccess != null)
            {
                return InnerAccess.GetColumns(catalog, schema, table);
            }
            return new EvdeFen.Sql.ColumnInfo[0];
        }

        /// <summary>
        /// Gets metadata about stored procedures in a given catalog and schema.
        /// </summary>
        /// <param name="catalog">Catalog</param>
        /// <param name="schema">Schema</param>
        /// <returns>Array of spInfo info</returns>
        public override EvdeFen.Sql.SpInfo[] GetProcedures(string catalog, string schema)
        {
            EnsureTokenForMode(AuthTrigger.Metadata);
            if (InnerAccess != null)
            {
                return InnerAccess.GetProcedures(catalog, schema);
            }
            return new EvdeFen.Sql.SpInfo[0];
        }

        /// <summary>
        /// Gets metadata about stored procedures parameters in a given catalog, schema, and sp.
        /// </summary>
        /// <param name="catalog">Catalog</param>
        /// <param name="schema">Schema</param>
        /// <param name="name">Name</param>
        /// <returns>Array of ColumnInfo info</returns>
        public override EvdeFen.Sql.SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string name)
        {
            EnsureTokenForMode(AuthTrigger.Metadata);
            if (InnerAccess != null)
            {
                return InnerAccess.GetProcedureParameters(catalog, schema, name);
            }
            return new EvdeFen.Sql.SpParameterInfo[0];
        }

        /// <summary>
        /// Executes a query returning a resultset
        /// </summary>
        /// <param name="query">A parsed query object</param>
        /// <param name="parameters">Query parameters</param>
        /// <param name="pageSize">Max page size</param>
        /// <returns>A resultset</returns>
        public override EvdeFen.Sql.IResultSet ExecuteQuery(EvdeFen.Sql.SQLQuery query, ExpressionList<EvdeFen.Sql.QueryParameter> parameters, int pageSize)
        {
            EnsureTokenForMode(AuthTrigger.Query);
            if (InnerAccess != null)
            {
                EvdeFen.Sql.IResultSet rs = InnerAccess.ExecuteQuery(query, parameters, pageSize);
                rs.AddNextPageWatcher(this);
                return rs;
            }
            return null;
        }

        /// <summary>
        /// Tests this connection
        /// </summary>
        public override void TestConnection()
        {
            PrepareConnection();
            if (InnerAccess != null)
            {
                InnerAccess.TestConnection();
            }
        }

        /// <summary>
        /// Connects to the databas e
        /// </summary>
        public override void Connect()
        {
            PrepareConnection();
        }

        /// <summary>
        /// Disconnects to the database
        /// </summary>
        public override void Disconnect()
        {
            if (InnerAccess != null)
            {
                InnerAccess.Disconnect();
            }
        }

        /// <summary> 
        /// If using OAuth and OAuth for schema queries, refreshes the OAuth tokens before connecting.
        /// </summary> 
        public void PrepareConnection()
        {
            if (MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(EvdeFen.Sql.DbOptions.UseOAuthForSchemaQuery) && UsesOAuth())
            {
                EnsureAccessToken();
                Connection.WriteLog("_persist_oauthaccesstoken: [*****], _persist_oauthaccesstokensecret: [*****], _persist_token_timestamp: [" + GetProperty("_persist_token_timestamp") +
                          "], _persist_oauthexpiresin: [" + GetProperty("_persist_oauthexpiresin") +
                          "], _persist_oauthrefreshtoken: [*****]", 5);
            }
            if (InnerAccess != null)
            {
                InnerAccess.Connect();
            }
        }

        /// <summary> 
        /// This function is called by the result set to ensure that the cached 
        /// connection is still up to date (acesss tokens are valid) 
        /// </summary> 
        public void OnNextPage()
        {
            EnsureAccessToken();
        }

        /// <summary> 
        /// This function checks whether or not to use OAuth to connect. 
        /// </summary> 
        /// <param name="requestType">The kind of request that is about to be made</param> 
        public void EnsureTokenForMode(AuthTrigger requestType)
        {
            bool schemaOnly = MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(EvdeFen.Sql.DbOptions.UseOAuthForSchemaQuery);
            bool metadataOnly = requestType == AuthTrigger.Metadata;
            bool internalRequest = requestType == AuthTrigger.Internal;
            bool noAuthRequest = requestType == AuthTrigger.None;

            if (!((internalRequest) || (metadataOnly && !schemaOnly) ||
                (noAuthRequest) || (!UsesOAuth())))
            {
                EnsureAccessToken();
                Connection.WriteLog("_persist_oauthaccesstoken: [*****], _persist_oauthaccesstokensecret: [*****], _persist_token_timestamp: [" + GetProperty("_persist_token_timestamp") +
                          "], _persist_oauthexpiresin: [" + GetProperty("_persist_oauthexpiresin") +
                          "], _persist_oauthrefreshtoken: [*****]", 5);
            }
        }

        /// <summary> 
        /// This function determines if OAuth is being used. 
        /// </summary> 
        /// <returns>true if OAuth is used, false otherwise</returns> 
        private bool UsesOAuth()
        {
            if (isCheckingOAuth)
            {
                return false;
            }
            try
            {
                isCheckingOAuth = true;
                string useOAuthVal = MySqlProviderOptions.OptionBuilder.GetConfigAsString(EvdeFen.Sql.DbOptions.UseOAuth);
                if ("*".Equals(useOAuthVal))
                {
                    int initiateOAuthVal = GetInitiateOAuthMode();
                    bool useOAuth = false;
                    if (initiateOAuthVal != 0)
                    {
                        useOAuth = true;
                    }
                    else
                    {
                        useOAuth = false;
                    }

                    if (useOAuth)
                    {
                        ProcedureInfoList oauthSp = Connection.FindProcedures(null, null, "GetOAuthAccessToken");
                        if (oauthSp.Count() == 0)
                        {
                            useOAuth = false;
                        }
                    }
                    return useOAuth;
                }
            }
            finally
            {
                isCheckingOAuth = false;
            }
            return false;
        }

        /// <summary> 
        ///     This function takes the location of a file containing all of the necessary OAuth persistence fields arranged in the Key=Value notation  
        ///     and then attempts to fill in the connection object with all of the required data to perform OAuth persistence. 
        /// </summary> 
        private void LoadSettingsFile()
        {
            settingsPath = GetSettingsLocation();

            if (settingsPath.StartsWith("%APPDATA%"))
            {
                settingsPath = ValueHelper.C(settingsPath, "%APPDATA%", SqlUtilities.GetAppDataFolder());
            }
            if (settingsPath.Contains("/") && ScriptFile.q() == "\\")
            {
                settingsPath = ValueHelper.C(settingsPath, "/", "\\");
            }

            if (settingsPath.Length > 0)
            {
                string resolvedPath = settingsPath;
                bool tempFileRandom = false;
                if (settingsPath.Equals(SqlUtilities.GetAppDataFolder() + "\\EvdeFen\\MySQL Data Provider\\OAuthSettings.txt"))
                {
                    ScriptFile tempDir = new ScriptFile(settingsPath);
                    if (!tempDir.B())
                    {
                        ScriptFile backupDir = new ScriptFile(ValueHelper.W(SqlUtilities.GetProductDataFolder(), "OAuthSettings.txt"));
                        if (backupDir.B())
                        {
                            resolvedPath = ValueHelper.W(SqlUtilities.GetProductDataFolder(), "OAuthSettings.txt");
                            tempFileRandom = true;
                        }
                    }
                }
                else
                {
                    ScriptFile fileDir = new ScriptFile(settingsPath);
                    if (fileDir.B() && !fileDir.fW())
                    {
                        settingsPath = ValueHelper.W(settingsPath, "OAuthSettings.txt");
                        resolvedPath = settingsPath;
                    }
                }
                
                ScriptFile finalDir = new ScriptFile(resolvedPath);
                if (finalDir.B())
                {
                    StreamReader oAuthSettingsFile = null;
                    try
                    {
                        oAuthSettingsFile = new StreamReader(resolvedPath);
                        string line = null;
                        while ((line = oAuthSettingsFile.ReadLine()) != null)
                        {
                            string[] splitLine = ValueHelper.X(line.Trim(), true, '=');
                            if (splitLine.Length > 1)
                            {
                                Connection.StoreConnectionProperty(splitLine[0], splitLine[1]);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (suppressErrors)
                        {
                            throw ErrorFactory3.Create("OauthException", "An error was encountered when reading the OAuthSettings: [{0}]", new object[] { ValueHelper.GetErrorMessage(e) });
                        }
                    }
                    finally
                    {
                        if (oAuthSettingsFile != null)
                        {
                            try
                            {
                                oAuthSettingsFile.Close();
                            }
                            catch (Exception) { }
                        }
                        if (tempFileRandom)
                        {
                            try
                            {
                                finalDir.W();
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
        }

        /// <summary> 
        /// This function takes the information stored in the connection object and writes it to a disk file. 
        /// </summary> 
        private void SaveSettingsFile()
        {
            if (ValueHelper.IsNullOrEmpty(settingsPath))
            {
                return;
            }
            ScriptFile outputFileDir = new ScriptFile(settingsPath);
            string outputFileDirFile = outputFileDir.i();
            ScriptFile outputFileDirDir = new ScriptFile(outputFileDirFile);
            if (!outputFileDirDir.B())
            {
                outputFileDirDir.fT();
            }
            if (outputFileDir.B())
            {
                outputFileDir.W();
            }
            try
            {
                SqlTextBuilder outputFileStrBuff = new SqlTextBuilder();
                string newLine = Environment.NewLine;
                if (!ValueHelper.IsNullOrEmpty(GetProperty("_persist_token_timestamp")))
                {
                    outputFileStrBuff.Append("_persist_token_timestamp").Append("=").Append(GetProperty("_persist_token_timestamp")).Append(newLine);
                }
                if (!ValueHelper.IsNullOrEmpty(GetProperty("_persist_oauthexpiresin")))
                {
                    outputFileStrBuff.Append("_persist_oauthexpiresin").Append("=").Append(GetProperty("_persist_oauthexpiresin")).Append(newLine);
                }
                if (!ValueHelper.IsNullOrEmpty(GetProperty("_persist_oauthaccesstoken")))
                {
                    outputFileStrBuff.Append("_persist_oauthaccesstoken").Append("=").Append(GetProperty("_persist_oauthaccesstoken")).Append(newLine);
                }
                if (!ValueHelper.IsNullOrEmpty(GetProperty("_persist_oauthrefreshtoken")))
                {
                    outputFileStrBuff.Append("_persist_oauthrefreshtoken").Append("=").Append(GetProperty("_persist_oauthrefreshtoken")).Append(newLine);
                }
                if (!ValueHelper.IsNullOrEmpty(GetProperty("_persist_oauthaccesstokensecret")))
                {
                    outputFileStrBuff.Append("_persist_oauthaccesstokensecret").Append("=").Append(GetProperty("_persist_oauthaccesstokensecret")).Append(newLine);
                }
                if (!ValueHelper.IsNullOrEmpty(GetProperty("_persist_oauthserverurl")))
                {
                    outputFileStrBuff.Append("_persist_oauthserverurl").Append("=").Append(GetProperty("_persist_oauthserverurl"));
                }
                ValueHelper.F(outputFileStrBuff.ToString(), settingsPath);
            }
            catch (Exception e)
            {
                if (suppressErrors)
                {
                    throw ErrorFactory3.Create("OauthException", "An error was encountered when writing the OAuthSettings to disk: [{0}]", new object[] { ValueHelper.GetErrorMessage(e) });
                }
            }
        }

        /// <summary> 
        /// This function acts as an abstraction that calls all the necessary functions to make sure the required OAuth fields are      
        /// populated so that a call can successfully connect to the target OAuth data provider.   
        /// </summary> 
        public void EnsureAccessToken()
        {
            bool emptyToken = HasXAuthValues();
            if (emptyToken)
            {
                return;
            }

            lock (tokenLock)
            {
                LoadSettingsFile();
                if (GetInitiateOAuthMode() == 0)
                {
                    return;
                }

                string oAuthClientId = GetProperty("oauthclientid");
                string oAuthClientSecret = GetProperty("oauthclientsecret");
                bool connStringAccessToken = !ValueHelper.IsNullOrEmpty(GetProperty("oauthaccesstoken"));
                bool hasEmbeddedOAuthToken = MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(EvdeFen.Sql.DbOptions.HasEmbeddedOAuthToken);
                if (!((oAuthClientId.Length > 0 && oAuthClientSecret.Length > 0) ||
                    (hasEmbeddedOAuthToken) || (connStringAccessToken)))
                {
                    bool isOAuthConfigured = HasXAuthProperties();
                    if (isOAuthConfigured)
                    {
                        return;
                    }
                    throw ErrorFactory3.Create("OauthException", "'OAuthClientId' and 'OAuthClientSecret' are needed to initiate OAuth.", new object[] { });
                }

                TokenState tokenStatus = GetTokenState();
                if (tokenStatus != TokenState.Valid)
                {
                    if (settingsPath.Length > 0)
                    {
                        string tempFileAddress = ValueHelper.i(null, settingsPath);
                        try
                        {
                            long startTime = SystemUtil.UnixTimeMillis();
                            long maxLockWait = Connection.GetTimeout() * 1000;
                            int maxLockDuration = ValueHelper.ToInt(GetProperty("OAuthTokenLeaseTime"), 1000);
                            if (maxLockDuration < 1000)
                            {
                                maxLockDuration = 1000;
                            }
                            if (maxLockWait < maxLockDuration)
                            {
                                maxLockWait = maxLockDuration;
                            }
                            if (ValueHelper.m(settingsPath + ".lock") < startTime - maxLockWait)
                            {
                                ValueHelper.R(settingsPath + ".lock");
                            }

                            while (tempFileAddress.Equals(""))
                            {
                                ValueHelper.V(sleepGate, 50, true);
                                if (SystemUtil.UnixTimeMillis() > startTime + maxLockWait)
                                {
                                    if (ValueHelper.m(settingsPath + ".lock") > startTime)
                                    {
                                        startTime = SystemUtil.UnixTimeMillis();
                                    }
                                    else
                                    {
                                        ValueHelper.R(settingsPath + ".lock");
                                    }
                                }
                                tempFileAddress = ValueHelper.i(null, settingsPath);
                            }

                            LoadSettingsFile();
                            tokenStatus = GetTokenState();
                            if ((tokenStatus == TokenState.Expiring || tokenStatus == TokenState.Unknown) && maxLockDuration > 0)
                            {
                                long currentTime = SystemUtil.UnixTimeMillis();
                                while (SystemUtil.UnixTimeMillis() - currentTime < maxLockDuration)
                                {
                                    ValueHelper.V(sleepGate, 50, true);
                                }
                            }
                            if (tokenStatus != TokenState.Valid)
                            {
                                ProcessTokenState(tokenStatus, connStringAccessToken);
                            }
                        }
                        finally
                        {
                            ValueHelper.R(tempFileAddress);
                        }
                    }
                    else
                    {
                        ProcessTokenState(tokenStatus, connStringAccessToken);
                    }
                }
                string accessToken = GetAccessToken();
                if (accessToken.Length > 0)
                {
                    Connection.SetConnectionProperty("oauthaccesstoken", accessToken);
                }
                string accessTokenSecret = GetProperty("_persist_oauthaccesstokensecret");
                if (accessTokenSecret.Length > 0)
                {
                    Connection.SetConnectionProperty("oauthaccesstokensecret", accessTokenSecret);
                }
                string serverUrl = GetProperty("_persist_oauthserverurl");
                if (serverUrl.Length > 0)
                {
                    Connection.SetConnectionProperty("oauthserverurl", serverUrl);
                }
            }
        }

        /// <summary> 
        /// This function processes the TokenStatus and retrieves or refreshes the AccessToken as needed. 
        /// </summary> 
        /// <param name="tokenState">The current state of the AccessToken</param> 
        /// <param name="hasConnectionToken">If a token was passed in and is to be used instead of retrieving a new one</param>
        private void ProcessTokenState(TokenState tokenState, bool hasConnectionToken)
        {
            int initiateOAuthVal = GetInitiateOAuthMode();
            string refreshToken = GetRefreshToken();
            if (tokenState == TokenState.Missing && initiateOAuthVal == 1)
            {
                RequestAccessToken(hasConnectionToken);
            }
            else if (tokenState == TokenState.Expired || tokenState == TokenState.Expiring)
            {
                if (hasConnectionToken)
                {
                    RequestAccessToken(hasConnectionToken);
                }
                else if (refreshToken.Length > 0)
                {
                    RefreshAccessToken();
                }
                else if (initiateOAuthVal == 1)
                {
                    RequestAccessToken(hasConnectionToken);
                }
            }
            else if ((tokenState == TokenState.Missing || tokenState == TokenState.Unknown) && refreshToken.Length > 0)
            {
                RefreshAccessToken();
            }
            SaveSettingsFile();
        }

        /// <summary> 
        /// This function gets the full path to the location of the OAuthSettings file. 
        /// </summary> 
        /// <returns>The full path to the OAuthSettings file</returns> 
        private string GetSettingsLocation()
        {
            string oAuthSettingLocation = GetProperty("OAuthSettingsLocation");
            return oAuthSettingLocation;
        }

        /// <summary> 
        /// This function retrieves the AccessToken from the either the connection string or the OAuth 
        /// persistence fields. 
        /// </summary> 
        /// <returns>The AccessToken</returns> 
        private string GetAccessToken()
        {
            string accessToken = GetProperty("oauthaccesstoken");
            if (accessToken.Length == 0)
            {
                accessToken = GetProperty("_persist_oauthaccesstoken");
            }
            return accessToken;
        }

        /// <summary> 
        /// This function retrieves the ExpiresIn value from the either the connection string or the OAuth 
        /// persistence fields. 
        /// </summary> 
        /// <returns>The numeric ExpiresIn value</returns> 
        private string GetExpiresIn()
        {
            string expiresIn = GetProperty("expiresin");
            if (expiresIn.Length == 0)
            {
                expiresIn = GetProperty("_persist_oauthexpiresin");
                Connection.StoreConnectionProperty("expiresin", expiresIn);
            }
            return expiresIn;
        }

        /// <summary> 
        /// This function retrieves the RefreshToken from the either the connection string or the OAuth 
        /// persistence fields. 
        /// </summary> 
        /// <returns>The RefreshToken</returns> 
        private string GetRefreshToken()
        {
            string refreshToken = GetProperty("oauthrefreshtoken");
            if (refreshToken.Length == 0)
            {
                refreshToken = GetProperty("_persist_oauthrefreshtoken");
                Connection.StoreConnectionProperty("oauthrefreshtoken", refreshToken);
            }
            return refreshToken;
        }

        /// <summary> 
        /// This function retrieves the numeric value for how we should handle the retrieval/refreshing of tokens. 
        /// </summary> 
        /// <returns>The numeric value for InitiateOAuth</returns> 
        private int GetInitiateOAuthMode()
        {
            string initiateOAuthVal = GetProperty("initiateoauth");
            if (ValueHelper.IsNullOrEmpty(initiateOAuthVal) ||
                    StringHelper.EqualsIgnoreCase(initiateOAuthVal, ("OFF")))
            {
                return 0;
            }
            else if (StringHelper.EqualsIgnoreCase(initiateOAuthVal, ("GETANDREFRESH")))
            {
                return 1;
            }
            else if (StringHelper.EqualsIgnoreCase(initiateOAuthVal, ("REFRESH")))
            {
                return 2;
            }
            else if (SqlUtilities.ParseBool(initiateOAuthVal))
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary> 
        /// This function retrieves a string value given the specified property from the connection string. 
        /// </summary> 
        /// <returns>The string value that belongs to the specified property</returns> 
        private string GetProperty(string name)
        {
            string retVal = Connection.GetConnectionProperty(name);
            return retVal == null ? "" : retVal;
        }

        /// <summary> 
        /// This function checks to see if there are any XAuthProperties that the driver should use to authenticate. 
        /// </summary> 
        /// <returns>If there are any valid XAuth properties found</returns> 
        private bool HasXAuthProperties()
        {
            string XAuthProps = MySqlProviderOptions.OptionBuilder.GetConfigAsString(EvdeFen.Sql.DbOptions.XAuthProperties);
            if (!ValueHelper.IsNullOrEmpty(XAuthProps))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary> 
        /// This function checks to see if any of the XAuth authentication fields is populated. 
        /// </summary> 
        /// <returns>If there are any XAuth properties found to be populated </returns> 
        private bool HasXAuthValues()
        {
            string OAuthProps = MySqlProviderOptions.OptionBuilder.GetConfigAsString(EvdeFen.Sql.DbOptions.XAuthProperties);
            if (!ValueHelper.IsNullOrEmpty(OAuthProps))
            {
                string[] OAuthPropsArr = ValueHelper.X(OAuthProps, true, ',');
                for (int i = 0; i < OAuthPropsArr.Length; i++)
                {
                    string val = OAuthPropsArr[i];
                    if (GetProperty(val).Length > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary> 
        /// This function throws an exeption if the proper circunstances are not met to allow for the driver to pop up and ask the user 
        /// for authentication, and otherwise retrieves a new access token. 
        /// </summary> 
        ///  <param name="hasConnectionToken">If a token was passed in and is to be used instead of retrieving a new one.</param>
        private void RequestAccessToken(bool hasConnectionToken)
        {
            bool checkPromptMode = Connection.GetBooleanProperty("CheckPromptMode", true);
            if (checkPromptMode && Connection.GetSettings().GetFormatVersion() == 0 && !hasConnectionToken)
            {
                throw ErrorFactory3.Create("ConnectionException", "The driver requires a user prompt for OAuth authentication which is not allowed by this application. Please use the DSN manager to authenticate before using the driver in this application.", new object[] { });
            }

            RunTokenProcedure(1);
        }

        /// <summary> 
        /// This function Refreshes the access token. 
        /// </summary> 
        private void RefreshAccessToken()
        {
            RunTokenProcedure(0);
        }

        /// <summary> 
        /// This function executes a SP that authenticates and authorises the driver to access a resource on behalf  
        /// of a registered user. 
        /// </summary> 
        private void RunTokenProcedure(int mode)
        {
            HeaderCollection CA = new HeaderCollection();
            ExpressionList<IValueBag> spRs = null;

            Connection.SetConnectionProperty("_persist_token_timestamp", "" + SystemUtil.UnixTimeMillis());
            switch (mode)
            {
                case 1:
                    CA.Put("authmode", ("APP"));
                    spRs = RunInfoQuery("GetOAuthAccessToken.mirorel", CA, 0, AuthTrigger.Query);
                    break;
                case 0:
                    CA.Put("oauthrefreshtoken", (GetRefreshToken()));
                    spRs = RunInfoQuery("RefreshOAuthAccessToken.mirorel", CA, 0, AuthTrigger.Query);
                    break;
            }

            if (spRs.GetCount() > 0)
            {
                IValueBag rs = spRs.GetItem(0);
                string tempValue = rs.GetValue(("oauthaccesstoken"));
                if (!ValueHelper.IsNullOrEmpty(tempValue))
                {
                    Connection.StoreConnectionProperty("oauthaccesstoken", tempValue);
                    Connection.StoreConnectionProperty(("_persist_oauthaccesstoken"), tempValue);
                }
                tempValue = rs.GetValue(("oauthaccesstokensecret"));
                if (!ValueHelper.IsNullOrEmpty(tempValue))
                {
                    Connection.StoreConnectionProperty("oauthaccesstokensecret", tempValue);
                    Connection.StoreConnectionProperty(("_persist_oauthaccesstokensecret"), tempValue);
                }
                tempValue = rs.GetValue(("oauthrefreshtoken"));
                if (!ValueHelper.IsNullOrEmpty(tempValue))
                {
                    Connection.StoreConnectionProperty("oauthrefreshtoken", tempValue);
                    Connection.StoreConnectionProperty(("_persist_oauthrefreshtoken"), tempValue);
                }
                tempValue = rs.GetValue(("expiresin"));
                if (!ValueHelper.IsNullOrEmpty(tempValue))
                {
                    Connection.StoreConnectionProperty("expiresin", tempValue);
                    Connection.StoreConnectionProperty(("_persist_oauthexpiresin"), tempValue);
                }
            }
        }

        /// <summary> 
        /// This function checks to see if an AccessToken is missing, valid, about to expire or expired. 
        /// </summary> 
        /// <returns>Missing if there is no token, Unknown if its expiry is not known, Valid if it can be used, Expiring if it is close to expiry, Expired otherwise</returns> 
        private TokenState GetTokenState()
        {
            string accessToken = GetAccessToken();
            if (accessToken.Length == 0)
            {
                return TokenState.Missing;
            }
            else
            {
                string expiresInStr = GetExpiresIn();
                string tokenTimestampStr = GetProperty("_persist_token_timestamp");
                if (expiresInStr.Length == 0 || tokenTimestampStr.Length == 0)
                {
                    return TokenState.Unknown;
                }
                else
                {
                    long expiresIn = Int64.Parse(expiresInStr);
                    if (expiresIn == -1)
                    {
                        return TokenState.Valid;
                    }
                    else
                    {
                        long tokenTimestamp = Int64.Parse(tokenTimestampStr);
                        long currentTimestamp = SystemUtil.UnixTimeMillis();

                        long timeDiff = currentTimestamp - tokenTimestamp;
                        long expireMS = expiresIn * 1000;
                        if (timeDiff > expireMS * .9)
                        {
                            if (timeDiff < expireMS + 1000)
                            {
                                return TokenState.Expiring;
                            }
                            else
                            {
                                return TokenState.Expired;
                            }
                        }
                        else
                        {
                            return TokenState.Valid;
                        }
                    }
                }
            }
        }
        static OAuthConnection()
        {
            sleepGate = new object();
            tokenLock = new object();
        }
    }
#pragma warning restore 467, 549, 628, 1591, 1573
}
