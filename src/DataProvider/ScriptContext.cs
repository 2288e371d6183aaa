/*
 * Holds the state of one script execution and runs nested scripts and commands within it. Items
 * maps names to ElementInfo objects; the constructor seeds the reserved underscore items and
 * helper items. Four stacks, for outputs, locals, metas and processors, track the current frame;
 * RunRequest pushes the frames it is given, sends the request and pops them again.
 * ApplyFormatAttributes reads the @ switches found in the _input item and sets ResponseOptions
 * from them. Resolver looks up records, blocks, methods, templates, commands and formatters for
 * this context.
 */
using System;
using System.Reflection;
using System.Data;

namespace DataProvider {
    class ScriptContext {
        /// <summary>
        /// Code here reads processors both through Peek and through GetAt(0), and InsertProcessor
        /// puts a processor at the index GetAt(0) reads.
        /// </summary>
        ItemStack processors;
        ItemStack outputs;
        internal HeaderCollection Items;
        internal IChainedLookup Provider;
        ItemStack metas;
        ItemStack locals;
        internal Resolver Resolver;
        /// <summary>
        /// It starts with a single null entry, which RunScript peeks to build each script request.
        /// </summary>
        internal ItemStack ContextStack;
        ScriptEngine engine=null;
        internal HeaderCollection Cache=new HeaderCollection();
        internal IExpressionVisitor Listener=null;
        internal string NewLine="\n";
        public ResponseOptions ResponseOptions=new ResponseOptions();
        internal HeaderCollection Globals=new HeaderCollection();
        internal int ResultCode=0;
        internal bool Finished=false;
        internal bool Verbose=false;
        public ResponseStream Writer=null;
        public ContextConfig Config=null;
        internal string OutputPrefix="";
        internal ResponseStream Caller=null;
        internal Session Dispatcher=null;
        internal HeaderCollection Variables=new HeaderCollection();
        /// <summary>
        /// Keys are the upper-cased object names, so "Foo" and "FOO" share one slot.
        /// </summary>
        HeaderCollection objects=new HeaderCollection();

