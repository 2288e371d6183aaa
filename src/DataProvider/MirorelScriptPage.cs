/*
 * Turns MIROREL script text into an executable element tree and defines several of the nodes that
 * tree runs. MirorelScriptPage passes itself to a fresh MirorelParser as both callback targets and
 * feeds it the script, wrapped in a mirorel:script root by default. Its callbacks turn text,
 * comments and markup into mirorel:print nodes and collect ProviderException messages in one
 * errors string, which makes the parse fail once the text has been fed. Render then executes the
 * resulting RootNode. The other classes check their attributes and parent when built; the include
 * nodes load further files, and IncludeNode parses them with a new MirorelScriptPage and caches
 * the result by path.
 */
using System;
namespace DataProvider
{
    using System.IO;
    using System.Text;

    /// <summary>
    /// Callback state lives in the fields below and is shared between calls, so the callbacks
    /// depend on the order the parser fires them in. ParseScript or ParseScriptFile must run before
    /// Render, or RootNode is still null and Render does nothing.
    /// </summary>
    internal sealed class MirorelScriptPage : IStringWriter, IStateHolder
    {
        /// <summary>
        /// Print node that AppendPrint last created. Further text for the same parent is appended
        /// to it instead of creating a new node, and OnElementEnd clears it.
        /// </summary>
        private PrintElement currentPrint;
        /// <summary>
        /// Holds the messages from ProviderExceptions caught in callbacks. ParseScript resets it to
        /// "", and any non-empty value there or in BuildTree aborts the parse.
        /// </summary>
        private string errors;
        /// <summary>
        /// Parent that currentPrint was added under. AppendPrint compares it by reference with
        /// parser.blf.
        /// </summary>
        private ElementNode lastParent;
        private string fileName;
        private MirorelParser parser;
        /// <summary>
        /// Pushed onto context.ContextStack while Render runs. ParseScript overwrites it with its
        /// directory argument.
        /// </summary>
        private string workingDirectory;
        /// <summary>
        /// RootElement and RootNode are set only by BuildTree, and RootNode is what Render executes
        /// and GetRichTemplate returns.
        /// </summary>
        public ElementNode RootElement = null;
        public ResultItem RootNode = null;
        /// <summary>
        /// When true, ParseScript feeds an opening and closing mirorel:script tag with both
        /// namespace prefixes around the prefix, text and suffix, so the fragment gets a single
        /// root.
        /// </summary>
        public bool WrapInScript = true;
        /// <summary>
        /// Text waiting to be emitted. Comments accumulate here until SetContent or an element
        /// boundary flushes it, and hasText records that content was emitted since the last element
        /// boundary.
        /// </summary>
        private SqlTextBuilder textBuffer = new SqlTextBuilder();
        private bool hasText = false;
        private string scriptText = "";
        private bool parserOption = false;
        private string encoding = null;

        /// <summary>
        /// A null path leaves fileName and workingDirectory null, so ParseScriptFile on such a page
        /// throws "The script filename should be specified." until ParseScript is used instead.
        /// </summary>
        public MirorelScriptPage(string path)
        {
            if (path != null)
            {
                this.fileName = Helpers.tH(null, path);
                this.workingDirectory = Helpers.e(this.fileName);
            }
            this.lastParent = (ElementNode)null;
            this.currentPrint = (PrintElement)null;
        }

        /// <summary>
        /// Stores the path and directory as given, without the Helpers conversions of the other
        /// constructor. IncludeNode.LoadPage uses this form.
        /// </summary>
        public MirorelScriptPage(string path, string directory)
        {
            this.fileName = path;
            this.workingDirectory = directory;
            this.lastParent = (ElementNode)null;
            this.currentPrint = (PrintElement)null;
        }

        public ResultItem GetRichTemplate()
        {
            return this.RootNode;
        }

        /// <summary>
        /// The push and the ContextStack.B call sit under the same non-null test. So B runs once
        /// for each push whether Execute returns, throws, or RootNode is null.
        /// </summary>
        public void Render(ScriptContext context)
        {
            try
            {
                if (this.workingDirectory != null)
                    context.ContextStack.Push(this.workingDirectory);
                // Returning inside the try still runs the finally block below.
                if (this.RootNode == null)
                    return;
                this.RootNode.Execute(context);
            }
            finally
            {
                if (this.workingDirectory != null)
                    context.ContextStack.B();
            }
        }

        /// <summary>
        /// Reads the file through Helpers.P with SessionContext.X when encoding is null or empty,
        /// otherwise through Helpers.B with that encoding. It then parses the text with the current
        /// working directory and no prefix or suffix.
        /// </summary>
        private void LoadFile(string path)
        {
            string text = (string)null;
            if (Helpers.IsNullOrEmpty(this.encoding))
                text = Helpers.P(null, path, SessionContext.X);
            else
                text = Helpers.B((ISchemaWriter)null, path, this.encoding);
            this.ParseScript(this.workingDirectory, path, text, (string)null, (string)null);
        }

        /// <summary>
        /// Emits only the first line of the buffer, or the whole buffer when it has no newline. For
        /// "ab\r\ncd" the newline is at 3, the '\r' at 2 moves the cut back to 2, and the line
        /// passed on is "ab". An empty buffer passes "" to AppendPrint.
        /// </summary>
        private void FlushPendingLine()
        {
            int index = this.textBuffer.IndexOf("\n");
            string line;
            if (index != -1)
            {
                // The index > 0 test keeps CharAt from reading position -1 when the buffer starts
                // with a newline.
                if (index > 0 && this.textBuffer.CharAt(index - 1) == '\r')
                    --index;
                line = StringHelper.i(this.textBuffer, 0, index);
            }
            else
                line = this.textBuffer.ToString();
            this.AppendPrint(line);
        }

