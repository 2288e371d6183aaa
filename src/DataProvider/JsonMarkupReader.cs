/*
 * Parses JSON text one character at a time with a state machine and reports element starts, ends,
 * values and whitespace to an optional IStringSink listener, optionally building a JsonNode2 tree
 * for path lookups. Text enters through WriteString or WriteChar, which cache it when buffering is
 * on and advance position before ProcessChar dispatches on state. Whitespace and token text
 * collect in pending until FlushPending emits them as text, a value or a key. OpenContainer,
 * CloseCurrent and FinishElement track nesting in containerStack and, when no tree is built, in
 * the parallel nameStack and countStack. After parsing, TryNavigate and Select walk the tree from
 * the root or the last match, and GetCurrentText slices the cached text; IntStack and CharBuffer
 * are the growable arrays underneath.
 */
using System;
using System.Globalization;
namespace DataProvider
{
    internal sealed partial class JsonMarkupReader : JsonReaderBase
    {
        /// <summary>
        /// States of the character machine; ProcessChar switches on state and compares it only
        /// against these values.
        /// </summary>
        private const int StateStart = 0;
        private const int StateRoot = 1;
        private const int StateKey = 4;
        private const int StateValue = 5;
        private const int StateKeyText = 6;
        private const int StateString = 7;
        private const int StateNumber = 8;
        private const int StateLiteral = 9;
        private const int StateColon = 10;
        private const int StateAfterValue = 11;
        private const int StateDone = 13;

        /// <summary>
        /// Container kinds pushed on containerStack; a closing '}' or ']' must pop the matching
        /// kind or parsing throws 10232.
        /// </summary>
        private const int ObjectContainer = 2;
        private const int ArrayContainer = 3;

        /// <summary>
        /// Modes for FlushPending: a value is unescaped and reported and stored on the node, text
        /// is reported as is, and a key starts an element.
        /// </summary>
        private const int FlushValue = 0;
        private const int FlushText = 1;
        private const int FlushKey = 2;

        /// <summary>
        /// Count of characters written so far; nodes record it as offsets, which match textCache
        /// indexes when buffering has run from the first character.
        /// </summary>
        private int position = 0;
        private int state = 0;
        /// <summary>
        /// Open containers in nesting order; it decides which closing bracket is valid, and once it
        /// empties the parser moves to StateDone.
        /// </summary>
        private IntStack containerStack = new IntStack();
        /// <summary>
        /// Parallel stacks used only when buildDom is false: BeginElement pushes both and
        /// EndElement pops both, so one index addresses the same frame in each.
        /// </summary>
        private IndexList<string> nameStack = new IndexList<string>();
        private IndexList<int> countStack = new IndexList<int>();

        /// <summary>
        /// The "json" root is created on the first container whatever buildDom is; deeper nodes
        /// exist only with buildDom. lastMatch is where relative paths start.
        /// </summary>
        protected internal JsonNode2 current = null;
        protected internal JsonNode2 lastMatch = null;

        /// <summary>
        /// pending gathers whitespace runs and token text until the next FlushPending, which always
        /// clears it.
        /// </summary>
        private CharBuffer textCache = null;
        private CharBuffer pending = null;

        /// <summary>
        /// When true, OpenContainer creates nodes and the name and count stacks are left untouched.
        /// </summary>
        private bool buildDom = false;
        private bool resolveNodePath = true;                   

        /// <summary>
        /// Extra characters that IsWhitespace treats as whitespace; while empty it adds none.
        /// </summary>
        private string extraWhitespace = "";
        private string lastPath = "";

        /// <summary>
        /// Lets a closing bracket tell an empty "{}" or "[]" apart; any character in between, even
        /// a space, defeats that check.
        /// </summary>
        private char previousChar = '\0';
        /// <summary>
        /// Set when the input opens with '(' so that a single ')' is accepted after the root
        /// closes.
        /// </summary>
        private bool inParentheses = false;
        /// <summary>
        /// Number of characters still owed to the current escape sequence inside a key or string.
        /// </summary>
        private int escapeCount = 0;

        /// <summary>
        /// When false, Unescape returns its input unchanged, so values keep their quotes and
        /// backslashes.
        /// </summary>
        private bool unescapeValues = false;
        private bool allowTrailingText = false;

