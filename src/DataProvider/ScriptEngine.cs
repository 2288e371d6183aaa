/*
 * Holds the per-connection services (Session, ContextConfig and host lookup) and creates script
 * executions from them. CreateExecution builds a ScriptContext, copies proxy and connection
 * settings into its response options and returns it wrapped in a ScriptCall. ApplyParameters then
 * unwraps that call, loads request parameters into the _input item and applies the @ format
 * switches and the feed link. Release closes the session and the finalizer calls it. Static
 * members keep process-wide settings and type and handler tables shared by all engines.
 */
using System;

namespace DataProvider {
    class ScriptEngine
    {
        private static void ApplyFeedLink(ScriptContext context)
        {
          // The title comes from the current output frame, so this must run after the context's
          // output stack has been set up.
          ElementInfo output=context.PeekOutput();
          string title=Helpers.GetTitle(output);
          ElementInfo meta=context.EnsureItem("_meta");
          // The link is the base URL with the @html switch, so following it gives the HTML format
          // of the same script.
          meta.SetAttributeValue("rss:link",Helpers.GetBaseUrl()+"?@html");
          context.ResponseOptions.Title=title;
        }
        // variables
        string connection=null;
        string name=null;
        ContextConfig config=null;
        Session session=null;
        /// <summary>
        /// Within this class the value is never reassigned, so each execution's ResponseOptions
        /// receives it unchanged.
        /// </summary>
        string serialNumber="INVALID_UNDEFINED_SNO";
        int state=0;
        IChainedLookup host=null;
        ITypeResolver pool=null;