        /// <summary>
        /// Adds text as print output under parser.blf. A new mirorel:print element with empty node
        /// lists and -1 positions is created when the parent changed or no print is current;
        /// otherwise the text is appended to currentPrint. Failures are recorded in errors rather
        /// than thrown, so the parse continues and reports them all at once.
        /// </summary>
        private void AppendPrint(string text)
        {
            try
            {
                ElementNode parent = this.parser.blf;
                // With no parent element the text is dropped silently.
                if (parent == null)
                    return;
                // The object casts force a reference comparison, so only the very same parent
                // instance reuses the current print.
                if ((object)this.lastParent != (object)parent || this.currentPrint == null)
                {
                    ElementNode print = new ElementNode(parent, "http://www.melmetro.com/ns?MirorelOps/v2/", "mirorel:print", "mirorel", "print", new NodeList(),
                            new NodeList(), -1, -1, this.parser, this.parser.blq);
                    print.bkn.Append(text);
                    // ScriptRunner.F runs on the new node before it is added to the parent and
                    // before print.v is read. The cast on print.v must then find a PrintElement.
                    // An InvalidCastException is not a ProviderException and would escape this
                    // catch.
                    ScriptRunner.F(print);
                    parent.i(print);
                    this.lastParent = parent;
                    this.currentPrint = (PrintElement)print.v;
                }
                else
                    this.currentPrint.AppendContent(text);
            }
            catch (ProviderException ex)
            {
                // Recorded as "Code: <code>\nMessage: <message>\n".
                this.errors = this.errors + "Code: " + ex.GetCode() + "\nMessage: " +
                        ExceptionFormatter.GetMessage(ex) + "\n";
            }
        }

        /// <summary>
        /// Null or empty text changes nothing, not even hasText. Otherwise the whole buffer,
        /// including any comment text buffered before it, is emitted through AppendPrint and then
        /// cleared. A later element boundary therefore flushes only what was buffered after this
        /// call.
        /// </summary>
        public void SetContent(string text)
        {
            if (text == null || text.Length == 0)
                return;
            this.textBuffer.Append(text);
            this.AppendPrint(this.textBuffer.ToString());
            this.hasText = true;
            this.textBuffer.SetLength(0);
        }

        /// <summary>
        /// These callbacks and the element, attribute and namespace callbacks below have no effect
        /// on the page.
        /// </summary>
        public void OnTextNode(string text)
        {
        }

        /// <summary>
        /// Flushes pending text and resets the buffer, then runs ScriptRunner.F on the element in
        /// parser.blf. Clearing currentPrint makes text after a closing tag start a new print node
        /// even under the same parent.
        /// </summary>
        public void OnElementEnd(string name, string prefix, string localName, bool empty)
        {
            if (this.hasText)
                this.FlushPendingLine();
            this.textBuffer.SetLength(0);
            this.hasText = false;
            ElementNode element = this.parser.blf;
            try
            {
                ScriptRunner.F(element);
                // The return only skips clearing a field that is already null.
                if (this.currentPrint == null)
                    return;
                this.currentPrint = (PrintElement)null;
            }
            catch (ProviderException ex)
            {
                // Recorded as "<code> -- <message> -- <formatted message>\n", a different layout
                // from the one AppendPrint uses.
                this.errors = this.errors + ex.GetCode() + " -- " + ex.GetMessage() + " -- " +
                        ExceptionFormatter.GetMessage(ex) + "\n";
            }
        }

        public void OnElementNode(string text)
        {
        }

        public void OnAttributeNode(int index, string text)
        {
        }

        public void OnEmptyElement(string name, string[] attributes)
        {
        }

        /// <summary>
        /// Comment text is only buffered. It reaches the tree at the next SetContent in full, or at
        /// the next element boundary as its first line only.
        /// </summary>
        public void OnCommentNode(string text)
        {
            this.textBuffer.Append(text);
        }

        /// <summary>
        /// Each call adds its own print node wrapped as "&lt;!" + text + "&gt;", so "DOCTYPE html"
        /// becomes "&lt;!DOCTYPE html&gt;". The node is never merged with currentPrint and does not
        /// update lastParent, so following text still appends to the earlier print when the parent
        /// is unchanged.
        /// </summary>
        public void OnProcessingNode(string text)
        {
            if (text == null || text.Length == 0)
                return;
            ElementNode parent = this.parser.blf;
            if (parent == null)
                return;
            try
            {
                ElementNode print = new ElementNode(parent, "http://www.melmetro.com/ns?MirorelOps/v2/", "mirorel:print", "mirorel", "print", new NodeList(),
                        new NodeList(), -1, -1, this.parser, this.parser.blq);
                print.bkn.Append(new StringBuilder().Append("<!").Append(text).Append(">").ToString());
                ScriptRunner.F(print);
                parent.i(print);
            }
            catch (ProviderException ex)
            {
                this.errors = this.errors + "Code: " + ex.GetCode() + "\nMessage: " +
                        ExceptionFormatter.GetMessage(ex) + "\n";
            }
            // Set after the catch, so even a failed node makes the next element boundary flush. An
            // early return above leaves hasText unchanged.
            this.hasText = true;
        }