        /// <summary>
        /// Switches element naming to "{", "[", "}" and "]" markers and turns on item counting in
        /// array frames.
        /// </summary>
        private bool arrayMode = false;
        private bool fullMatch = false;   

        /// <summary>
        /// Receives every event; while null, all events are dropped and parsing still runs.
        /// </summary>
        private IStringSink listener = null;
        
        public JsonMarkupReader(object handler, object settings) : base(settings)
        {
            // A handler that does not implement IStringSink is ignored and the parse runs without
            // events.
            if (handler is IStringSink)
            {
                listener = (IStringSink)handler;
            }

            Initialize();
        }
        /// <summary>
        /// Resets the parser
        /// </summary>
        private void Initialize()
        {
            // Returns to the start state, so the next character may again be a byte order mark or
            // '('.
            previousChar = '\0';
            escapeCount = 0;
            position = 0;
            state = StateStart;
            inParentheses = false;

            containerStack.Reset();
            nameStack.Clear();
            // New buffers replace the old ones, which also turns caching back on with the default
            // small capacity.
            textCache = new CharBuffer();
            pending = new CharBuffer();
            current = null;
            lastMatch = null;
            
            SetEncoding("utf-8");     
        }
        protected internal override string ReadContent(ReadContext context)
        {
            // Only the "CacheContent" option is handled here; every other option goes to the base
            // reader.
            if (!context.e("CacheContent"))
            {
                return base.ReadContent(context);
            }

            if (context.IsQuery())
            {
                // A query answers "True" or "False" from whether text is cached.
                return string.Concat(HasBuffer());
            }

            // A set request turns buffering on or off from the context's boolean and returns an
            // empty string.
            SetBuffering(context.GetBool());
            return "";
        }
        /// <summary>
        /// Set whether to maintain a DOM tree of the document.
        /// </summary>
        public void SetSkipDom(bool value)
        {
            // A true value makes buildDom true, so nodes are built and the name and count stacks
            // are skipped.
            buildDom = value;
        }
        /// <summary>
        /// Sets whether or not to cache the parsed text.
        /// </summary>
        public void SetBuffering(bool value)
        {
            // True starts a fresh 65536-character cache and discards any earlier text; false stops
            // caching, after which GetCurrentText returns "".
            textCache = value ? new CharBuffer(65536) : null;
        }