        /// <summary>Create a MIRORELContext.</summary>
        public ScriptEngine(string connection,string name)
        {
            // A null connection becomes an empty string, so SettingsFile and ConnectionPath always
            // get a non-null string.
            if (connection==null) {
                this.connection="";
            } else {
                this.connection=connection;
            }
            this.name=name;
            SettingsFile settings=new SettingsFile(this.connection);
            // The session needs this engine, the config needs the session and the host needs both
            // the name and the config, so this order is required; ScriptContext reads all three.
            session=new Session(this);
            config=new ContextConfig(session);
            this.host=new HostLookup(this.name,config);
        }
        public IChainedLookup GetHost() {
            IChainedLookup current=this.host;
            return current;
        }
        public string GetConnection() {
            string current=connection;
            return current;
        }
        public ContextConfig GetContext() {
            ContextConfig current=config;
            return current;
        }
        public Session GetSession() {
            Session current=session;
            return current;
        }
        /// <summary>Initializes the context's global item system from the given MIRORELGroup.</summary>
        public void ApplyParameters(ISchemaWriter writer,System.Collections.Hashtable parameters) {
            // The writer must be the ScriptCall returned by CreateExecution, because the cast
            // throws for any other ISchemaWriter.
            ScriptContext context=((ScriptCall)writer).GetContext();
            ElementInfo input=context.EnsureItem("_input");
            // Remove all data from input items - this includes special items like
            // "*" and '@' items, but not "$":
            input.WriteText("*");
            // Now set the item data into the item object:
            if (parameters!=null) {
                System.Collections.IEnumerator keys=parameters.Keys.GetEnumerator();
                while (keys.MoveNext()) {
                    string key=(string)keys.Current;
                    string variableName=key;    // Variable to hold the modified var name
                    // Convert element names to acceptable variable names.
                    // The only situation we need to worry about at this point
                    // are the single-char variables: "?" and "@"
                    if (Helpers.ValidateName(key)==null) {
                        variableName=ValueHelper.ToVariableName(key);
                    }
                    
                    object value=parameters[key];
                    // A string is set once under the name. A sequence of strings is added value by
                    // value under the name with "#" appended, so key "id" with values "1" and "2"
                    // gives two calls on "id#". A value of any other type is ignored.
                    if (value is string) {
                        input.SetRawValue(variableName,(string)value);
                    } else if (value is System.Collections.Generic.IEnumerable<string>) {
                        System.Collections.Generic.IEnumerable<string> values=(System.Collections.Generic.IEnumerable<string>)value;
                        foreach (string item in values) {
                            input.SetRawValue(variableName + "#",item);
                        }
                    }
                }
            }
            // Format switches are read from _input, so they must be applied after the parameters
            // are loaded; the feed link then reads the current output.
            context.ApplyFormatAttributes();
            ApplyFeedLink(context);
        }
        public ISchemaWriter CreateExecution(FormatDispatcher dispatcher,ResponseStream writer,ResponseStream caller)
        {
            ScriptContext context=null;
            // The dispatcher becomes the bottom processor on the new context's processor stack.
            context=new ScriptContext(this,dispatcher,writer,caller);
            IDocumentSource source=HttpContextAccessor.GetCurrent();
            // Initialization is skipped when no current document source is available.
            if (source!=null) {
                source.Initialize();
            }
            
            SettingsFile settings=new SettingsFile(connection);
            context.ResponseOptions.ContextName=this.name;
            // Each setting is copied only when present, so absent settings leave the
            // ResponseOptions values unchanged.
            string value=settings.GetValue("proxy_server");
            if (value!=null) {
                context.ResponseOptions.ProxyServer=value;
            }
            value=settings.GetValue("proxy_port");
            if (value!=null) {
                context.ResponseOptions.ProxyPort=value;
            }
            value=settings.GetValue("proxy_user");
            if (value!=null) {
                context.ResponseOptions.ProxyUser=value;
            }
            value=settings.GetValue("proxy_password");
            if (value!=null) {
                context.ResponseOptions.ProxyPassword=value;
            }
            value=settings.GetValue("proxy_ssl");
            if (value!=null) {
                context.ResponseOptions.ProxySsl=value;
            }
            value=settings.GetValue("");
            if (value!=null) {
                context.ResponseOptions.ProxyOption=value;
            }
            value=settings.GetValue("proxy_auto");
            if (value!=null) {
                context.ResponseOptions.ProxyAuto=value;
            }
            context.ResponseOptions.ConnectionPath=connection;
           
            context.ResponseOptions.SerialNumber=this.serialNumber;
            // ApplyParameters later unwraps this ScriptCall to reach the context.
            ISchemaWriter call=new ScriptCall(context);
            return call;
        }
        /// <summary> Disposes all resources associated with this MIRORELContext. </summary>
        public void Release() {
            // After the first call the session is null, so calling Release again does not close it
            // twice.
            if (session!=null) {
                session.Close();
            }
            session=null;
            config=null;
        }
        /// <summary> Called when the garbage collector (GC) releases an MIRORELContext. This
        /// method will ensure this object's resources are disposed.
        /// </summary>
        ~ScriptEngine() {
            // Exceptions from Release are swallowed so that finalization never throws.
            try {
                this.Release();
            } catch (Exception e) {
            }
        }
        /// <summary>Get the MIRORELExecutionPath of the current context.</summary>
        public ITypeResolver GetPool() {
            ITypeResolver current=pool;
            return current;
        }
        /// <summary>Set the MIRORELExecutionPath for this context.</summary>
        public void SetPool(ITypeResolver resolver) {
            pool=resolver;
        }
        /// <summary>
        /// These static fields are shared by every engine in the process.
        /// </summary>
        public static bool Enabled=false;
        public static string ImportPrefix="";
        public static string ExportPrefix="";
        public static string Separator="";
        public static string SuffixText="";
        public static string TagText="";
        public static string Label="";
        public static string PlatformName=".NET";
        private static HeaderCollection globalItems=new HeaderCollection();
        private static NodeList types=new NodeList();
        private static NodeList handlers=new NodeList();
        private static NodeList handlerSlots=new NodeList();

        public static HeaderCollection GetGlobalItems() {
            HeaderCollection items=globalItems;
            return items;
        }

        /// <summary>
        /// The runtime types are compared and the loop does not stop early, so the last match wins:
        /// with types A, B, A and a node of type A the result is 2. The result is -1 when nothing
        /// matches.
        /// </summary>
        public static int FindTypeIndex(INamedNode node) {
            int index=-1;
            for (int i=0;i<types.Count();i++) {
                INamedNode candidate=(INamedNode)types.Get(i);
                if (node.GetType()==candidate.GetType()) {
                    index=i;
                }
            }
            int found=index;
            return found;
        }

        /// <summary>
        /// An index of -1 gives null, while a valid index whose slot holds null gives an empty
        /// array.
        /// </summary>
        public static IValueBag[] GetHandlers(int index) {
            IValueBag[] list=null;
            if (index!=-1) {
                list=(IValueBag[])handlers.Get(index);
                if (list==null) {
                    list=new IValueBag[0];
                }
            }
            IValueBag[] result=list;
            return result;
        }
      
        public static void SetHandler(IValueBag handler,int index) {
            handlerSlots.Set(index,(object)handler);
        }
    }
}
