/*
 * Implements a restrict tag that decides at run time whether guarded script content may run. The
 * constructor reads the user, role, authtoken and visibility attributes and sets CompilePhase to 1
 * when the element has children; a childless element must sit at the top of the script. Execute
 * calls IsAuthorized, which checks the request's user name, roles and token against the attribute
 * lists, then falls back to rule queries through a ScriptCall and sets a 401 response when access
 * is still denied. On denial Execute runs an optional catch element registered through
 * SetOtherwise, and CompileInit and WriteOutput emit equivalent code, each for only one phase.
 */
namespace DataProvider {
    /// <summary>
    /// <para>mirorel:restrict keyword allows you to restrict code within a scriptlet
    /// tag based upon whether or not there is an authenticated user, whether
    /// the authenticated user has a specific role, or whether the request has a certain
    /// auth token.
    /// </para>
    /// <para>Multiple users, roles or auth tokens may be separated by commas,
    /// such as role="RoleA,RoleB". If the user has one of the
    /// roles of RoleA or RoleB, it will allow the contents to be executed.
    /// </para>
    /// <para>Usage: mirorel:restrict [user='USERNAME'] [role='ROLE'] [authtoken='tokenrequired'] [visibility='local']
    /// </para>
    /// </summary>
    sealed class RestrictKeyword : ICacheWriter, IRowPrinter 
    {
        /// <summary>
        /// Element this keyword was built from; its children are the guarded content and its
        /// attributes are parsed in the constructor.
        /// </summary>
        private ElementNode theParser;
        /// <summary>
        /// Fallback handler set by SetOtherwise; it stays null unless a catch element was attached,
        /// and Execute runs it only when authorization fails.
        /// </summary>
        private ICacheWriter theTagProcessor;
        /// <summary>
        /// Stays true unless visibility='local' is given; here it is only passed on to the
        /// generated code.
        /// </summary>
        public bool IsGlobalVisibility = true;

        /// <summary>
        /// 0 for a childless element that restricts the whole script, 1 when it wraps child
        /// content; Execute and WriteOutput act only in phase 1, CompileInit only in phase 0.
        /// </summary>
        public int CompilePhase = 0;
        /// <summary>
        /// Attribute values kept unevaluated; IsAuthorized evaluates them against the context on
        /// every call, so they can depend on runtime values.
        /// </summary>
        private AttributeValue reqRoleScriptletNode = null;
        private AttributeValue reqUserScriptletNode = null;
        private AttributeValue reqAuthTokenScriptletNode = null;
        /// <summary>
        /// These lists start empty rather than null, so when an attribute is absent the matching
        /// loop in IsAuthorized checks zero entries.
        /// </summary>
        private NodeList reqUsersArray = new NodeList();
        private NodeList reqRolesArray = new NodeList();
        private NodeList reqAuthtokenArray = new NodeList();
    
        /// <summary>
        /// Set from the error message field of whichever rule query last returned a row; read back
        /// through GetAuthorizedUser.
        /// </summary>
        private string topMessage = "";
        /// <summary>
        /// Set from the error code field of the last returned rule row; read back through
        /// GetAuthorizedPassword.
        /// </summary>
        private string bottomMessage = "";
        /// <summary>
        /// Script path used to match rules in IsAuthorized; taken from the parser here and
        /// replaceable through SetScript.
        /// </summary>
        private string att = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="the">the element node of the restrict keyword.</param>
        public RestrictKeyword ( ElementNode the )
        {
            this.theParser = the;
            att = this.theParser.q.blt;
            theTagProcessor = null;

            NodeList nodeVector = this.theParser.GetChildren();

            if ( nodeVector != null && nodeVector.GetCount() > 0 )
                CompilePhase = 1;

            // A childless restriction guards the whole script, so its parent's handler must be a
            // ResultItem; any other placement is a syntax error.
            if ( CompilePhase == 0 )
            {
                ScriptRunner.F ( the.GetParent() );
                if ( ! ( the.GetParent().v is ResultItem ) )
                    throw new MirorelSyntaxException("mirorel:restrict", "mirorel:restrict can only appear at the top of the script.",the);
            }

            NodeEnumerator attributes = the.E.Iterate();

            while ( attributes.MoveNext() )
            {
                AttributeNode node = (AttributeNode)attributes.GetCurrent();

                string key = node.GetName();
                string val = node.GetValue();

                // Any key that begins with "user" in any case, such as "users", is taken as the
                // user list; the other keys must match exactly, ignoring case.
                if ( key.ToLower().StartsWith("user") )
                {
                    reqUserScriptletNode = new AttributeValue( val , this.theParser );
                }
                else if ( StringHelper.EqualsIgnoreCase(key,"role") )
                {
                    reqRoleScriptletNode = new AttributeValue( val, this.theParser );
                }
                else if ( StringHelper.EqualsIgnoreCase(key,"authtoken") )
                {
                    reqAuthTokenScriptletNode = new AttributeValue ( val, this.theParser );
                }
                else if ( StringHelper.EqualsIgnoreCase(key,"visibility") )
                {
                    // Only the value "local" in any case switches to local visibility; any other
                    // value, including an empty one, keeps global.
                    IsGlobalVisibility = !StringHelper.EqualsIgnoreCase(val, "local");
                }
                else
                {
                    // An unrecognised attribute rejects the whole tag when it is built, not when
                    // it runs.
                    throw new MirorelSyntaxException("mirorel:restrict", "Unknown attribute " + key + ".",the);
                }
            }
        }