        public void SetFullMatch(bool value)
        {
            // Handed to the start node's o call in Select along with the path parts.
            fullMatch = value;
        }
        /// <summary>
        /// Tests whether the parsed text is cached.
        /// </summary>
        public bool HasBuffer()
        {
            return textCache != null;
        }
        /// <summary>
        /// Returns a list containing the current nested element hierarchy
        /// leading up to the event at the current parsing position.
        /// </summary>
        public IndexList<string> GetNameStack()
        {
            return nameStack;
        }
        public IndexList<int> GetCountStack()
        {
            // Returns the live stack object, so later parsing changes what the caller holds.
            return countStack;
        }
        /// <summary>
        /// Loads XML XPath into the parser and positions it to
        /// the first node matching the path.
        /// </summary>
        public void ValidatePath(string path)
        {
            // An empty path or "." keeps the current match; any other path that fails to resolve
            // throws 10233.
            if (path == null || path.Equals("") || path.Equals("."))
            {
                return;
            }

            if (!TryNavigate(path))
            {
                throw new ExceptionFormatter(10233, "Invalid XPath.");
            }
        }
        public bool TryNavigate(string path)
        {
            JsonNode2 node;

            // Unlike ValidatePath, an empty path or "." returns false here instead of being
            // accepted.
            if (path == null || path.Equals("") || path.Equals("."))
            {
                return false;
            }

            // Throws when no container has been opened since the reader was initialized, because
            // there is no root to search from.
            if (current == null)
            {
                throw new ExceptionFormatter(10234, "DOM tree unavailable (set BuildDOM to true and reparse).");
            }

            node = Select(path);

            if (node != null)
            {
                // Only a successful lookup moves lastMatch, so later relative paths continue from
                // it; a failure leaves lastMatch and lastPath as they were.
                lastMatch = node;

                // With resolveNodePath, which starts true, lastPath records the node's own path
                // rather than the string given.
                if (resolveNodePath)
                {
                    lastPath = node.GetPath();
                }
                else
                {
                    lastPath = path;
                }
            }

            return node != null;
        }
        public JsonNode2 Select(string path)
        {
            // A leading "/" or the absence of any earlier match makes the lookup absolute; for
            // example "a/b" after a match starts there, while "/a/b" starts from current.
            PathSplitter parts = new PathSplitter(path, "/");
            bool absolute = path.StartsWith("/") || lastMatch == null;
            JsonNode2 node = lastMatch;

            if (absolute)
            {
                node = current;
            }

            // With no segments or no start node, the start node or null comes back unchanged.
            if (parts.HasMore() && node != null)
            {
                node = node.o(parts, absolute, fullMatch);
            }

            return node;
        }
        /// <summary>
        /// Gets the XML text of the event at the current position.
        /// </summary>
        public string GetCurrentText()
        {
            // Returns "" when nothing has been matched or buffering is off.
            if (lastMatch == null || textCache == null)
            {
                return "";
            }

            // Hands the node's A and L fields to GetBufferText; L is the position FinishElement
            // stored when the node was finished.
            return GetBufferText(lastMatch.A, lastMatch.L);
        }
        /// <summary>
        /// Returns cached text from a specified range.
        /// </summary>
        public string GetBufferText(int start, int end)
        {
            // The second argument is an end offset, not a length; Substring clamps both ends and
            // returns "" for an empty range. textCache must not be null here.
            return textCache.Substring(start, end);
        }
        /// <summary>
        /// Caches text to be parsed.
        /// </summary>
        public void WriteString(string text)
        {
            // Characters go in order; if one throws, the characters before it have already been
            // parsed.
            int length = text.Length;

            for (int i = 0; i < length; i++)
            {
                WriteChar(text[i]);
            }
        }
        /// <summary>
        /// Sends a single character to the parser.
        /// </summary>
        protected internal void WriteChar(char c)
        {
            // The cache is appended before position advances, so after each character position
            // equals the cache length when caching began at the start.
            if (textCache != null)
            { 
                textCache.Append(c);
            }

            position++;

            ProcessChar(c);
        }
        private void ProcessChar(char c)
        {
            string name;
            string text;
            int index;

            switch (state)
            {                    
                // A byte order mark is skipped and leaves the parser in StateStart.
                case StateStart:
                    if (c == '\uFEFF')
                    {
                        break;
                    }

                    state = StateRoot;

                    // Any other first character is handed again to StateRoot; the early return
                    // skips the outer update of previousChar because the inner call already set
                    // it.
                    if (c != '(')
                    {
                        ProcessChar(c);
                        return;
                    }

                    // A leading '(' is consumed, so a wrapped "(...)" document is accepted and its
                    // ')' is checked in StateDone.
                    inParentheses = true;
                    break;

                case StateRoot:
                    // Leading whitespace is held and reported as text just before the first
                    // bracket.
                    if (IsWhitespace(c))
                    {
                        AppendPending(c);
                        return;
                    }

                    FlushPending(FlushText);

                    // Only an object or an array may start the document; a bare scalar such as 42
                    // throws 10232.
                    switch (c)
                    {                          
                        case '{':
                            OpenContainer(true, ObjectContainer);
                            break;

                        case '[':
                            OpenContainer(true, ArrayContainer);
                            break;

                        default:
                            throw new ExceptionFormatter(10232, "Invalid JSON markup.");
                    }
                    break;

                case StateKey:
                    // A key begins with no escape pending.
                    escapeCount = 0;

                    if (IsWhitespace(c))
                    {
                        AppendPending(c);
                        return;
                    }

                    FlushPending(FlushText);

                    // A '}' here ends an empty object or follows a trailing comma; StateAfterValue
                    // pops and validates the container and may set StateDone, and then the closing
                    // calls below run.
                    if (c == '}')
                    {
                        state = StateAfterValue;
                        ProcessChar(c);

                        // In arrayMode a "}" end event follows; without a tree, the enclosing
                        // named element is also closed unless it is an array marker.
                        if (arrayMode)
                        {
                            EndElement("}");

                            if (buildDom)
                            {
                                CloseCurrent();
                            }
                            else
                            {
                                name = nameStack.GetItem(nameStack.GetCount() - 1);

                                if (!name.Equals("["))
                                {
                                    EndElement(name);
                                }
                            }
                        }
                        else
                        {
                            CloseCurrent();
                        }
                    }
                    else if (c == '"')
                    {
                        // The opening quote is not stored, so pending holds only the key text.
                        state = StateKeyText;
                    }
                    else
                    {
                        throw new ExceptionFormatter(10232, "Invalid JSON markup.");
                    }

                    break;

                case StateValue:
                    // A value begins with no escape pending.
                    escapeCount = 0;

                    if (IsWhitespace(c))
                    {
                        AppendPending(c);
                        return;
                    }

                    FlushPending(FlushText);

                    if (c == '"')
                    {
                        // The opening quote is kept in pending; Unescape strips the surrounding
                        // quotes later, but only when unescapeValues is on.
                        AppendPending(c);
                        state = StateString;
                    }
                    else if (IsNumberChar(c))
                    {
                        AppendPending(c);
                        state = StateNumber;
                    }
                    else if (c == '{')
                    {
                        OpenContainer(true, ObjectContainer);
                    }
                    else if (c == '[')
                    {
                        OpenContainer(true, ArrayContainer);
                    }
                    else if (c == ']')
                    {
                        state = StateAfterValue;
                        ProcessChar(c);
                    }
                    else
                    {
                        // Anything else starts a literal that StateLiteral checks once it ends.
                        AppendPending(c);
                        state = StateLiteral;
                    }

                    break;

                case StateColon:
                    if (IsWhitespace(c))
                    {
                        AppendPending(c);
                        return;
                    }

                    FlushPending(FlushText);

                    // Only whitespace may come between a key and its colon.
                    if (c != ':')
                    {
                        throw new ExceptionFormatter(10232, "Invalid JSON markup.");
                    }

                    state = StateValue;
                    break;

                case StateAfterValue:
                    if (IsWhitespace(c))
                    {
                        AppendPending(c);
                        return;
                    }

                    FlushPending(FlushText);

                    switch (c)
                    {
                        // A comma starts the next member or item in the same container: the kind
                        // is peeked, not pushed again.
                        case ',':
                            OpenContainer(false, containerStack.Peek());
                            break;

                        case '}':
                            if (containerStack.Pop() != ObjectContainer)
                            {
                                throw new ExceptionFormatter(10232, "Invalid JSON markup.");
                            }

                            // '{' right before means "{}" with nothing between, so there is no
                            // member element to end; with a tree, the node OpenContainer made is
                            // left by stepping to its parent without finishing it.
                            if (previousChar == '{')
                            {
                                if (buildDom)
                                {
                                    current = current.GetParent();
                                }
                            }
                            else if (arrayMode)
                            { 
                                EndElement("}");

                                if (buildDom)
                                {
                                    CloseCurrent();
                                }
                                else
                                {
                                    // Without a tree, any enclosing name other than "[" is closed
                                    // after the "}" event.
                                    name = nameStack.GetItem(nameStack.GetCount() - 1);

                                    if (name.Equals("json"))
                                    {
                                        EndElement(name);
                                    }
                                    else if (!name.Equals("["))
                                    {
                                        EndElement(name);
                                    }
                                }
                            }
                            else
                            {
                                CloseCurrent();
                            }

                            // Closing the root empties the stack; from then on only whitespace, a
                            // wrapping ')' or allowed trailing text may follow.
                            if (containerStack.Count() == 0)
                            {
                                state = StateDone;
                            }
                            break;

                        case ']':
                            if (containerStack.Pop() != ArrayContainer)
                            {
                                throw new ExceptionFormatter(10232, "Invalid JSON markup.");
                            }

                            // An adjacent "[]": outside arrayMode the empty-named element
                            // OpenContainer began is ended, and with a tree the empty node is left
                            // by stepping to its parent.
                            if (previousChar == '[')
                            {
                                if (!arrayMode)
                                {
                                    EndElement("");
                                }

                                if (buildDom)
                                {
                                    current = current.GetParent();
                                }
                            }

                            if (arrayMode)
                            {
                                EndElement("]");

                                if (buildDom)
                                {
                                    CloseCurrent();
                                }
                                else
                                {
                                    // The count and name stacks have the same depth, so this index
                                    // reads the enclosing frame in both.
                                    index = countStack.GetCount() - 1;
                                    name = nameStack.GetItem(index);

                                    if (!name.Equals("["))
                                    {    
                                        // When a string item ended right before the ']', the
                                        // enclosing frame's count is raised once more before that
                                        // frame is closed.
                                        if (previousChar == '"')
                                        {
                                            countStack.V(countStack.GetItem(index) + 1, index);
                                        }
                                    
                                        EndElement(name);
                                    }
                                }
                            }
                            else
                            {
                                CloseCurrent();
                            }

                            if (containerStack.Count() == 0)
                            {
                                state = StateDone;
                            }
                            break;

                        default:
                            throw new ExceptionFormatter(10232, "Invalid JSON markup.");
                    }

                    break;

                case StateKeyText:
                    if (escapeCount == 0)
                    {
                        if (c == '\\')
                        {
                            AppendPending(c);
                            escapeCount = 1;
                        }
                        else if (c == '"')
                        {
                            // The node gets the unescaped key, while FlushKey begins the element
                            // with the raw key text; a colon must come next.
                            if (current != null)
                            {
                                current.SetName(Unescape(pending.ToString()));
                            }

                            FlushPending(FlushKey);
                            state = StateColon;
                        }
                        else
                        {
                            AppendPending(c);
                        }
                    }
                    else
                    {
                        AppendPending(c);
                        escapeCount--;

                        if (c == 'u')
                        {
                            escapeCount = 4;
                        }
                    }
                    break;

                case StateString:
                    // Every character, the closing quote included, is stored, so "ab" leaves
                    // pending as "ab" wrapped in its quotes.
                    AppendPending(c);

                    if (escapeCount == 0)
                    {
                        if (c == '\\')
                        {
                            escapeCount = 1;
                        }
                        else if (c == '"')
                        {
                            FlushPending(FlushValue);

                            // Inside an array frame in arrayMode without a tree, an item is
                            // counted instead of closed: ["x","y"] moves the count from -1 to 0
                            // and then to 1, each time with an empty-named end event.
                            if (arrayMode && !buildDom && nameStack.GetItem(nameStack.GetCount() - 1).Equals("["))
                            {
                                index = countStack.GetCount() - 1;
                                countStack.V(countStack.GetItem(index) + 1, index);
                                EndElement("");
                            }
                            else
                            {
                                CloseCurrent();
                            }

                            state = StateAfterValue;
                        }
                    }
                    else
                    {
                        escapeCount--;

                        if (c == 'u')
                        {
                            escapeCount = 4;
                        }
                    }

                    break;

                case StateNumber:
                    // A number ends at whitespace, ',', '}' or ']', and that terminator is then
                    // handed to StateAfterValue to be handled there.
                    if (IsWhitespace(c) || IsValueEnd(c))
                    {
                        FlushPending(FlushValue);

                        if (arrayMode && !buildDom && nameStack.GetItem(nameStack.GetCount() - 1).Equals("["))
                        {
                            index = countStack.GetCount() - 1;
                            countStack.V(countStack.GetItem(index) + 1, index);
                            EndElement("");
                        }
                        else
                        {
                            CloseCurrent();
                        }

                        state = StateAfterValue;
                        ProcessChar(c);
                    }
                    else if (IsNumberChar(c))
                    {
                        AppendPending(c);
                    }
                    else
                    {
                        throw new ExceptionFormatter(10232, "Invalid JSON markup.");
                    }

                    break;

                case StateLiteral:
                    if (IsWhitespace(c) || IsValueEnd(c))
                    {
                        text = pending.ToString();

                        // The comparison ignores case, so TRUE or Null also pass; any other word
                        // throws 10232.
                        if (!(StringHelper.EqualsIgnoreCase(text, "true") || StringHelper.EqualsIgnoreCase(text, "false") || StringHelper.EqualsIgnoreCase(text, "null")))
                        {
                            throw new ExceptionFormatter(10232, "Invalid JSON markup.");
                        }

                        FlushPending(FlushValue);

                        if (arrayMode && !buildDom && nameStack.GetItem(nameStack.GetCount() - 1).Equals("["))
                        {
                            index = countStack.GetCount() - 1;
                            countStack.V(countStack.GetItem(index) + 1, index);
                            EndElement("");
                        }
                        else
                        {
                            CloseCurrent();
                        }

                        state = StateAfterValue;
                        ProcessChar(c);
                    }
                    else if (pending.Length() >= 5)
                    {
                        throw new ExceptionFormatter(10232, "Invalid JSON markup.");
                    }
                    else
                    {
                        AppendPending(c);
                    }

                    break;

                case StateDone:
                    // Only one ')' is accepted, and only when the input opened with '('; a second
                    // one throws unless trailing text is allowed.
                    if (inParentheses && c == ')')
                    {
                        inParentheses = false;
                    }
                    else if (!(allowTrailingText || IsWhitespace(c)))
                    {
                        throw new ExceptionFormatter(10232, "Invalid JSON markup.");
                    }

                    break;
            }

            // Every processed character, whitespace included, is recorded for the empty-container
            // checks above.
            previousChar = c;      
        }
        private string Unescape(string value)
        {
            CharBuffer result;
            char c;
            byte[] bytes;

            // Null or empty text, or unescaping switched off, returns the input as it is.
            if (value == null || value.Length == 0 || !unescapeValues)
            {
                return value;
            }

            result = new CharBuffer();

            for (int i = 0; i < value.Length; i++)
            {
                c = value[i];

                // A backslash in the last position has nothing to escape and is copied as it is.
                if (c == '\\' && i < value.Length - 1)
                {
                    i++;
                    c = value[i];

                    switch (c)
                    {
                        case '\"':
                        case '/':
                        case '\\':
                            result.Append(c);
                            continue;
                        case 'b':
                            result.Append('\b');
                            continue;
                        case 'f':
                            result.Append('\f');
                            continue;
                        case 'n':
                            result.Append('\n');
                            continue;
                        case 'r':
                            result.Append('\r');
                            continue;
                        case 't':
                            result.Append('\t');
                            continue;
                        case 'u':
                            // The 'u' must have four characters after it: i < Length - 4 means i +
                            // 4 is still a valid index.
                            if (i < value.Length - 4)
                            {  
                                bytes = new byte[2];

                                // The two hex fields are parsed as a high and a low byte and
                                // joined, so 0x12 and 0x34 give the character 0x1234; a non-hex
                                // digit makes int.Parse throw FormatException.
                                bytes[0] = (byte)int.Parse(ByteConverter.U(value, i + 1, i + 3), NumberStyles.HexNumber);
                                bytes[1] = (byte)int.Parse(ByteConverter.U(value, i + 3, i + 5), NumberStyles.HexNumber);

                                result.Append((char)((((bytes[0] & 0xff)) << 8) | (bytes[1] & 0xff))); //Ensures both bytes are handled properly
                                i += 4;

                                continue;
                            }
                            break;
                    }

                    result.Append('\\');
                    result.Append(c);
                }
                else if (c != '\"' || (i != 0 && i != value.Length - 1))
                {
                    result.Append(c);
                }
            }

            return result.ToString();            
        }
        private void OpenContainer(bool isNew, int kind)
        {
            int index, count;

            // A comma reuses the open container, so the kind is pushed only for a new bracket.
            if (isNew)
            {
                containerStack.Push(kind);
            }

            // The first container always creates the parentless "json" root and reports its start,
            // whether or not a tree is being built.
            if (current == null)
            {
                current = new JsonNode2(current, "json", position);
                BeginElement("json");
            }

            if (kind == ObjectContainer)
            {
                if (buildDom)
                {
                    // With a tree, each member gets its own node, made here when the object opens
                    // or after a comma; its key names it later.
                    current = new JsonNode2(current, position);
                }

                // In arrayMode a new object inside an array frame advances that frame's item index
                // before "{" begins.
                if (arrayMode && isNew)
                {
                    index = nameStack.GetCount() - 1;

                    if (nameStack.GetItem(index).Equals("["))
                    {
                        count = countStack.GetItem(index) + 1;
                        countStack.V(count, index);
                    }

                    BeginElement("{");
                }
                
                // An object always continues with a key.
                state = StateKey;
            }
            else
            {
                if (buildDom)
                {
                    // With a tree, each array item gets an unnamed node.
                    current = new JsonNode2(current, "", position);
                }

                if (arrayMode)
                {
                    if (isNew)
                    {
                        index = nameStack.GetCount() - 1;

                        if (nameStack.GetItem(index).Equals("["))
                        {
                            count = countStack.GetItem(index) + 1;
                            countStack.V(count, index);
                        }

                        // A new array begins a "[" frame whose count starts at -1, so the first
                        // item becomes index 0.
                        BeginElement("[");
                    }
                }   
                else
                {
                    // Outside arrayMode every item, after '[' or after a comma, begins an
                    // empty-named element.
                    BeginElement("");
                }

                state = StateValue;
            }
        }
        private void CloseCurrent()
        {
            // Passes "" when there is no node, otherwise the result of current.T().
            FinishElement(current == null ? "" : current.T());
        }
        private void FinishElement(string name)
        {
            // The end event comes first; the tree is updated after it.
            EndElement(name);

            if (buildDom)
            {
                // The node's end offset is the current position; it is then handed to its parent's
                // T method and current moves up, while a parentless node stays current.
                current.L = position;

                if (current.GetParent() != null)
                {
                    current.GetParent().T(current);
                    current = current.GetParent();
                }
            }
        }
        private void AppendPending(char c)
        {
            pending.Append(c);
        }
        private void FlushPending(int mode)
        {
            string value;

            switch (mode)
            {
                case FlushValue:
                    // An empty value is not reported; a non-empty one is unescaped, sent to the
                    // listener and appended to current.X.
                    if (pending.Length() > 0)
                    {
                        value = Unescape(pending.ToString());
                        NotifyString(value);

                        if (current != null)
                        {
                            current.X.Append(value);
                        }
                    }
                    break;

                case FlushText:
                    if (pending.Length() > 0)
                    {
                        // A whitespace run is reported unchanged.
                        NotifyText(pending.ToString());
                    }
                    break;

                case FlushKey:
                    // A key begins an element even when empty, so "" as a key starts an element
                    // with an empty name.
                    BeginElement(pending.ToString());                         
                    break;
            }

            // pending is cleared after every mode.
            pending.Clear();
        }
        private bool IsWhitespace(char c)
        {
            // Space, tab, newline, carriage return, form feed, plus any character in
            // extraWhitespace.
            return c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\f' || extraWhitespace.IndexOf(c) != -1;
        }
        private bool IsNumberChar(char c)
        {
            return (c >= '0' && c <= '9') || c == '-' || c == '+' || c == '.' || c == 'e' || c == 'E';
        }
        private bool IsValueEnd(char c)
        {
            // Only these three characters end a number or literal without whitespace.
            switch (c)
            {
                case ',':
                case '}':                                    
                case ']':
                    return true;
            }

            return false;
        }
        private void BeginElement(string name)
        {
            // The stacks are kept only without a tree; "[" frames start their count at -1 and all
            // others at 0.
            if (!buildDom)
            {
                nameStack.Add(name);
                countStack.Add(name.Equals("[") ? -1 : 0);
            }

            NotifyToken(name);
        }
        private void EndElement(string name)
        {
            string last;

            // Without a tree and with frames open, the stacks are popped here; otherwise the name
            // given is reported as it is.
            if (!buildDom && nameStack.GetCount() > 0)
            {
                if (arrayMode)
                {
                    NotifyKey(name);
                    last = nameStack.GetItem(nameStack.GetCount() - 1);

                    // In arrayMode the top frame is popped only on a match: the same name, "]" on
                    // "[", or "}" on any frame other than "[". For example "}" pops a frame named
                    // "a" but leaves a "[" frame.
                    if (last.Equals(name) || (name.Equals("]") && last.Equals("[")) || (name.Equals("}") && (last.Equals("{") || !last.Equals("["))))
                    {
                        nameStack.TakeAt(nameStack.GetCount() - 1);
                        countStack.TakeAt(countStack.GetCount() - 1);
                    }
                }
                else
                {
                    // Outside arrayMode the given name is ignored: the top frame's name is
                    // reported and popped.
                    name = nameStack.GetItem(nameStack.GetCount() - 1);
                    NotifyKey(name);

                    nameStack.TakeAt(nameStack.GetCount() - 1);
                    countStack.TakeAt(countStack.GetCount() - 1);
                }
            }
            else
            {
                NotifyKey(name);
            }
        }
        /// <summary>
        /// Notifies listening object of an element value.
        /// </summary>
        public void NotifyString(string value)
        {
            // Each notifier forwards only when a listener is set; without one the event is
            // dropped.
            if (listener != null)
            {
                listener.SetCurrentValue(value);
            }
        }
        /// <summary>
        /// Notifies listening object of element end.
        /// </summary>
        public void NotifyKey(string name)
        {
            if (listener != null)
            {
                listener.ProcessEndToken(name);
            }
        }
        public override void NotifyNumber(int code, string message)
        {
            if (listener != null)
            {
                // Forwards the code and message unchanged to the listener.
                listener.OnIndexValue(code, message);
            }
        }
        /// <summary>
        /// Notifies listening object of element text.
        /// </summary>
        public void NotifyText(string text)
        {
            if (listener != null)
            {
                listener.OnUnknownToken(text);
            }
        }
        /// <summary>
        /// Notifies listening object of element start.
        /// </summary>
        public void NotifyToken(string name)
        {
            if (listener != null)
            {
                listener.HandleToken(name);
            }
        }
    }