        /// <summary>
        /// Works like OnProcessingNode but wraps the text as "&lt;?" + text + "?&gt;", so "xml
        /// version='1.0'" becomes "&lt;?xml version='1.0'?&gt;".
        /// </summary>
        public void OnEntityNode(string text)
        {
            if (text == null || text.Length == 0)
                return;
            ElementNode parent = this.parser.blf;
            if (parent == null)
                return;
            try
            {
                ElementNode print = new ElementNode(parent, "http://www.melmetro.com/ns?MirorelOps/v2/", "mirorel:print", "mirorel", "print", new NodeList(),
                        new NodeList(), -1, -1, this.parser, this.parser.blq);
                print.bkn.Append(new StringBuilder().Append("<?").Append(text).Append("?>").ToString());
                ScriptRunner.F(print);
                parent.i(print);
            }
            catch (ProviderException ex)
            {
                this.errors = this.errors + "Code: " + ex.GetCode() + "\nMessage: " +
                        ExceptionFormatter.GetMessage(ex) + "\n";
            }
            this.hasText = true;
        }

        public void OnNamespaceNode(string prefix, string uri)
        {
        }

        /// <summary>
        /// Same flush and reset as OnElementEnd, but without ScriptRunner.F and without clearing
        /// currentPrint. A new print is started only when parser.blf differs from lastParent.
        /// </summary>
        public void OnElementStart(string name, string prefix, string localName, bool empty)
        {
            if (this.hasText)
                this.FlushPendingLine();
            this.textBuffer.SetLength(0);
            this.hasText = false;
        }

        public void OnAttributeValue(string name, string value)
        {
        }

        /// <summary>
        /// Requires a non-empty fileName, then checks existence through ResourceLoader.Exists with
        /// an empty second argument. Both a false result and an IOException from Exists become the
        /// same "does not exist" ProviderException. Reading and parsing are left to LoadFile.
        /// </summary>
        public void ParseScriptFile()
        {
            if (this.fileName == null || this.fileName.Equals(""))
                throw new ProviderException("mirorel:parse", "The script filename should be specified.");
            string path = this.fileName;
            IMetadataSource source = new ResourceLoader(null);
            try
            {
                // Throwing IOException here routes the not-found case into the same catch as I/O
                // failures raised by Exists.
                if (!source.Exists(path, ""))
                    throw new IOException();
            }
            catch (IOException)
            {
                throw new ProviderException("mirorel:parse", new StringBuilder().Append("The file '").Append(
                    this.fileName).Append("' does not exist.").ToString());
            }
            this.LoadFile(this.fileName);
        }

        /// <summary>
        /// Builds a new parser on every call, so a page can be parsed again. The parser receives,
        /// in this order: the optional wrapper opening tag, prefix, text, suffix and wrapper
        /// closing tag. Any exception, including the ProviderExceptions thrown below, leaves as a
        /// new "mirorel:parse" ProviderException carrying the errors text and the formatted inner
        /// message.
        /// </summary>
        public void ParseScript(string directory, string path, string text, string prefix, string suffix)
        {
            try
            {
                this.workingDirectory = directory;
                this.parser = new MirorelParser(this, this);
                this.parser.q(this.parserOption);
                this.parser.o(true);
                // A null path is stored in parser.blt as "".
                if (path == null)
                    path = "";
                this.parser.blt = path;
                this.parser.blu = directory;
                this.parser.Mq("mirorel:");
                // errors must be empty before the first W call because it is tested right after
                // the closing tag. Messages from a previous parse would otherwise fail this one.
                this.errors = "";
                this.scriptText = text;
                if (this.WrapInScript)
                    this.parser.W("<mirorel:script xmlns:mirorel=\"http://www.melmetro.com/ns?MirorelOps/v2/\" xmlns:MIROREL=\"http://www.melmetro.com/ns?MirorelOps/v2/\">");
                if (prefix != null)
                    this.parser.W(prefix);
                // blr and bls are taken after the wrapper and prefix have been fed and before the
                // body text, so they reflect the parser state at the start of the script body.
                this.parser.blr = this.parser.blq - 1;
                this.parser.bls = this.parser.blm;
                this.parser.W(text);
                if (suffix != null)
                    this.parser.W(suffix);
                if (this.WrapInScript)
                    this.parser.W("</mirorel:script>");
                // Errors collected by the callbacks stop the parse here, before BuildTree runs.
                if (!this.errors.Equals(""))
                    throw new ProviderException("mirorel:parse", new StringBuilder().Append(
                            "\n").Append(this.errors).ToString());
                this.BuildTree();
                // RootNode is null when the v of parser.blf is null. A null parser.blf instead
                // raises a NullReferenceException in BuildTree, which the catch below wraps the
                // same way.
                if (this.RootNode == null)
                    throw new ProviderException("mirorel:parse",
                        "The MIRORELScript being parsed is not a well structured XML document.");
            }
            catch (Exception ex)
            {
                throw new ProviderException("mirorel:parse", new StringBuilder().Append(
                    "\n").Append(this.errors).Append("\n ").Append(
                    ExceptionFormatter.GetMessage(ex)).ToString());
            }
        }

        /// <summary>
        /// Calls parser.h("/") and checks errors again afterwards. Only when it is still empty does
        /// it take parser.blf as RootElement and the v of that element, cast to ResultItem, as
        /// RootNode.
        /// </summary>
        private void BuildTree()
        {
            this.parser.h("/");
            if (!this.errors.Equals(""))
                throw new ProviderException("mirorel:parse", this.errors);
            this.RootElement = this.parser.blf;
            this.RootNode = (ResultItem)this.RootElement.v;
        }
    }

    /// <summary>
    /// Accepted only under a parent whose S() is "call", "try", "render" or "script". Any other
    /// parent makes the constructor throw a MirorelSyntaxException naming the parent by GetName().
    /// </summary>
    internal sealed class FinallyNode : ICacheWriter
    {
        private ElementNode element;