        public void Execute(ScriptContext the)
        {
            // Childless restrictions do nothing here; only phase 1 runs guarded content.
            if ( CompilePhase != 1 )
                return;

            if ( IsAuthorized( the ) )
            {
                NodeEnumerator children = this.theParser.GetChildren().Iterate();

                while ( children.MoveNext() )
                {
                    ElementNode n = (ElementNode)children.GetCurrent();
                    ICacheWriter handler = (ICacheWriter)n.v;
                    // Children whose v is null are skipped.
                    if ( handler != null )
                        handler.Execute( the );
                }
            }
            else if ( theTagProcessor != null )
            {
                theTagProcessor.Execute( the );
            }
        }

        /// <summary>
        /// IsAuthorized is a method that does the logic for
        /// the mirorel:restrict keyword. It returns true if the user is authorized
        /// to use the scriptlet contents.
        /// </summary>
        /// <param name="the">the ScriptContext to process.</param>      
        public bool IsAuthorized ( ScriptContext the )
        {
            bool authorized = false;

            // Without an attribute its list keeps the initial empty value and that check matches
            // nothing; with one, the list is rebuilt from the evaluated value on every call.
            if ( reqUserScriptletNode != null )
                this.reqUsersArray = Helpers.tp( reqUserScriptletNode.S( the ) , "," );

            if ( reqRoleScriptletNode != null )
                this.reqRolesArray = Helpers.tp ( reqRoleScriptletNode.S( the ) , "," );

            if ( reqAuthTokenScriptletNode != null )
                this.reqAuthtokenArray = Helpers.tp( reqAuthTokenScriptletNode.S( the ), "," );

            // With no current request wu is null, the user name stays null, and the token can come
            // only from ResponseOptions.
            IDocumentSource wu = HttpContextAccessor.GetCurrent();
            string currUserName = null;
            string authToken = null;
            bool tokenFromUrl = false;

            if ( wu != null )
            {
                currUserName = wu.X();
                // Token lookup order: the first token key, the second token key, the "@"-prefixed
                // token key, an "@" segment of the path, then ResponseOptions.f; the first
                // non-null value wins.
                authToken = wu.Q().A(ConnectionKeys.EvdefenAuthTokenProperty);
                if ( authToken == null )
                    authToken = wu.Q().A(ConnectionKeys.MelmeTroAuthTokenProperty);
                if ( authToken == null )
                {
                    authToken = wu.Q().k("@" + ConnectionKeys.AuthTokenProperty);
                    // tokenFromUrl becomes true only when the "@" token key occurs after position
                    // 0 of the string returned by w(); it is later passed to the login query.
                    tokenFromUrl = wu.Q().w().IndexOf("@" + ConnectionKeys.AuthTokenProperty) > 0;
                }
                if ( authToken == null )
                {
                    // A path segment such as "@abc123" yields the token "abc123" and marks it as
                    // coming from the URL.
                    authToken = ExtractTargetName(wu);
                    if ( authToken != null )
                        tokenFromUrl = true;
                }
            }

            if ( authToken == null )
                authToken = the.ResponseOptions.f;

            // Evaluate the attributes and return true if there is a match.

            if ( this.reqUsersArray != null && currUserName != null )
            {
                for ( int i=0; i<reqUsersArray.GetCount(); i++)
                {
                    // User names match ignoring case, so user='Alice,Bob' accepts a current user
                    // "alice".
                    if ( StringHelper.EqualsIgnoreCase( currUserName, (string)reqUsersArray.GetItem(i) ) )
                    {
                        authorized = true;
                        break;
                    }
                }
            }

            // Roles are tried only when the user check failed; currUserName is non-null only if wu
            // was, so wu is never null inside this loop.
            if ( this.reqRolesArray != null && !authorized && currUserName != null)
            {
                for ( int i=0; i<reqRolesArray.GetCount(); i++)
                {
                    if ( wu.Y((string)reqRolesArray.GetItem(i)))
                    {
                        authorized = true;
                        break;
                    }
                }
            }

            if ( this.reqAuthtokenArray != null && ! authorized && authToken != null )
            {
                for ( int i=0; i<reqAuthtokenArray.GetCount(); i++)
                {
                    // Tokens match case-sensitively, unlike user names.
                    if ( authToken.Equals( (string)reqAuthtokenArray.GetItem(i) ) )
                    {
                        authorized = true;
                        break;
                    }
                }
            }

            // Fallback of up to three rule queries: a script rule for the current user, a login
            // check with credentials, then the script rule again with the possibly updated user
            // name.
            if ( ! authorized )
            {
                ScriptContext context = the.Clone(the.PeekProcessor(), the.Writer, the.Caller);
                context.ResponseOptions = the.ResponseOptions;
                ISchemaWriter miroRelParser = new ScriptCall(context);

                // Both paths pass through Helpers.XB before the root is cut off by its length; for
                // example script "/root/pages/a" with root "/root" becomes "/pages/a".
                string script = Helpers.XB(this.att);
                string root = Helpers.XB(the.ResponseOptions.s);
                if ( script.IndexOf(root) != -1 && root.Length < script.Length )
                    script = StringHelper.Substring(script, root.Length);

                IValueBag input = miroRelParser.CreateItem();
                input.Set(ConnectionKeys.UserProperty, currUserName);
                input.Set(ConnectionKeys.RolesProperty, "");
                if ( wu != null )
                {
                    input.Set(ConnectionKeys.MethodProperty, wu.Q().d());
                    input.Set(ConnectionKeys.IpAddressProperty, wu.Q().X());
                }
                else
                {
                    input.Set(ConnectionKeys.MethodProperty, the.GetMetaItem().d(""));
                }
                input.Set(ConnectionKeys.ScriptProperty, script);
                input.Set(ConnectionKeys.AuthTokenProperty, authToken);

                // Only the first returned row is used, and access is granted only when its allow
                // field equals "true", ignoring case.
                IValueBag[] users = miroRelParser.QueryItems(ScriptEngine.SuffixText, input);
                IValueBag userRule;
                string allow;

                if ( users != null && users.Length > 0 )
                {
                    userRule = users[0];
                    allow = userRule.GetValue(ConnectionKeys.AllowProperty);
                    // The messages are overwritten whenever a row comes back, even when it allows
                    // access.
                    topMessage = userRule.GetValue(ConnectionKeys.ErrorMessageProperty);
                    bottomMessage = userRule.GetValue(ConnectionKeys.ErrorCodeProperty);
                    if ( allow != null && StringHelper.EqualsIgnoreCase(allow, "true") )
                        authorized = true;
                }

                if ( ! authorized )
                {
                    string password = "";
                    string user = currUserName;
                    string userType = "";

                    if ( wu != null )
                    {
                        // The Authorization value is read from the item returned by FindItem("")
                        // and only when a request is present.
                        ElementInfo headers = the.FindItem("");
                        string auth = headers.d("Authorization");

                        if ( auth != null && auth.Length > 0 )
                        {
                            // The header splits into scheme and credential; only the scheme
                            // "basic" in any case is decoded, while other schemes keep the current
                            // user name, an empty password and the scheme as userType.
                            string[] authValsSplit = StringHelper.m(auth, " ");

                            if ( authValsSplit.Length > 1 )
                            {
                                userType = authValsSplit[0];
                                string encoded = authValsSplit[1];

                                if ( userType.ToLower().Equals("basic") )
                                {
                                    encoded = Helpers.Xm(encoded);
                                    // Splits on the first colon only, so "bob:pa:ss" gives user
                                    // "bob" and password "pa:ss"; with no colon the password is
                                    // empty.
                                    string[] userPass = encoded.Split(new char[] { ':' }, 2);
                                    user = userPass[0];
                                    password = userPass.Length > 1 ? userPass[1] : "";
                                }
                            }
                        }
                    }

                    // The login query runs only when there is a non-empty user or token.
                    if ( ( user != null && user.Length > 0 ) || ( authToken != null && authToken.Length > 0 ) )
                    {
                        IValueBag login = miroRelParser.CreateItem();
                        login.Set(ConnectionKeys.UserProperty, user);
                        login.Set(ConnectionKeys.PasswordProperty, password);
                        login.Set(ConnectionKeys.AuthMethodProperty, userType);
                        login.Set(ConnectionKeys.AuthTokenProperty, authToken);
                        // The flag is sent as the text "True" or "False".
                        login.Set(ConnectionKeys.AuthTokenFromUrlProperty, tokenFromUrl.ToString());

                        users = miroRelParser.QueryItems(ScriptEngine.Separator, login);

                        if ( users != null && users.Length > 0 )
                        {
                            userRule = users[0];
                            allow = userRule.GetValue(ConnectionKeys.AllowProperty);
                            topMessage = userRule.GetValue(ConnectionKeys.ErrorMessageProperty);
                            bottomMessage = userRule.GetValue(ConnectionKeys.ErrorCodeProperty);
                            // An allowing login row does not set authorized itself; it only
                            // supplies a user name for the third query and for the _mirorel item.
                            if ( allow != null && StringHelper.EqualsIgnoreCase(allow, "true") )
                            {
                                if ( wu != null )
                                    currUserName = wu.X();
                                if ( currUserName == null || currUserName.Length == 0 )
                                    currUserName = userRule.GetValue(ConnectionKeys.UserProperty);
                            }
                        }
                    }

                    // The third query repeats the first, but with the updated user name and
                    // without the token field.
                    if ( ( currUserName != null && currUserName.Length > 0 ) || ( authToken != null && authToken.Length > 0 ) )
                    {
                        input = miroRelParser.CreateItem();
                        input.Set(ConnectionKeys.UserProperty, currUserName);
                        input.Set(ConnectionKeys.RolesProperty, "");
                        if ( wu != null )
                        {
                            input.Set(ConnectionKeys.MethodProperty, wu.Q().d());
                            input.Set(ConnectionKeys.IpAddressProperty, wu.Q().X());
                        }
                        else
                        {
                            input.Set(ConnectionKeys.MethodProperty, the.GetMetaItem().d(""));
                        }
                        input.Set(ConnectionKeys.ScriptProperty, script);

                        users = miroRelParser.QueryItems(ScriptEngine.SuffixText, input);

                        if ( users != null && users.Length > 0 )
                        {
                            userRule = users[0];
                            allow = userRule.GetValue(ConnectionKeys.AllowProperty);
                            topMessage = userRule.GetValue(ConnectionKeys.ErrorMessageProperty);
                            bottomMessage = userRule.GetValue(ConnectionKeys.ErrorCodeProperty);
                            if ( allow != null && StringHelper.EqualsIgnoreCase(allow, "true") )
                                authorized = true;
                        }
                    }
                }
            }

            // On success the user name is recorded on the item stored under "_mirorel".
            if ( authorized && currUserName != null && currUserName.Length > 0 )
            {
                EngineItem keyVal = (EngineItem) the.Items.Get("_mirorel");
                keyVal.r = currUserName;
            }

            // On denial with a live request, a Basic challenge header is added, the response
            // item's status is set to 401, and wu.Y().H is called with 401.
            if ( ! authorized && wu != null)
            {
                ElementInfo newKV = the.FindItem("");
                newKV.SetValue("WWW-Authenticate","Basic realm=\"EvdeFen Web Server\"");

                ElementInfo httpKV = the.FindItem("_response");
                httpKV.SetValue("statuscode","401");
                httpKV.SetValue("statusdescription","Unauthorized.");

                wu.Y().H(401,"Unauthorized.");
            }

            return authorized;
        }