    /// <summary>
    /// Simple growable stack of integers.
    /// </summary>
    internal sealed class IntStack
    {   
        /// <summary>
        /// items always has a free slot because Push grows the array as soon as it fills.
        /// </summary>
        private int[] items = new int[16];
        private int capacity = 16;
        private int count = 0;

        /// <summary>
        /// Only the count is reset; the array and its capacity are kept.
        /// </summary>
        public void Reset() {
            count = 0;
        }

        public void Push(int value) {
            int[] grown;

            items[count++] = value;

            // Growth doubles the capacity, 16 to 32 for example, and copies the live values.
            if (count == capacity)
            {
                capacity *= 2;
                grown = new int[capacity];
                SystemUtil.CopyArray(items, 0, grown, 0, count);

                items = grown;
            }
        }
        
        public int Pop()
        {
            // Popping or peeking an empty stack indexes before the array and throws
            // IndexOutOfRangeException.
            return items[--count];
        }
        
        public int Peek()
        {
            return items[count - 1];
        }
       
        public int Count()
        {
            return count;
        }
    }

    /// <summary>
    /// Self-growing buffer to keep pending text in.
    /// </summary>
    internal sealed class CharBuffer
    {
        public CharBuffer() : this(16) { }
        
        private char[] buffer = null;
        private int length = 0;
        private int capacity = 0;