        public FinallyNode(ElementNode element)
        {
            this.element = element;
            // ScriptRunner.F runs on the parent before its S() value is compared.
            ScriptRunner.F(this.element.GetParent());
            if (this.element.GetParent().S().Equals("call") || this.element.GetParent().S().Equals(
                "try") || this.element.GetParent().S().Equals("render") || this.element.GetParent().S
                ().Equals("script"))
                return;
            throw new MirorelSyntaxException("mirorel:finally",
                new StringBuilder().Append("mirorel:finally is not allowed as a child of ").Append(
                    this.element.GetParent().GetName()).Append(".").ToString(), this.element);
        }

        /// <summary>
        /// Flushes the context and sets the result code from element.r, then executes the children
        /// in list order.
        /// </summary>
        public void Execute(ScriptContext context)
        {
            context.Flush();
            context.SetResultCode(this.element.r);
            NodeList children = this.element.GetChildren();
            NodeEnumerator enumerator = children.Iterate();
            while (enumerator.MoveNext())
            {
                ElementNode child = (ElementNode)enumerator.GetCurrent();
                // Children whose v is null are skipped. A v that is not an ICacheWriter, or a
                // child that is not an ElementNode, throws InvalidCastException.
                ICacheWriter node = (ICacheWriter)child.v;
                if (node != null)
                    node.Execute(context);
            }
        }

        /// <summary>
        /// Writes a "mirorel:finally" comment and then the output of each child with a non-null v,
        /// in order.
        /// </summary>
        public void WriteOutput(CodeWriter writer)
        {
            writer.WriteComment("mirorel:finally").NewLine();
            NodeList children = this.element.GetChildren();
            NodeEnumerator enumerator = children.Iterate();
            while (enumerator.MoveNext())
            {
                ElementNode child = (ElementNode)enumerator.GetCurrent();
                ICacheWriter node = (ICacheWriter)child.v;
                if (node != null)
                    node.WriteOutput(writer);
            }
        }
    }

    internal sealed class FirstNode : ICacheWriter
    {
        private ElementNode element;

        /// <summary>
        /// The parent's v must be a CallElement after ScriptRunner.F has run on the parent, and the
        /// element must carry no attributes. A null or empty attribute list E both pass. Execute
        /// and WriteOutput follow the same steps as FinallyNode's.
        /// </summary>
        public FirstNode(ElementNode element)
        {
            this.element = element;
            ScriptRunner.F(this.element.GetParent());
            if (!(this.element.GetParent().v is CallElement))
                throw new MirorelSyntaxException("mirorel:first", "mirorel:first can only be within mirorel:call or mirorel:enum.",
                        this.element);
            if (element.E == null || element.E.GetCount() == 0)
                return;
            throw new MirorelSyntaxException("mirorel:first", "mirorel:first should not have any attributes.", this.element);
        }

        public void Execute(ScriptContext context)
        {
            context.Flush();
            context.SetResultCode(this.element.r);
            NodeList children = this.element.GetChildren();
            NodeEnumerator enumerator = children.Iterate();
            while (enumerator.MoveNext())
            {
                ElementNode child = (ElementNode)enumerator.GetCurrent();
                ICacheWriter node = (ICacheWriter)child.v;
                if (node != null)
                    node.Execute(context);
            }
        }

        public void WriteOutput(CodeWriter writer)
        {
            writer.WriteComment("mirorel:first").NewLine();
            NodeList children = this.element.GetChildren();
            NodeEnumerator enumerator = children.Iterate();
            while (enumerator.MoveNext())
            {
                ElementNode child = (ElementNode)enumerator.GetCurrent();
                ICacheWriter node = (ICacheWriter)child.v;
                if (node != null)
                    node.WriteOutput(writer);
            }
        }
    }

    /// <summary>
    /// Renders items as an HTML document in pieces. The head is written once, the first item fixes
    /// the columns and the header row, and every item adds one data row. Output is sent and the
    /// buffer replaced after each item or error, and Flush closes the table, body and html.
    /// </summary>
    internal sealed class HtmlResultWriter : IStatementWriter, IParameterBinder
    {
        private bool tableOpen = false;
        private int columnCount = 0;
        private bool excludeNonRss = false;
        private bool headerWritten = false;
        /// <summary>
        /// Null until the first item arrives. From then on it fixes which names appear and in what
        /// order in every later row.
        /// </summary>
        private NodeList columns = (NodeList)null;
        private SqlTextBuilder output = new SqlTextBuilder();
        /// <summary>
        /// Counts items and is never reset, so only the first ProcessItem on an instance opens a
        /// table and writes a header row.
        /// </summary>
        private int rowCount = 0;
        private string headerRow = "";
        private string dataRow = "";

        /// <summary>
        /// On the first call, lists the item's names with ListNames(null, false), sorts them when
        /// any exist, and keeps each name for which Helpers.XK returns a column. Later calls write
        /// only those kept columns. A name missing from a later item yields an empty cell when
        /// TryGetEntry returns null, and a name new in a later item is not shown.
        /// </summary>
        private void AddColumns(ElementInfo item)
        {
            if (this.columns == null)
            {
                this.columns = new NodeList();
                NodeList names = item.ListNames(null, false);
                if (names.GetCount() > 0)
                    names.Sort();
                for (int index = 0; index < names.GetCount(); ++index)
                {
                    string name = (string)names.GetItem(index);
                    ColumnInfo2 column = Helpers.XK(name);
                    // A column is dropped only when its g equals "rss" and excludeNonRss is true.
                    // For example, g = "rss" with excludeNonRss set makes all three alternatives
                    // false. A null g always keeps the column.
                    if (column != null && (column.g == null || !column.g.Equals("rss") || !this.excludeNonRss))
                    {
                        this.columns.Add((object)name);
                        // The header cell shows column.e, while the data cell and the columns list
                        // use the name.
                        this.headerRow = this.headerRow + "<th>" + column.e + "</th>";
                        this.dataRow = this.dataRow + "<td>" + this.FormatValues(item.TryGetEntry(name, true)) + "</td>";
                        ++this.columnCount;
                    }
                }
            }
            else
            {
                for (int index = 0; index < this.columns.GetCount(); ++index)
                {
                    string name = (string)this.columns.GetItem(index);
                    this.dataRow = this.dataRow + "<td>" + this.FormatValues(item.TryGetEntry(name, true)) + "</td>";
                }
            }
        }

