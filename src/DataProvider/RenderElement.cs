/*
 * Handles a render tag that runs another script template in a cloned context. The constructor maps
 * attributes and requires template or templatedata, and SetOtherwise attaches catch and finally
 * children. Render loads the script, rejects it if its name matches an entry of ResponseOptions.G,
 * and pushes it there. It then clones the context with an output stream chosen from saveas, to and
 * onerror, links input and output items, and runs the script. Captured bytes go to the caller or
 * into a named value. Errors pass through the catch handlers, and the finally part runs after
 * G.B().
 */
using System;
using System.IO;

namespace DataProvider {
    internal sealed class RenderElement : ICacheWriter, IRowPrinter, IParameterBinder {
        private ElementNode element;
        private AttributeValue input;
        private AttributeValue output;
        private AttributeValue destination;
        private AttributeValue saveAs = null;
        private AttributeValue templateData = null;
        private AttributeValue template = null;
        /// <summary>
        /// At most one; SetOtherwise throws on a second finally.
        /// </summary>
        internal FinallyNode finallyElement = null;
        private NodeList catches = new NodeList();
        /// <summary>
        /// Set by SetOtherwise when a child other than catch or finally is attached.
        /// </summary>
        private string errorMessage = null;
        /// <summary>
        /// Holds the exception to rethrow after the finally part. It is cleared before being
        /// thrown, so the next render starts clean.
        /// </summary>
        private ProviderException pendingException = null;
        /// <summary>
        /// Shared by every render of this element and appended under "_input" each time. It is also
        /// passed to Helpers.W with the template source.
        /// </summary>
        private ElementInfo inputItem = new ElementInfo("mirorel:render input item");
        private string onError = null;
        private bool useCompiled = false;
        private bool runLocal = true;
        private ItemAction finallyAction = null;
        private ItemPredicate catchHandler = null;
        public RenderElement(ElementNode options) {
            element = options;
            catches = new NodeList();
            NodeEnumerator ot = element.E.Iterate();
            while (ot.MoveNext()) {
                AttributeNode ps = (AttributeNode)ot.GetCurrent();
                string vE = ps.GetName();
                string vC = ps.GetValue();
                // "templatedata" is tested before the "template" prefix, so it is not taken as a
                // template name. The "runlocal" test is a case-sensitive prefix, and its value
                // counts as true for "true" or "1".
                if (StringHelper.EqualsIgnoreCase(vE, "templatedata")) {
                    templateData = new AttributeValue(vC, element);
                } else if (StringHelper.EqualsIgnoreCase(vE, "in") || StringHelper.EqualsIgnoreCase(vE, "input")) {
                    input = new AttributeValue(vC, element);
                } else if (StringHelper.EqualsIgnoreCase(vE, "out") || StringHelper.EqualsIgnoreCase(vE, "output")) {
                    output = new AttributeValue(vC, element);
                } else if (StringHelper.EqualsIgnoreCase(vE, "to")) {
                    destination = new AttributeValue(vC, element);
                } else if (StringHelper.EqualsIgnoreCase(vE, "saveas")) {
                    saveAs = new AttributeValue(vC, element);
                } else if (vE.StartsWith("runlocal")) {
                    runLocal = vC.ToLower().Equals("true") || vC.ToLower().Equals("1");
                } else if (StringHelper.EqualsIgnoreCase(vE, "onerror")) {
                    onError = vC;
                } else if (vE.ToLower().StartsWith("template")) {
                    template = new AttributeValue(vC, element);
                } else {
                    throw new MirorelSyntaxException("mirorel:render", "Unknown keyword parameter " + vE + ".", element);
                }
            }
            // One of the two is required. If both are given, LoadScript uses templatedata.
            if (template == null && templateData == null) {
                throw new MirorelSyntaxException("mirorel:render", "The parameter template must be specified.", element);
            }
            if (errorMessage != null) {
                throw new MirorelSyntaxException("mirorel:render", errorMessage, element);
            }
        }
        public void Execute(ScriptContext pool) {
            pool.Flush();
            pool.SetResultCode(element.r);
            Render(this, pool);
        }
        public static void Render(RenderElement a, ScriptContext b) {
            ScriptContext cali = b;
            ScriptContext subc = null;
            ResponseStream buff = null;
            try {
                IStateHolder oldScript = a.LoadScript(b);
                string oldScriptName = null;
                // A template with no name leaves oldScriptName null, and Equals(null) is false, so
                // the check below never matches. Entries of G may be IStateHolder or ResultItem,
                // and both are reduced to a name the same way.
                if (oldScript.GetRichTemplate() != null && !Helpers.IsNullOrEmpty(oldScript.GetRichTemplate().L())) {
                    oldScriptName = Helpers.XB(Helpers.S(oldScript.GetRichTemplate().L()));
                }
                for (int d = 0; d < b.ResponseOptions.G.N(); d++) {
                    ResultItem script;
                    if (b.ResponseOptions.G.GetAt(d) is IStateHolder) {
                        script = ((IStateHolder)b.ResponseOptions.G.GetAt(d)).GetRichTemplate();
                    } else {
                        script = (ResultItem)b.ResponseOptions.G.GetAt(d);
                    }
                    string scriptName = Helpers.XB(Helpers.S(script.L()));
                    // For example, A renders B and B renders A: A's name is still in G, so the
                    // second render of A is refused.
                    if (scriptName.Equals(oldScriptName)) {
                        throw new MirorelSyntaxException("mirorel:render", "Unable to render template because scripts circular references.", a.element);
                    }
                }
                // Pushed before rendering. The finally below calls G.B() whether or not rendering
                // fails.
                b.ResponseOptions.G.Push(oldScript.GetRichTemplate());
                // saveas writes to a SourceReader at a path resolved against the directory on top
                // of ContextStack. With no "to" and onerror not "clear", the clone writes straight
                // to the caller stream. Otherwise output goes to a ByteBuffer and is written only
                // after Render returns without error, so with onerror="clear" a failed render adds
                // nothing.
                if (a.saveAs != null) {
                    string path = (string)b.ContextStack.Peek();
                    string dest = Helpers.o(b, path, a.saveAs.S(b));
                    try {
                        buff = new SourceReader(dest);
                    } catch (FileNotFoundException e1) {
                        throw new MirorelSyntaxException("mirorel:render", "Unable to render template because: " + e1.Message + ".", a.element);
                    }
                    subc = b.Clone((IParameterBinder)a, (ResponseStream)null, (ResponseStream)buff);
                } else if (a.destination == null && (a.onError == null || !a.onError.ToLower().Equals("clear"))) {
                    subc = b.Clone((IParameterBinder)a, (ResponseStream)null, b.GetCallerInternal());
                } else {
                    buff = new ByteBuffer();
                    subc = b.Clone((IParameterBinder)a, (ResponseStream)null, (ResponseStream)buff);
                }
                // The clone shares the caller's ResponseOptions and Cache, so changes made inside
                // the template are seen afterwards.
                subc.ResponseOptions = cali.ResponseOptions;
                subc.Cache = cali.Cache;
                ElementInfo data = subc.EnsureItem("_input");
                data.AppendChild(a.inputItem);
                // Each name that Helpers.tp yields from the lower-cased "in" value must exist in
                // the caller, or rendering stops with a syntax exception.
                if (a.input != null) {
                    NodeList cons = Helpers.tp(a.input.S(b).ToLower(), null);
                    for (int d = 0; d < cons.GetCount(); d++) {
                        ElementInfo here = b.TryFindItem((string)cons.GetItem(d));
                        if (here == null) {
                            throw new MirorelSyntaxException("mirorel:render", "Item " + (string)cons.GetItem(d) + " used as an input item does not exist.", a.element);
                        }
                        data.AppendChild(here);
                    }
                }
                // Output items are created in the caller if absent and put into the clone's Items
                // under newProp.b. The template therefore works on the same objects the caller
                // holds.
                if (a.output != null) {
                    NodeList tp4 = Helpers.tp(a.output.S(b).ToLower(), null);
                    for (int d = 0; d < tp4.GetCount(); d++) {
                        ElementInfo newProp = cali.GetOrCreateItem((string)tp4.GetItem(d));
                        subc.Items.Put(newProp.b, newProp);
                    }
                }
                try {
                    oldScript.Render(subc);
                    if (buff is ByteBuffer) {
                        byte[] b64 = ((ByteBuffer)buff).ToArray();
                        try {
                            if (b64 != null && b64.Length > 0) {
                                // A destination such as "page.body" uses item "page" (created if
                                // needed) and value "body". A name with no dot, or a dot in first
                                // position like ".body", uses the local item and the whole string
                                // as the value name.
                                if (a.destination == null) {
                                    cali.GetCallerInternal().Write(b64);
                                } else {
                                    string dest = a.destination.S(b);
                                    int pos = dest.IndexOf('.');
                                    ElementInfo t = null;
                                    if (pos > 0) {
                                        t = b.GetOrCreateItem(StringHelper.Substring(dest, 0, pos));
                                        dest = StringHelper.Substring(dest, pos + 1);
                                    } else {
                                        t = b.PeekLocal();
                                    }
                                    t.SetRawValue(dest, ByteConverter.GetString(b64));
                                }
                            }
                        } catch (Exception e) {
                            throw new MirorelSyntaxException("mirorel:render", ExceptionFormatter.GetMessage(e), a.element);
                        }
                    }
                } catch (TagEvaluationException) {
                } catch (ProviderException origEx) {
                    // A ProviderException thrown by a catch handler replaces the original. If no
                    // handler claims the error, the original becomes pending.
                    bool handled = false;
                    try {
                        handled = a.ExecuteCatches(origEx, b);
                    } catch (ProviderException newEx) {
                        a.pendingException = newEx;
                        handled = true;
                    }
                    if (!handled) {
                        a.pendingException = origEx;
                    }
                } finally {
                    b.ResponseOptions.G.B();
                    try {
                        a.ExecuteFinally(b);
                    } finally {
                        // Nested so that the pending exception is thrown even when the finally
                        // part itself throws, and it replaces that exception.
                        if (a.pendingException != null) {
                            ProviderException ex = a.pendingException;
                            a.pendingException = null;
                            throw ex;
                        }
                    }
                }
            } finally {
                // buff.kI() is called whichever path was taken, and an IOException from it is
                // ignored.
                if (buff != null) {
                    try {
                        buff.kI();
                    } catch (IOException) {
                    }
                }
            }
        }