        /// <summary>
        /// This method is used to get the top message 
        /// if mirorel:restrict fails
        /// </summary>
        /// <returns>String value of the top message.</returns>
        public string GetAuthorizedUser()
        {
            // Returns the error message of the last rule row, or an empty string when no query
            // returned one.
            return this.topMessage;
        }

        /// <summary>
        /// This method is used to get the bottom message 
        /// if mirorel:restrict fails
        /// </summary>
        /// <returns>String value of the bottom message.</returns>
        public string GetAuthorizedPassword() 
        {
            // Returns the error code of the last rule row, or an empty string when no query
            // returned one.
            return this.bottomMessage;
        }

        public void SetOtherwise(ElementNode node)
        {
            // Nodes whose handler is not a CatchElement are ignored; an accepted node is passed to
            // theParser.h and becomes the fallback handler.
            if ( node.v is CatchElement )
            {
                this.theParser.h(node);
                this.theTagProcessor = (CatchElement)node.v;
            }
        }

        /// <summary>
        /// Returns the first segment of the request path after the servlet path
        /// that starts with the '@' symbol. Will chop off the prefixed '@' symbol.
        /// </summary>
        /// <param name="jc">the request to read the path from.</param>
        /// <returns>String with the segment, or null if there is none.</returns>
        public static string ExtractTargetName ( IDocumentSource jc )
        {
            string retMe = null;

            // A null request yields null.
            if ( jc == null)
                return null;

            string pathInfo = jc.Q().g();
            string servPath = jc.Q().v();
            // The servlet path's length is cut from the front of the path info; for example
            // "/srv/x/@tok/y" with servlet path "/srv" leaves "/x/@tok/y", which yields "tok".
            string reqUserPath = StringHelper.Substring(pathInfo, servPath.Length);

            // A remainder of one character or less, such as "/", has no segment to search.
            if ( reqUserPath.Length > 1 )
            {
                string[] odp = StringHelper.m(reqUserPath, "/");

                foreach (string key in odp)
                {
                    // A bare "@" segment is skipped in favour of a later one.
                    if ( key.StartsWith ("@") && key.Length > 1)
                    {
                        retMe = StringHelper.Substring(key,1);
                        break;
                    }
                }
            }
            return retMe;
        }

