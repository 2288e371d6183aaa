/*
 * Handles a print tag. The element's text is gathered into a buffer; at run time it is either used
 * as is or evaluated as an attribute expression, then encoded to bytes. The bytes go to the
 * caller's stream and, with printtofeed, also to the feed writer. WriteOutput(CodeWriter) instead
 * emits source that makes the same call, splitting long text into 32768-character pieces.
 */
using System;
namespace DataProvider {
    internal sealed class PrintElement : ICacheWriter {
        private AttributeValue expression = null;
        private ElementNode element;
        private SqlTextBuilder content = new SqlTextBuilder();
        internal bool literal = false;
        internal bool printToFeed = false;
        public PrintElement(ElementNode options) {
            element = options;
            this.content.Append(element.bkn);
            NodeEnumerator ot = element.E.Iterate();
            while (ot.MoveNext()) {
                AttributeNode ps = (AttributeNode)ot.GetCurrent();
                string vE = ps.GetName();
                string vC = ps.GetValue();
                // Names compare case-insensitively and values via ToLower. A value other than
                // "true", even for these two names, falls through to the error, as does any other
                // attribute.
                if (StringHelper.EqualsIgnoreCase(vE, "printtofeed") && vC.ToLower().Equals("true")) {
                    printToFeed = true;
                } else if (StringHelper.EqualsIgnoreCase(vE, "literal") && vC.ToLower().Equals("true")) {
                    literal = true;
                } else {
                    throw new MirorelSyntaxException("mirorel:print", "Unknown attribute \"" + vE + "\".", element);
                }
            }
        }
        /// <summary>
        /// Adds to the text that the constructor started with element.bkn.
        /// </summary>
        internal void AppendContent(string stmt) {
            this.content.Append(stmt);
        }
        public void Execute(ScriptContext pool) {
            // Pending output is flushed and the result code set before anything is printed.
            pool.Flush();
            pool.SetResultCode(element.r);
            WriteOutput(this, pool);
        }
        public static void WriteOutput(PrintElement a, ScriptContext c) {
            try {
                // SessionContext.j picks which ByteConverter method encodes the text.
                byte[] bt = EncodeContent(a, c, SessionContext.j);
                ResponseStream outStm = c.GetCaller();
                if (outStm != null) {
                    outStm.Write(bt);
                }
                if (a.printToFeed) {
                    if (c.Writer != null) {
                        c.Writer.Write(bt);
                    }
                }
            } catch (Exception e) {
                throw new MirorelSyntaxException("mirorel:print", ExceptionFormatter.GetMessage(e), a.element);
            }
        }
        internal static byte[] EncodeContent(PrintElement a, ScriptContext c, bool b64) {
            byte[] d = null;
            if (b64) {
                d = ByteConverter.L(GetContent(a, c));
            } else {
                d = ByteConverter.U(GetContent(a, c));
            }
            return d;
        }
        internal static string GetContent(PrintElement a, ScriptContext c) {
            string output = "";
            if (a.literal) {
                output = a.content.ToString();
            } else {
                // The expression is parsed once, on first use, and kept on the instance. Text
                // appended after that point no longer affects the output.
                if (a.expression == null) {
                    a.expression = new AttributeValue(a.content.ToString(), a.element, false);
                }
                output = a.expression.S(c);
            }
            return output;
        }
        public void WriteOutput(CodeWriter fm) {
            fm.WriteComment(this.content.ToString()).NewLine();
            // Example: 70000 characters gives chunk starts 0, 32768 and 65536, and the last piece
            // ends at Math.Min, so it holds 4464 characters. The generated code declares a
            // uniquely named buffer, appends each piece to it and passes the buffer variable to
            // Exec.
            if (this.content.GetLength() > 32768) {
                BufferVariable tp1 = new BufferVariable();
                tp1.u = fm.MakeUnique("buffer");
                fm.Write("String ").Write(tp1.u).Write(" = \"\"").EndStatement();
                for (int d = 0; d < this.content.GetLength(); d += 32768) {
                    fm.Write(tp1.u).Write(" += ").WriteString(StringHelper.i(this.content, d, System.Math.Min(this.content.GetLength(), d + 32768))).EndStatement();
                }
                fm.Write("MIRORELPrintKeyWord.Exec(").WriteCall("MIRORELPrintKeyWord", new object[] { tp1, printToFeed, literal }).Write(", ").WriteName().Write(")").EndStatement();
            } else {
                fm.Write("MIRORELPrintKeyWord.Exec(").WriteCall("MIRORELPrintKeyWord", new object[] { this.content.ToString(), printToFeed, literal }).Write(", ").WriteName().Write(")").EndStatement();
            }
        }
    }
}