        /// <summary>
        /// A delegate, when set, takes precedence over the parsed finally node.
        /// </summary>
        protected internal void ExecuteFinally(ScriptContext c) {
            if (finallyAction != null) {
                finallyAction(c);
            } else if (this.finallyElement != null) {
                this.finallyElement.Execute(c);
            }
        }
        /// <summary>
        /// Catch elements are tried in order. The first whose h() is true, after c(a) and XM(b),
        /// ends the search and counts as handled.
        /// </summary>
        protected internal bool ExecuteCatches(ProviderException a, ScriptContext b) {
            if (catchHandler != null) {
                return catchHandler(a, b);
            }
            for (int d = 0; d < catches.GetCount(); d++) {
                CatchElement st = (CatchElement)catches.GetItem(d);
                st.c(a);
                st.XM(b);
                if (st.h()) {
                    return true;
                }
            }
            return false;
        }
        private IStateHolder LoadScript(ScriptContext a) {
            IStateHolder s1 = null;
            // Inline templatedata is parsed relative to the directory on top of ContextStack.
            if (templateData != null) {
                string data = templateData.S(a);
                s1 = new MirorelScriptPage((string)null);
                ((MirorelScriptPage)(object)s1).ParseScript((string)a.ContextStack.Peek(), null, data, null, null);
            } else {
                string src = template.S(a);
                bool url = false;
                if (src.StartsWith("template://")) {
                    url = true;
                    src = StringHelper.Substring(src, "template://".Length);
                }
                string[] parts = new string[2];
                Helpers.W(src, inputItem, parts);
                if (!url && parts[0] != null && parts[0].EndsWith(".xlsx")) {
                    url = true;
                }
                string path = (string)a.ContextStack.Peek();
                string dest = Helpers.o(a, path, parts[0]);
                // With runlocal false, the working path becomes Helpers.e of the resolved file
                // instead of the caller's directory.
                if (!runLocal) {
                    path = Helpers.e(dest);
                }
                if (url) {
                    s1 = new RichTemplateStub(parts[0], path);
                    ((RichTemplateStub)(object)s1).Refresh();
                } else {
                    if (useCompiled) {
                        try {
                            string name = CodeWriter.ToClassName(parts[0]) + "." + CodeWriter.GetClassName(parts[0]);
                            s1 = a.ResolveFormatter(name);
                            ScriptLoader.d(a, s1, path, parts[0]);
                        } catch (ProviderException) {
                        }
                    }
                    // The file is parsed as a MirorelScriptPage when no compiled class was used or
                    // its lookup threw.
                    if (s1 == null) {
                        s1 = new MirorelScriptPage(dest, path);
                        ((MirorelScriptPage)(object)s1).ParseScriptFile();
                    }
                }
            }
            return s1;
        }
        /// <summary>
        /// Catch children are added in the order they arrive. Any other child only records
        /// errorMessage and does not throw here.
        /// </summary>
        public void SetOtherwise(ElementNode o) {
            if (o.v is CatchElement) {
                element.h(o);
                catches.c(o.v);
            } else if (o.v is FinallyNode) {
                if (this.finallyElement == null) {
                    this.finallyElement = (FinallyNode)o.v;
                } else {
                    throw new MirorelSyntaxException("mirorel:script", "mirorel:finally can not be repeated within a mirorel:script section.", element);
                }
                element.h(o);
            } else {
                errorMessage = "Only mirorel:catch or mirorel:finally may be used within mirorel:render.";
            }
        }
        /// <summary>
        /// Items reaching this binder from the rendered template are ignored.
        /// </summary>
        public void ProcessItem(ScriptContext a, ElementInfo b) {
        }
        public void WriteOutput(CodeWriter fm) {
            if (element != null) {
                fm.WriteMember(element).NewLine();
            }
            fm.Write("MIRORELRenderKeyWord.Exec(").WriteCall("MIRORELRenderKeyWord", new object[] { template, templateData, input, output, destination, saveAs, onError, runLocal, "getWorkingDirectory()" });
            if (finallyElement != null || catches.GetCount() > 0) {
                fm.Truncate(1).Write("/*@*/) {/*@*/").NewLine().Indent();
                if (catches.GetCount() > 0) {
                    fm.Write("/*@*/protected boolean execCatches/*@*//*#, delegate#*/(MIRORELException exr, MIRORELIntContext ").Write(fm.NextVarName()).Write(") throws MIRORELException {").NewLine().Indent();
                    fm.Write("boolean caughtEx = false").EndStatement();
                    for (int d = 0; d < catches.GetCount(); d++) {
                        ((CatchElement)catches.GetItem(d)).WriteOutput(fm);
                    }
                    fm.Write("return caughtEx").EndStatement();
                    fm.Dedent().Write("}").NewLine();
                    fm.PopName();
                } else {
                    fm.Write("/*#, null#*/");
                }
                if (finallyElement != null) {
                    fm.Write("/*@*/protected void execFinally/*@*//*#, delegate#*/(MIRORELIntContext ").Write(fm.NextVarName()).Write(") throws MIRORELException {").NewLine().Indent();
                    finallyElement.WriteOutput(fm);
                    fm.Dedent().Write("}").NewLine();
                    fm.PopName();
                } else {
                    fm.Write("/*#, null#*/");
                }
                fm.Dedent().Write("/*@*/}/*@*//*#)#*/");
            } else {
                fm.Truncate(1).Write("/*#, null, null#*/)");
            }
            fm.Write(", ").WriteName().Write(")").EndStatement();
        }
    }
}