        /// <summary>
        /// CompileInit declares the restrict keyword in the compiled code.
        /// It must not be used when restrict has children in its document.
        /// </summary>
        /// <param name="cc">the code writer.</param>
        /// <returns>the name of the declared variable.</returns>
        public string CompileInit(CodeWriter cc)
        {
            // Blocks with children are emitted by WriteOutput; this path is only for whole-script
            // restrictions.
            if ( CompilePhase == 1 )
                throw new ProviderException("mirorel:compile", "The block MIRORELRestrictKeyWord only should not be compiled via compileInit.");

            if ( theParser != null )
                cc.WriteMember(theParser).NewLine();

            // The arguments follow the constructor state: phase, the three attribute values,
            // visibility, and the literal text "getFileBeingParsed()".
            string name = cc.DeclareVariable("MIRORELRestrictKeyWord", new object[] { CompilePhase, reqUserScriptletNode, reqRoleScriptletNode,
                    reqAuthTokenScriptletNode, IsGlobalVisibility, "getFileBeingParsed()" });
            cc.EndStatement();

            return name;
        }

        public void WriteOutput(CodeWriter cc)
        {
            // Childless restrictions must be emitted through CompileInit instead.
            if (CompilePhase == 0)
                throw new ProviderException("mirorel:compile", "The file MIRORELRestrictKeyWord only should be compiled via MIRORELRootKeyWord.");

            if ( theParser != null )
                cc.WriteMember(theParser).NewLine();
            // Emits an if statement that calls isAuthorized, mirroring Execute: the children's
            // output goes inside the branch.
            cc.Write("if (").WriteCall("MIRORELRestrictKeyWord", new object[] { CompilePhase, reqUserScriptletNode, reqRoleScriptletNode,
                    reqAuthTokenScriptletNode, IsGlobalVisibility, "getFileBeingParsed()" }).Write(".isAuthorized(").WriteName().Write(")) {").NewLine().Indent();

            NodeEnumerator children = theParser.GetChildren().Iterate();

            while ( children.MoveNext() )
            {
                ElementNode n = (ElementNode)children.GetCurrent();
                ICacheWriter handler = (ICacheWriter)n.v;
                if ( handler != null )
                    handler.WriteOutput(cc);
            }

            // The else branch is emitted only when a catch element was attached through
            // SetOtherwise.
            if ( theTagProcessor != null)
            {
                cc.Dedent().Write("} else {").NewLine().Indent();
                theTagProcessor.WriteOutput(cc);
            }

            cc.Dedent().Write("}").NewLine();
        }

        /// <summary>
        /// Replaces the script path that IsAuthorized matches rules against.
        /// </summary>
        public void SetScript(string c)
        {
            this.att = c;
        }
    }
}