        /// <summary>
        /// Opens html and head and picks a stylesheet. When the context has a _profile item and
        /// Helpers.i on its d("") gives non-null, a link to that value is written. Otherwise an
        /// inline default style is written. A null context, a missing profile, or any exception
        /// during the lookup all lead to the default style.
        /// </summary>
        private void WriteHeader(ScriptContext context)
        {
            string styleSheet = (string)null;
            this.output.Append("<html>\n");
            this.output.Append(
                "<head>\n<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf8\" />");
            bool useDefaultStyle = true;
            if (context != null)
            {
                ElementInfo profile = context.FindItemByName("_profile");
                if (profile != null)
                {
                    try
                    {
                        styleSheet = Helpers.i(profile.d(""));
                        if (styleSheet != null)
                        {
                            useDefaultStyle = false;
                            this.output.Append("<link href=\"" + styleSheet +
                                "\" rel=\"stylesheet\" type=\"text/css\"></link>");
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            if (useDefaultStyle)
                this.output.Append(
                    "<style>table, td, th { font-family:verdana, arial; font-size:.85em; padding: 3; border:1px solid gainsboro; border-collapse: collapse} </style>\n");
            this.output.Append("</head>\n");
            this.output.Append("<body>\n");
        }

        /// <summary>
        /// Resets the row strings for each item and writes the head on the first call. Every call
        /// appends one data row and sends it at once, so the response grows row by row.
        /// </summary>
        public void ProcessItem(ScriptContext context, ElementInfo item)
        {
            this.columnCount = 0;
            ++this.rowCount;
            this.headerRow = "<tr>";
            this.dataRow = "<tr>";
            if (!this.headerWritten)
            {
                this.WriteHeader(context);
                this.headerWritten = true;
            }
            this.AddColumns(item);
            this.headerRow = this.headerRow + "</tr>\n";
            this.dataRow = this.dataRow + "</tr>\n";
            // Only the first item opens a table and writes the header. The headerRow built for
            // later items is discarded. If WriteError opened a table before the first item, that
            // table is closed here and a new one started.
            if (this.rowCount == 1)
            {
                if (this.tableOpen)
                    this.output.Append("</table>");
                this.output.Append("<table>");
                this.output.Append(this.headerRow);
                this.tableOpen = true;
            }
            this.output.Append(this.dataRow);
            this.Send(context);
        }

        /// <summary>
        /// Writes the head when no item or error has done so yet, so an empty result still yields a
        /// complete document. It then closes any open table and the document and sends the rest.
        /// </summary>
        public void Flush(ScriptContext context)
        {
            if (!this.headerWritten)
            {
                this.WriteHeader(context);
                this.headerWritten = true;
            }
            if (this.tableOpen)
                this.output.Append("</table>");
            this.tableOpen = false;
            this.output.Append("</body>\n");
            this.output.Append("</html>\n");
            this.Send(context);
        }

        /// <summary>
        /// Encodes the buffer with ByteConverter.U and, when context.Writer exists, writes it and
        /// calls kt. The buffer is replaced afterwards even with no writer, so that text is
        /// discarded. On failure the buffer is kept and a ProviderException with the code
        /// "mirorel:html_repsonse" is thrown.
        /// </summary>
        private void Send(ScriptContext context)
        {
            try
            {
                byte[] buffer = ByteConverter.U(this.output.ToString());
                if (context.Writer != null)
                {
                    context.Writer.Write(buffer);
                    context.Writer.kt();
                }
                this.output = new SqlTextBuilder();
            }
            catch (Exception ex)
            {
                throw new ProviderException("mirorel:html_repsonse",
                    "Unable to write HTML to the response." +
                    "The write failed because of the following error." +
                    ExceptionFormatter.GetMessage(ex));
            }
        }

        /// <summary>
        /// Null or empty lists give "". A single value goes through Helpers.i only. Two or more are
        /// joined with commas, each passed through Helpers.T with ',' and '/', so values "a" and
        /// "b" give T("a") + "," + T("b").
        /// </summary>
        private string FormatValues(NodeList values)
        {
            string result = "";
            if (values != null)
            {
                if (values.GetCount() == 1)
                {
                    result = Helpers.i((string)values.GetItem(0));
                }
                else
                {
                    int index = 0;
                    for (; index < values.GetCount(); ++index)
                    {
                        if (index != 0)
                            result += ",";
                        string value = (string)values.GetItem(index);
                        char[] charArray = new char[1] { ',' };
                        result = result + Helpers.T(value, charArray, '/');
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the head and opens a table if needed, then appends a two-row block with the error
        /// code and the detail, and sends it. The table stays open for Flush to close. A null
        /// detail gives an empty message, since concatenating null with "" yields "".
        /// </summary>
        public void WriteError(ScriptContext context, ProviderException error)
        {
            string message = "";
            message += error.GetDetail();
            if (!this.headerWritten)
            {
                this.WriteHeader(context);
                this.headerWritten = true;
            }
            if (!this.tableOpen)
            {
                this.output.Append("<table>\n");
                this.tableOpen = true;
            }
            this.output.Append("<tr><td>Error Code</td><td>Error Description</td></tr>\n");
            this.output.Append("<tr><td>" + Helpers.i(
                error.GetCode()) + "</td>");
            this.output.Append("<td>" + Helpers.i(message) + "</td></tr>");
            this.Send(context);
        }

        /// <summary>
        /// Sets excludeNonRss when the "ex_non_rss" option appears in context.ResponseOptions.
        /// Nothing in the class sets it back to false.
        /// </summary>
        public void Initialize(ScriptContext context)
        {
            if (!Helpers.HasOption("ex_non_rss", context.ResponseOptions))
                return;
            this.excludeNonRss = true;
        }
    }

    /// <summary>
    /// Reads attributes by case-insensitive name: attr into U, action into apo, item into G, value
    /// into p, and case as the comparison mode. The first unknown name throws. A repeated attribute
    /// overwrites the earlier one. attr and value are required, while item and action are optional.
    /// </summary>
    internal sealed class EqualsNode : ConditionNode
    {
        public EqualsNode(ElementNode element)
        {
            this.T = element;
            this.app = null;
            string caseMode = null;
            NodeEnumerator enumerator = this.T.E.Iterate();
            while (enumerator.MoveNext())
            {
                AttributeNode attribute = (AttributeNode)enumerator.GetCurrent();
                string name = attribute.GetName();
                string value = attribute.GetValue();
                if (StringHelper.EqualsIgnoreCase(name, "attr"))
                    this.U = new AttributeValue(value, this.T);
                else if (StringHelper.EqualsIgnoreCase(name, "action"))
                    this.apo = value;
                else if (StringHelper.EqualsIgnoreCase(name, "item"))
                {
                    this.G = new AttributeValue(value, this.T);
                }
                else if (StringHelper.EqualsIgnoreCase(name, "value"))
                    this.p = new AttributeValue(value, this.T);
                else
                {
                    if (!StringHelper.EqualsIgnoreCase(name, "case"))
                        throw new MirorelSyntaxException("mirorel:equals", "Unknown attribute " + name + ".", this.T);
                    caseMode = value;
                }
            }
            this.apq = "equals";
            // Any letter case of "ignore" or "insensitive" selects "equalsignorecase", so
            // case="Ignore" switches modes. case="yes" or no case attribute leaves "equals".
            if (caseMode != null && (caseMode.ToLower().Equals("ignore") || caseMode.ToLower().Equals("insensitive")))
                this.apq = "equalsignorecase";
            if (this.U == null || this.p == null)
                throw new MirorelSyntaxException("mirorel:equals",
                    "Attribute 'attr' and 'value' must be specified for mirorel:equals.", this.T);
        }
    }

    /// <summary>
    /// Accepts only attr, action and item, all matched case-insensitively. The final check passes
    /// when either attr or item is present and throws only when both are missing.
    /// </summary>
    internal sealed class NotNullNode : ConditionNode
    {
        public NotNullNode(ElementNode element)
        {
            this.T = element;
            this.app = null;
            NodeEnumerator enumerator = this.T.E.Iterate();
            while (enumerator.MoveNext())
            {
                AttributeNode attribute = (AttributeNode)enumerator.GetCurrent();
                string name = attribute.GetName();
                string value = attribute.GetValue();
                if (StringHelper.EqualsIgnoreCase(name, "attr"))
                    this.U = new AttributeValue(value, this.T);
                else if (StringHelper.EqualsIgnoreCase(name, "action"))
                    this.apo = value;
                else if (StringHelper.EqualsIgnoreCase(name, "item"))
                    this.G = new AttributeValue(value, this.T);
                else
                    throw new MirorelSyntaxException("mirorel:notnull", "Unknown attribute " + name + ".", this.T);
            }
            this.apq = "notnull";
            if (this.U == null && this.G == null)
                throw new MirorelSyntaxException("mirorel:notnull", "Attribute 'attr' must be specified for mirorel:notnull.",
                        this.T);
        }
    }

    /// <summary>
    /// Accepts attr, value, item and action, all case-insensitive, and requires both attr and
    /// value. The operator is "notequals".
    /// </summary>
    internal sealed class NotEqualsNode : ConditionNode
    {
        public NotEqualsNode(ElementNode element)
        {
            this.T = element;
            this.app = null;
            NodeEnumerator enumerator = this.T.E.Iterate();
            while (enumerator.MoveNext())
            {
                AttributeNode attribute = (AttributeNode)enumerator.GetCurrent();
                string name = attribute.GetName();
                string value = attribute.GetValue();
                if (StringHelper.EqualsIgnoreCase(name, "attr"))
                    this.U = new AttributeValue(value, this.T);
                else if (StringHelper.EqualsIgnoreCase(name, "value"))
                    this.p = new AttributeValue(value, this.T);
                else if (StringHelper.EqualsIgnoreCase(name, "item"))
                    this.G = new AttributeValue(value, this.T);
                else if (StringHelper.EqualsIgnoreCase(name, "action"))
                    this.apo = value;
                else
                    throw new MirorelSyntaxException("mirorel:notequals", "Unknown attribute " + name + ".", this.T);
            }
            this.apq = "notequals";
            if (this.U == null || this.p == null)
                throw new MirorelSyntaxException("mirorel:notequals",
                    "Attribute 'attr' and 'value' must be specified for mirorel:notequal.", this.T);
        }
    }

    /// <summary>
    /// Same attribute rules as NotNullNode with operator "null". Either attr or item satisfies the
    /// check, and unknown attributes are reported under the tag "mirorel:notexist".
    /// </summary>
    internal sealed class NullNode : ConditionNode
    {
        public NullNode(ElementNode element)
        {
            this.T = element;
            this.app = null;
            NodeEnumerator enumerator = this.T.E.Iterate();
            while (enumerator.MoveNext())
            {
                AttributeNode attribute = (AttributeNode)enumerator.GetCurrent();
                string name = attribute.GetName();
                string value = attribute.GetValue();
                if (StringHelper.EqualsIgnoreCase(name, "attr"))
                    this.U = new AttributeValue(value, this.T);
                else if (StringHelper.EqualsIgnoreCase(name, "action"))
                    this.apo = value;
                else if (StringHelper.EqualsIgnoreCase(name, "item"))
                    this.G = new AttributeValue(value, this.T);
                else
                    throw new MirorelSyntaxException("mirorel:notexist", "Unknown attribute " + name + ".", this.T);
            }
            this.apq = "null";
            if (this.U == null && this.G == null)
                throw new MirorelSyntaxException("mirorel:null", "Attribute 'attr' must be specified for mirorel:null.", this.T);
        }
    }

    /// <summary>
    /// Copies the bytes of a file straight into the caller's output stream, without parsing them as
    /// script.
    /// </summary>
    internal sealed class IncludeCNode : ICacheWriter
    {
        private ElementNode element;
        private AttributeValue fileAttribute;
        private string workingDirectory = (string)null;

        /// <summary>
        /// The working directory is taken from element.q.blu when the node is built. Any attribute
        /// whose lowercased name starts with "file" or "document", such as "FileName", sets the
        /// file. Every other attribute throws. No attribute is required, so fileAttribute can stay
        /// null.
        /// </summary>
        public IncludeCNode(ElementNode element)
        {
            this.element = element;
            this.workingDirectory = this.element.q.blu;
            NodeEnumerator enumerator = this.element.E.Iterate();
            while (enumerator.MoveNext())
            {
                AttributeNode attribute = (AttributeNode)enumerator.GetCurrent();
                string name = attribute.GetName();
                string value = attribute.GetValue();
                if (name.ToLower().StartsWith("file") || name.ToLower().StartsWith(
                    "document"))
                    this.fileAttribute = new AttributeValue(value, this.element);
                else
                    throw new MirorelSyntaxException("mirorel:includec", "Unknown attribute " + name + ".", this.element);
            }
        }

        /// <summary>
        /// Flushes the context and sets the result code from element.r before copying.
        /// </summary>
        public void Execute(ScriptContext context)
        {
            context.Flush();
            context.SetResultCode(this.element.r);
            IncludeCNode.ExecuteInclude(this, context);
        }

        /// <summary>
        /// Does nothing when the context has no caller stream or the evaluated path is null or
        /// empty. Otherwise it reads the file in chunks of up to 10240 bytes until H returns zero
        /// or less, converting each chunk with ByteConverter.N before writing it. Every failure,
        /// including one from resolving the path, becomes a MirorelSyntaxException that names the
        /// path.
        /// </summary>
        public static void ExecuteInclude(IncludeCNode node, ScriptContext context)
        {
            ResponseStream output = context.GetCaller();
            if (output == null)
                return;
            string path = node.fileAttribute.S(context);
            try
            {
                if (path != null && !path.Equals(""))
                {
                    string directory = node.workingDirectory;
                    // A path containing '~' goes through Helpers.tH and ignores the working
                    // directory. Other paths are combined with the directory by Helpers.o only
                    // when a directory is known.
                    if (path.IndexOf('~') != -1)
                        path = Helpers.tH(context, path);
                    else if (directory != null)
                        path = Helpers.o(context, directory, path);
                    ResponseStream input = (ResponseStream)null;
                    try
                    {
                        IStreamSource source = new ResourceLoader(context);
                        input = (ResponseStream)source.OpenInputStream(path, "r", false);
                        byte[] buffer = new byte[10240];
                        int count;
                        while ((count = input.H(buffer, 0, 10240)) > 0)
                            output.Write(ByteConverter.N(buffer, 0, count));
                    }
                    finally
                    {
                        // Closing errors are swallowed so they cannot replace an exception from
                        // the copy loop.
                        try
                        {
                            if (input != null)
                                input.kI();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new MirorelSyntaxException("mirorel:includec",
                    new StringBuilder().Append("Could not include file ").Append(
                        path).Append(". ").Append(ExceptionFormatter.GetMessage(ex)).ToString(), node.element);
            }
        }

        /// <summary>
        /// Writes the element reference when one exists, then a statement calling
        /// MIRORELIncludecKeyWord.Exec with the file attribute, the text "getWorkingDirectory()"
        /// and the writer's name.
        /// </summary>
        public void WriteOutput(CodeWriter writer)
        {
            if (this.element != null)
                writer.WriteMember(this.element).NewLine();
            writer.Write("MIRORELIncludecKeyWord").Write(".Exec(").WriteCall(
                "MIRORELIncludecKeyWord", new object[] { this.fileAttribute, "getWorkingDirectory()" }).Write(", ")
                .WriteName().Write(")").EndStatement();
        }
    }

    /// <summary>
    /// Includes another script file by parsing it into a MirorelScriptPage and rendering it. Pages
    /// are cached per raw path for the lifetime of this node.
    /// </summary>
    internal sealed class IncludeNode : ICacheWriter
    {
        private ElementNode element;
        private AttributeValue fileAttribute;
        private HeaderCollection cache = new HeaderCollection();
        private bool resolveLocal = false;
        private string language = (string)null;
        private string workingDirectory = (string)null;

        public IncludeNode(ElementNode element)
        {
            this.element = element;
            this.workingDirectory = this.element.q.blu;
            NodeEnumerator enumerator = this.element.E.Iterate();
            while (enumerator.MoveNext())
            {
                AttributeNode attribute = (AttributeNode)enumerator.GetCurrent();
                string name = attribute.GetName();
                string value = attribute.GetValue();
                // "file" and "document" are matched after lowercasing, but "resolvelocal" and
                // "language" are matched case-sensitively. So "ResolveLocal" falls through to the
                // unknown-attribute error. resolvelocal turns on only for a value equal to "true"
                // in any case.
                if (name.ToLower().StartsWith("file") || name.ToLower().StartsWith(
                    "document"))
                    this.fileAttribute = new AttributeValue(value, this.element);
                else if (name.StartsWith("resolvelocal"))
                {
                    if (value.ToLower().Equals("true"))
                        this.resolveLocal = true;
                }
                else if (name.StartsWith("language"))
                    this.language = value;
                else
                    throw new MirorelSyntaxException("mirorel:include", "Unknown attribute " + name + ".", this.element);
            }
            if (this.language != null && (this.fileAttribute == null || this.fileAttribute.ToString().Equals("")))
                throw new MirorelSyntaxException("mirorel:include",
                    "The file to be included must be specified when language is set.", this.element);
            // With resolvelocal set, no language and a file given, the file is parsed now with a
            // null context and fileAttribute.ToString() as the path. The parent's v is then
            // replaced by the included page's RootNode.
            if (!this.resolveLocal || this.language != null || this.fileAttribute == null)
                return;
            ResultItem template = this.LoadPage((ScriptContext)null, this.fileAttribute.ToString()).GetRichTemplate();
            this.element.GetParent().v = template;
        }

        /// <summary>
        /// A node with a language does nothing at run time, not even flushing the context.
        /// </summary>
        public void Execute(ScriptContext context)
        {
            if (this.language != null)
                return;
            context.Flush();
            context.SetResultCode(this.element.r);
            IncludeNode.ExecuteInclude(this, context);
        }

        /// <summary>
        /// LoadPage returns null for an empty path, and then nothing is rendered. When
        /// ResponseOptions.G.N() exceeds 200 the include is rejected as circular. Otherwise the
        /// page is pushed on G and rendered, and G.B() runs in finally even if Render throws.
        /// </summary>
        public static void ExecuteInclude(IncludeNode node, ScriptContext context)
        {
            if (node.language != null)
                return;
            IStateHolder page = node.LoadPage(context, node.fileAttribute.S(context));
            if (page == null)
                return;
            if (context.ResponseOptions.G.N() > 200)
                throw new MirorelSyntaxException("mirorel:include",
                    "Unable to include file because scripts circular references.", node.element);
            context.ResponseOptions.G.Push(page);
            try
            {
                page.Render(context);
            }
            finally
            {
                context.ResponseOptions.G.B();
            }
        }

        public string GetLanguage()
        {
            return this.language;
        }

        /// <summary>
        /// Combines the working directory and the attribute text with Helpers.o and a null context,
        /// then returns cached text for that path or reads it with Helpers.L. It uses the same
        /// cache as LoadPage, which stores pages under the unresolved attribute path. A read
        /// failure becomes a MirorelSyntaxException.
        /// </summary>
        public string ReadFileText()
        {
            string path = Helpers.o((ScriptContext)null, this.workingDirectory, this.fileAttribute.ToString());
            if (this.cache.ContainsKey(path))
                return (string)this.cache.Get(path);
            string text = (string)null;
            try
            {
                text = Helpers.L((ISchemaWriter)null, path);
            }
            catch (ProviderException ex)
            {
                throw new MirorelSyntaxException("mirorel:include", "Unable to read the file specified in include." + ExceptionFormatter.GetMessage(ex), this.element);
            }
            this.cache.Put(path, text);
            return text;
        }

        /// <summary>
        /// Looks up the cache by the path as given, before resolving, so repeated includes of the
        /// same text reuse one parsed page. The i and S calls that join the two elements run only
        /// on the first load of a key. The page directory is the one Helpers.T derives from the
        /// resolved path, or this node's own directory when resolvelocal is set. Null or empty
        /// paths return null without caching, and every failure becomes a MirorelSyntaxException
        /// naming the path.
        /// </summary>
        private IStateHolder LoadPage(ScriptContext context, string path)
        {
            try
            {
                string key = path;
                if (this.cache.ContainsKey(key))
                    return (IStateHolder)this.cache.Get(key);
                if (path != null && !path.Equals(""))
                {
                    string directory = this.workingDirectory;
                    if (path.IndexOf('~') != -1)
                    {
                        path = Helpers.tH(context, path);
                    }
                    else if (directory != null)
                        path = Helpers.o(context, directory, path);
                    string resolvedPath = path;
                    string pageDirectory = Helpers.T(path);
                    if (this.resolveLocal)
                        pageDirectory = directory;
                    MirorelScriptPage page = new MirorelScriptPage(resolvedPath, pageDirectory);
                    page.ParseScriptFile();
                    if (this.element != null)
                    {
                        this.element.i(page.RootElement);
                        page.RootElement.S(this.element);
                    }
                    this.cache.Put(key, page);
                    return page;
                }
            }
            catch (Exception ex)
            {
                throw new MirorelSyntaxException(
                    "mirorel:include", "Could not include file " + path + ". " + ExceptionFormatter.GetMessage(ex), this.element);
            }
            return (IStateHolder)null;
        }

        /// <summary>
        /// Writes the element reference when one exists, then a statement calling
        /// MIRORELIncludeKeyWord.Exec with the file attribute, the language, the text
        /// "getWorkingDirectory()" and the writer's name.
        /// </summary>
        public void WriteOutput(CodeWriter writer)
        {
            if (this.element != null)
                writer.WriteMember(this.element).NewLine();
            writer.Write("MIRORELIncludeKeyWord").Write(".Exec(").WriteCall("MIRORELIncludeKeyWord", new object[] { this.fileAttribute,
                this.language, "getWorkingDirectory()" }).Write(", ").WriteName().Write(")").EndStatement();
        }
    }
}