        /// <summary>Installs the listener in the listener list.</summary>
        public void Register(ScriptListener listener) {
            // Listeners share the Globals collection with other globals, keyed by the normalized
            // listener name, so Unregister must normalize the name in the same way.
            this.Globals.Put(Helpers.NormalizeKey(listener.Name),listener);
        }
        /// <summary>Removes the listener from the listener list.</summary>
        public void Unregister(ScriptListener listener) {
            // Removal happens only when an entry exists under the normalized name; otherwise
            // nothing changes.
            if (this.Globals.Get(Helpers.NormalizeKey(listener.Name))!=null) {
                this.Globals.Remove(Helpers.NormalizeKey(listener.Name));
            }
        }
        public void RunScript(string name,ElementInfo output,IParameterBinder processor,ElementInfo local,ElementInfo meta) {
            // The request is built from the entry at the top of ContextStack, which is the null
            // pushed by the constructor unless more entries have been pushed.
            IPageRequest request=Helpers.CreateRequest(this,(string)ContextStack.Peek(),name);
            RunRequest(request,output,processor,local,meta,name);
        }
        public void RunCommand(INamedNode command,ElementInfo output,IParameterBinder processor,ElementInfo local,ElementInfo meta) {
            IPageRequest request=new CommandRequest(command);
            RunRequest(request,output,processor,local,meta,Helpers.GetName(command));
        }
        private void RunRequest(IPageRequest request,ElementInfo output,IParameterBinder processor,ElementInfo local,ElementInfo meta,string scriptName) 
        {
            
            // Each frame is pushed only when it is non-null, and the finally block pops exactly
            // those frames, so the stacks stay balanced even when Send throws.
            try {
                if (output!=null) {
                    PushOutput(output);
                }
                if (local!=null) {
                    PushLocal(local);
                }
                if (meta!=null) {
                    PushMeta(meta);
                }
                if (processor!=null) {
                    SetProcessor(processor);
                }
                // Only the first script or command run in this context names the response; nested
                // runs keep that name.
                if (ResponseOptions.ScriptName==null) {
                    ResponseOptions.ScriptName=scriptName;
                }
                request.Send(this,true);
            } finally {
                if (output!=null) {
                    PopOutput();
                }
                if (local!=null) {
                    PopLocal();
                }
                if (meta!=null) {
                    PopMeta();
                }
                if (processor!=null) {
                    PopProcessor();
                }
            }
        }
        /// <summary>Defers to render the results of the given string according to the provided RenderModule.</summary>
        public void Dispatch(string name,ElementInfo output,IValueConsumer consumer,ElementInfo local,ElementInfo meta) {
            // The call is passed unchanged to the Session taken from the engine in the
            // constructor.
            this.Dispatcher.Dispatch(name,output,consumer,local,meta);
        }
        public ElementInfo CreateItem() {
            ElementInfo item=new ElementInfo();
            return item;
        }
        public ScriptContext(ScriptEngine engine,IParameterBinder processor,ResponseStream writer,ResponseStream caller) {
            this.engine=engine;
            // The engine must not be null, because config, host and session are all read from it
            // here.
            Config=engine.GetContext();
            Provider=engine.GetHost();
            Dispatcher=engine.GetSession();
            Resolver=new Resolver();
            SetCallerContext(caller);
            Writer=writer;
            this.Items=new HeaderCollection();
            outputs=new ItemStack();
            this.locals=new ItemStack();
            metas=new ItemStack();
            processors=new ItemStack();
            ContextStack=new ItemStack();
            // This null entry gives RunScript something to peek before any context has been
            // pushed.
            ContextStack.Push(null);
            // EnsureItem is used because GetOrCreateItem refuses names starting with '_', and
            // these reserved items must exist from the start.
            ElementInfo input=EnsureItem("_input");
            GetItems().Put("_input",input);
            ElementInfo meta=EnsureItem("_meta");
            EnsureItem("_response");
            ElementInfo output=EnsureItem("_output");
            // _input becomes a child of _output, so the output tree contains the input data.
            output.AppendChild(input);
            GetItems().Put("_output",output);
            // _output becomes the bottom output frame and the bottom local frame, _meta the bottom
            // meta frame and the given processor the bottom processor, so the Peek methods work
            // before any RunRequest call.
            PushOutput(output);
            PushLocal(output);
            PushMeta(meta);
            processors.Push(processor);
            ElementInfo proxy=new ProxyNode(this);
            // The single-character name "_" maps to a ProxyNode that wraps this context.
            GetItems().Put("_",proxy);
            IDocumentSource documentSource=HttpContextAccessor.GetCurrent();
            RequestItem requestItem=new RequestItem(this);
            GetItems().Put(RequestItem.ItemName,requestItem);
            AboutItem aboutItem=new AboutItem(this);
            GetItems().Put("_about",aboutItem);
            ContextItem contextItem=new ContextItem(this);
            GetItems().Put("_context",contextItem);
            SessionItem sessionItem=new SessionItem(this);
            GetItems().Put(SessionItem.ItemName,sessionItem);
            EngineItem engineItem=new EngineItem(this);
            GetItems().Put("_mirorel",engineItem);
            // This must run after Provider has been set, because the lookup chain is built from
            // it.
            InitializeLookup();
        }
        private void InitializeLookup() {
            // The pool lookup, built from the host lookup and the engine's pool, is wrapped in a
            // CachedLookup, and the result becomes the response lookup returned by
            // GetResultWriter.
            IIndexedLookup poolLookup=new PoolLookup(Provider,this.engine.GetPool());
            IIndexedLookup lookup=new CachedLookup(poolLookup,Provider);
            ResponseOptions.Lookup=lookup;
        }
        public void RemoveItem(string name) {
            try {
                string key=Helpers.NormalizeName(name);
                // Reserved names starting with '_' are never removed, and a ProviderException from
                // normalizing the name is swallowed, so both cases do nothing.
                if (key[0]=='_') {
                    return;
                }
                ElementInfo item=(ElementInfo)GetItems().Get(key);
                if (item!=null) {
                    GetItems().Remove(key);
                    // The removed item's Name is cleared.
                    item.Name="";
                }
            } catch (ProviderException) {
            }
        }
        public void Flush() {
            // Nothing happens when no listener is set.
            if (Listener!=null) {
                Listener.Visit(this);
            }
        }
        public IParameterBinder GetProcessor() {
            IParameterBinder processor=(IParameterBinder)processors.GetAt(0);
            return processor;
        }
        public ElementInfo GetMetaItem() {
            ElementInfo meta=(ElementInfo)metas.GetAt(0);
            return meta;
        }
        public HeaderCollection GetItems() {
            HeaderCollection items=this.Items;
            return items;
        }
        /// <summary>Gets the MIRORELDataSource associated with the given name.</summary>
        public IExpressionBuilder GetRecord(string name) {
            IExpressionBuilder record=Resolver.ResolveRecord(name,this);
            return record;
        }
        public IJoinBuilder GetBlock(string name) {
            IJoinBuilder block=Resolver.ResolveBlock(name,this);
            return block;
        }
        /// <summary>Gets the result of the function associated with the package and function names.</summary>
        public object InvokeFunction(string packageName,string functionName,string[] arguments) 
        {
            object result=null;
            try {
                // The method is invoked as a static method, since the target is null. With 2
                // arguments and a 2-parameter method the strings are passed as they are; with a
                // 3-parameter method the values are a ScriptCall over this context followed by the
                // 2 strings. Any other parameter count leaves the result null.
                MethodInfo method=Resolver.ResolveMethod(packageName,functionName,arguments,this);
                ParameterInfo[] parameters=method.GetParameters();
                if (parameters.Length==arguments.Length) {
                    // The string array is passed as the object array through array covariance, so
                    // each parameter receives one argument string.
                    result=method.Invoke(null,(object[])arguments);
                } else if (parameters.Length==arguments.Length+1) {
                    object[] values=new object[parameters.Length];
                    values[0]=new ScriptCall(this);
                    SystemUtil.CopyArray(arguments,0,values,1,arguments.Length);
                    result=method.Invoke(null,values);
                }
            } catch (System.Exception e) {
                throw new ProviderException("mirorel:invoke_function","The function '"+packageName+"."+functionName+"' could not be found. The error was: "+ExceptionFormatter.Format(e));
            }
            object value=result;
            return value;
        }
        /// <summary>Gets the item with the given name from this process (item map).</summary>
        public ElementInfo FindItem(string name) {
            ElementInfo item=this.TryFindItem(name);
            return item;
        }
        /// <summary>Gets the item with the given name from this process (item map), creating it
        /// if it has not yet been created.</summary>
        public ElementInfo GetOrCreateItem(string name) {
            // The name is normalized first. An existing item is returned even when its name starts
            // with '_', but creating a new item with such a name is refused. A new item gets the
            // normalized key as its Name.
            string key=Helpers.NormalizeName(name);
            ElementInfo item=(ElementInfo)GetItems().Get(key);
            if (item==null) {
                if (key[0]=='_') {
                    throw new ProviderException("mirorel:create_item","Item names starting with the character '_' are reserved for internal items.Such items cannot be created.");
                }
                item=new ElementInfo();
                GetItems().Put(key,item);
                item.Name=key;
            }
            ElementInfo found=item;
            return found;
        }
        /// <summary>Gets the item with the given name from this process (item map), creating it
        /// if it has not yet been created.</summary>
        public ElementInfo EnsureItem(string name) {
            // Unlike GetOrCreateItem, the name is used exactly as given, with no normalization and
            // no check for reserved names; the constructor creates the underscore items through
            // this method.
            ElementInfo item=(ElementInfo)GetItems().Get(name);
            if (item==null) {
                item=new ElementInfo();
                GetItems().Put(name,item);
                item.Name=name;
            }
            ElementInfo found=item;
            return found;
        }
        public ITemplateEvaluator ResolveFunction(string name) {
            ITemplateEvaluator evaluator=Resolver.ResolveTemplate(name,this);
            return evaluator;
        }
        /// <summary>Gets the item with the given name from this process without creating it.</summary>
        public ElementInfo TryFindItem(string name) {
            try {
                // A name that fails normalization gives null instead of an exception.
                string key=Helpers.NormalizeName(name);
                return (ElementInfo)GetItems().Get(key);
            } catch (ProviderException) {
                return null;
            }
        }
        /// <summary>Gets the item with the given name from this process without creating it.</summary>
        public ElementInfo FindItemByName(string name) {
            // The raw name is looked up without normalization, so this only finds items stored
            // under that exact key.
            return (ElementInfo)GetItems().Get(name);
        }
        public IIndexedLookup GetResultWriter() {
            IIndexedLookup lookup=ResponseOptions.Lookup;
            return lookup;
        }
        public INamedNode ResolveCommand(string name) {
            INamedNode command=Resolver.ResolveCommand(name,this);
            return command;
        }
        public IStateHolder ResolveFormatter(string name) {
            IStateHolder formatter=Resolver.ResolveFormatter(name,this);
            return formatter;
        }
        /// <summary>Gets the parent process variables of this process.</summary>
        public ResponseStream GetCaller() {
            ResponseStream caller=GetCallerInternal();
            return caller;
        }
        public string GenerateUniqueName(string prefix) {
          // With prefix "row", candidates "row1", "row2" and so on are tried until one is not an
          // item key; a null or empty prefix gives "_default1" first. The name is not stored, so a
          // later call can return the same name until an item takes it.
          lock (this) {
            if (prefix==null || prefix.Equals("")) {
                prefix="_default";
            }
            int counter=1;
            while (true) {
                string candidate=string.Concat(prefix,counter++);
                if (FindItemByName(candidate)==null) {
                    string unique=candidate;
                    string result=unique;
                    return result;
                }
            }
          }
        }
        /// <summary>Creates a new MIRORELProcess based on the data of this MIRORELProcess.</summary>
        public ScriptContext Clone(IParameterBinder processor,ResponseStream writer,ResponseStream caller) {
            // The new context builds its own fresh items and stacks. Only the meta frame and
            // Globals come from this context.
            ScriptContext clone=new ScriptContext(this.engine,processor,writer,caller);
            ElementInfo meta=PeekMeta();
            clone.Items.Put("_meta",meta);
            // The constructor pushed the clone's own fresh _meta; it is popped and replaced by
            // this context's current meta, which is also stored as the clone's _meta item.
            clone.PopMeta();
            clone.PushMeta(meta);
            clone.Globals=this.Globals;
            ScriptContext copy=clone;
            return copy;
        }
        /// <summary>Creates a new instance of a RSF Service.</summary>
        public object CreateService(string name) {
            object service=null;
            // Only the three exact, case-sensitive names create a service; any other name, and
            // null, gives null.
            if (name==null) {
                service=null;
            } else if (name.Equals("file.service")) {
                service=new ResourceLoader(this);
            } else if (name.Equals("language.service")) {
                service=new LanguageService(this);
            } else if (name.Equals("log.service")) {
                service=new LogService(this);
            } else {
                service=null;
            }
            return service;
        }
        public IParameterBinder PeekProcessor() {
            IParameterBinder processor=(IParameterBinder)processors.Peek();
            return processor;
        }
        public ElementInfo PeekOutput() {
            ElementInfo output=(ElementInfo)outputs.Peek();
            return output;
        }
        public ElementInfo PeekMeta() {
            ElementInfo meta=(ElementInfo)metas.Peek();
            return meta;
        }
        public ElementInfo PeekLocal() {
            ElementInfo local=(ElementInfo)this.locals.Peek();
            return local;
        }
        public IParameterBinder PopProcessor() {
            IParameterBinder popped;
            try {
                // Any exception from Pop, such as one on an empty stack, becomes a null return,
                // which the other Pop methods also do.
                popped=(IParameterBinder)processors.Pop();
            } catch (System.Exception e) {
                popped=null;
            }
            IParameterBinder processor=popped;
            return processor;
        }
        public ElementInfo PopOutput() {
            ElementInfo popped;
            try {
                popped=(ElementInfo)outputs.Pop();
            } catch (System.Exception e) {
                popped=null;
            }
            ElementInfo output=popped;
            return output;
        }
        public ElementInfo PopMeta() {
            ElementInfo popped;
            try {
                popped=(ElementInfo)metas.Pop();
            } catch (System.Exception e) {
                popped=null;
            }
            ElementInfo meta=popped;
            return meta;
        }
        public ElementInfo PopLocal() {
            ElementInfo popped;
            try {
                popped=(ElementInfo)this.locals.Pop();
            } catch (System.Exception e) {
                popped=null;
            }
            ElementInfo local=popped;
            return local;
        }
        public void ApplyFormatAttributes() {
            // Only keys starting with '@' are handled, each with the first value of its list. Each
            // branch sets format, mode or other response options; a key that matches no branch is
            // cleared from _input.
            ElementInfo input=EnsureItem("_input");
            ElementInfo meta=PeekMeta();
            NodeList keys;
            keys=input.GetKeys("*");
            for (int i=0;i<keys.Count();i++) {
                string key=(string)keys.ItemAt(i);
                string value=(string)input.GetList(key,true).ItemAt(0);
                bool isFormat=false;
                if (key.StartsWith("@")) {
                    // An @format key is rewritten to '@' plus its value, so "@format=json" is
                    // handled as "@json". A value that matches no later branch falls to the
                    // isFormat case and becomes the format text as given.
                    if (key.Equals("@format")) {
                        isFormat=true;
                        key="@"+value;
                    }
                    if (key.Equals("@html")) {
                        ResponseOptions.Format="html";
                    } else if (key.Equals("@html-x")) {
                        ResponseOptions.Format="html";
                        Helpers.ApplyFormatOptions("ex_non_rss",ResponseOptions);
                    } else if (key.Equals("@info")) {
                        ResponseOptions.Mode="info";
                    } else if (key.Equals("@info-j")) {
                        ResponseOptions.Format="info-j";
                        ResponseOptions.Mode="info";
                    } else if (key.Equals("@x-http-method")) {
                        // The method override is recorded only when the meta's current method is
                        // null, post or get in any case, and it is stored in lower case.
                        string method=meta.GetString("",false);
                        if (method==null || StringHelper.EqualsIgnoreCase(method,"post") || StringHelper.EqualsIgnoreCase(method,"get")) {
                            meta.SetAttributeValue("data:httpmethod",value.ToLower());
                        }
                    } else if (key.Equals("@odata")) {
                        ResponseOptions.Format="odata";
                    } else if (key.Equals("@odataj")) {
                        ResponseOptions.Format="odata_json";
                    } else if (key.Equals("@infoxml")) {
                        ResponseOptions.Format="infoxml";
                        ResponseOptions.Mode="info";
                    } else if (key.Equals("@json")) {
                        ResponseOptions.Format="json";
                    } else if (key.Equals("@json-x")) {
                        ResponseOptions.Format="json";
                        Helpers.ApplyFormatOptions("ex_non_rss",ResponseOptions);
                    } else if (key.Equals("@jsonp") || key.Equals("@callback")) {
                        ResponseOptions.Format="jsonp";
                        if (Helpers.IsNullOrEmpty(value)) {
                            NodeList callbackList=input.GetList("callback",true);
                            if (callbackList!=null) {
                                value=(string)callbackList.ItemAt(0);
                            }
                        }
                        if (Helpers.IsNullOrEmpty(value)) {
                            NodeList jsonpList=input.GetList("jsonp",true);
                            if (jsonpList!=null) {
                                value=(string)jsonpList.ItemAt(0);
                            }
                        }
                        if (Helpers.IsNullOrEmpty(value)) {
                            value="jsonpResponse";
                        }
                        ResponseOptions.Callback=value;
                    } else if (key.Equals("@rss")) {
                        ResponseOptions.Format="rss";
                    } else if (key.Equals("@csv")) {
                        ResponseOptions.Format="csv";
                    } else if (key.Equals("@console")) {
                        ResponseOptions.Format="console";
                    } else if (key.Equals("@csv-x")) {
                        ResponseOptions.Format="csv";
                        Helpers.ApplyFormatOptions("ex_non_rss",ResponseOptions);
                    } else if (key.Equals("@tsv")) {
                        ResponseOptions.Format="tsv";
                    } else if (key.Equals("@tsv-x")) {
                        ResponseOptions.Format="tsv";
                        Helpers.ApplyFormatOptions("ex_non_rss",ResponseOptions);
                    } else if (key.Equals("@ctable")) {
                        ResponseOptions.CompactTable=true;
                    } else if (key.Equals("@infocon")) {
                        ResponseOptions.Mode="info";
                        ResponseOptions.Format="infocon";
                    } else if (key.Equals("@igoogle")) {
                        // Only the value "info" selects info mode; any other value turns on gadget
                        // mode and leaves the format unchanged.
                        if (value.Equals("info")) {
                            ResponseOptions.Mode="info";
                            ResponseOptions.Format="googlegadgetinfo";
                        } else {
                            ResponseOptions.GadgetMode=true;
                        }
                    } else if (key.Equals("@xls")) {
                        ResponseOptions.Format="iqy";
                        ResponseOptions.Mode="info";
                    } else if (key.Equals("@xls-x")) {
                        ResponseOptions.Format="iqy";
                        ResponseOptions.Mode="info";
                        Helpers.ApplyFormatOptions("ex_non_rss",ResponseOptions);
                    } else if (key.Equals("@atom")) {
                        ResponseOptions.Format="atom";
                    } else if (key.Equals("@csize")) {
                        ResponseOptions.ChunkSize=value;
                    } else if (key.Equals("@soap")) {
                        ResponseOptions.Format="soap";
                    } else if (key.Equals("@fmtoptions")) {
                        Helpers.ApplyFormatOptions(value,ResponseOptions);
                    } else if (key.Equals("@wsdl")) {
                        ResponseOptions.Mode="info";
                        ResponseOptions.Format="wsdl";
                    } else if (key.StartsWith("@odata")) {
                        ResponseOptions.Format="odata";
                    } else if (key.StartsWith("@dsdefault")) {
                        ResponseOptions.Format="dsdefault";
                    } else if (key.Equals("@phone")) {
                        ResponseOptions.Format="phone";
                    } else if (key.Equals("@phoneinfo")) {
                        ResponseOptions.Format="phoneinfo";
                        ResponseOptions.Mode="info";
                    } else if (key.Equals("@"+ConnectionKeys.AuthTokenProperty)) {
                        ResponseOptions.AuthToken=value;
                    } else if (isFormat) {
                        ResponseOptions.Format=value;
                    } else if (key.StartsWith("@ns:")) {
                        NamespaceInfo namespaceInfo=new NamespaceInfo();
                        // "xml" is put before the key text taken from index 1, so "@ns:a" is
                        // parsed in the same form as "@xmlns:a" below. The namespace is added to
                        // _input only when parsing yields a prefix.
                        namespaceInfo.Parse("xml"+StringHelper.Substring(key,1)+"="+value);
                        if (namespaceInfo.Prefix!=null) {
                            input.SetAttribute(namespaceInfo.Prefix,namespaceInfo.Uri);
                        }
                    } else if (key.StartsWith("@xmlns:")) {
                        NamespaceInfo namespaceInfo=new NamespaceInfo();
                        namespaceInfo.Parse(StringHelper.Substring(key,1)+"="+value);
                        if (namespaceInfo.Prefix!=null) {
                            input.SetAttribute(namespaceInfo.Prefix,namespaceInfo.Uri);
                        }
                    } else {
                        // Any other '@' key has its list on _input set to null.
                        input.SetListValue(key,(NodeList)null);
                    }
                }
            }
        }
        public void SetProcessor(IParameterBinder processor) {
            processors.Push(processor);
        }
        public void PushOutput(ElementInfo output) {
            outputs.Push(output);
        }
        public void ProcessWithCurrent(ElementInfo item) {
            // This uses the processor at Peek, while ProcessWithTop below uses the one at
            // GetAt(0).
            IParameterBinder processor=PeekProcessor();
            processor.ProcessItem(this,item);
        }
        public void ProcessWithTop(ElementInfo item) {
            IParameterBinder processor=(IParameterBinder)processors.GetAt(0);
            processor.ProcessItem(this,item);
        }
        public void PushMeta(ElementInfo meta) {
            metas.Push(meta);
        }
        public void PushLocal(ElementInfo local) {
            this.locals.Push(local);
        }
        public void InsertProcessor(IParameterBinder processor) {
            // The processor goes to index 0, the position GetProcessor and ProcessWithTop read,
            // and the existing processors are not removed.
            processors.InsertAt(processor,0);
        }
        public void SetResultCode(int code) {
            ResultCode=code;
        }
        /// <summary>Sets the parent process.</summary>
        public void SetCallerContext(ResponseStream caller) {
            Caller=caller;
        }
        /// <summary>Gets the parent process of this process.</summary>
        public ResponseStream GetCallerInternal() {
            ResponseStream caller=Caller;
            return caller;
        }
        public ResponseOptions GetResponseOptions() {
            ResponseOptions options=ResponseOptions;
            return options;
        }
        /// <summary>Gets an object from the cache that is mapped to the given name.</summary>
        public object GetObject(string name) {
            string key;
            if (name!=null) {
                // A null name gives null without touching the map.
                key=name.ToUpper();
                if (objects.ContainsKey(key)) {
                    object value=objects.Get(key);
                    return value;
                }
            }
            return null;
        }
        /// <summary>Sets an object to the cache that is mapped to the given name.</summary>
        public void SetObject(string name,object value) {
            if (name!=null) {
                string key=name.ToUpper();
                // A null value removes any entry under the name, while a null name throws instead
                // of being ignored.
                if (value!=null) {
                    objects.Put(key,value);
                } else {
                    if (objects.ContainsKey(key)) {
                        objects.Remove(key);
                    }
                }
            } else {
                throw new ProviderException("mirorel:setObject","The 'objName' can not be null.");
            }
        }
    }
}