        /// <summary>
        /// The capacity must be at least one, since Append writes before it checks for growth.
        /// </summary>
        public CharBuffer(int initialCapacity) {
            buffer = new char[initialCapacity];
            capacity = initialCapacity;
        }

        private void Grow() {
            char[] grown;

            // Doubling past int.MaxValue wraps negative, so the capacity is capped at
            // int.MaxValue; for example 2^30 doubles to a negative value and becomes int.MaxValue.
            capacity *= 2;

            if (capacity < 0)
            {
                capacity = int.MaxValue;
            }

            grown = new char[capacity];
            SystemUtil.CopyArray(buffer, 0, grown, 0, length);

            buffer = grown;
        }
        
        public void Append(char c) {
            // Growing right after the buffer fills means the next Append always has room.
            buffer[length++] = c;

            if (length == capacity)
            {
                Grow();
            }
        }

        public int Length() { 
            return length;
        }

        public void Clear()
        {
            // Clearing keeps the allocated capacity for reuse.
            length = 0;
        }

        public override string ToString()
        {
            return new string(buffer, 0, length);
        }
    
        public string Substring(int start, int end)
        {
            // Out-of-range bounds are clamped rather than rejected: Substring(-3, 999) on five
            // characters returns all five.
            if (start < 0)
            {
                start = 0;
            }

            if (end > length)
            {
                end = length;
            }

            if (end <= start)
            {
                return "";
            }

            return new string(buffer, start, end - start);
        }
    }
}
