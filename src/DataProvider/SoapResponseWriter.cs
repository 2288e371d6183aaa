/*
 * Collects processed items and, on Flush, builds a full SOAP envelope as text and writes its bytes
 * to the context's response writer. ProcessItem only stores items. Initialize finds the operation
 * whose output list decides how WriteItem lays out each item. WriteError records an exception,
 * after which Flush writes a fault body instead of the items. If operation is never set, every
 * item is written in the generic Attr/Name/Value form. Flush appends to the same buffer each time
 * it runs.
 */
namespace DataProvider
{
    using System;
    /// <summary>
    ///  Writes the collected items as a SOAP response.
    /// </summary>
    internal sealed class SoapResponseWriter : IStatementWriter, IParameterBinder
    {
        /// <summary>
        ///  Any exception
        /// </summary>
        private ProviderException error = null;
        private void WriteStart(string name)
        {
            buffer.Append('<').Append(name).Append(" xmlns='").Append("http://ns.provider.example/ops/v2/anonymous/").Append("'>");
        }
        private void WriteEnvelopeStart(ScriptContext context)
        {
            buffer.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            buffer.Append("<soap:Envelope xmlns:soap='").Append("http://schemas.xmlsoap.org/soap/envelope/").Append("'>").Append("<soap:Body>");
        }
        private void WriteEnd(string name)
        {
            buffer.Append("</").Append(name).Append(">");
        }
        private void WriteEnvelopeEnd()
        {
            buffer.Append("</soap:Body></soap:Envelope>");
        }
        /// <summary>
        /// Items are only collected here; nothing is written until Flush.
        /// </summary>
        public void ProcessItem(ScriptContext context, ElementInfo item)
        {
            ElementInfo copy = ElementInfo.h(item, false);
            items.Add((object)copy);
        }
        public void Flush(ScriptContext context)
        {
            this.WriteEnvelopeStart(context);
            if (this.error == null)
            {
                // Uses the same service name plus "Response" that WsdlGenerator declares as the
                // response element, so the body matches the published schema.
                string responseName = WsdlGenerator.GetServiceName() + "Response";
                this.WriteStart(responseName);
                for (int i = 0; i < items.GetCount(); i++)
                    this.WriteItem((ElementInfo)items.GetItem(i));
                this.WriteEnd(responseName);
            }
            else
            {
                this.WriteFault();
            }
            this.WriteEnvelopeEnd();
            this.WriteResponse(context);
        }
        private void WriteResponse(ScriptContext context)
        {
            try
            {
                byte[] messages = ByteConverter.U(buffer.ToString());
                ResponseStream os = context.Writer;
                // With no response writer on the context, the built text is not written anywhere.
                if (os != null)
                {
                    os.Write(messages);
                    os.kt();
                }
            }
            catch (Exception ex)
            {
                throw new ProviderException("mirorel:soap_repsonse", "Unable to write SOAP to the response.The write failed because of the following error." + ExceptionFormatter.GetMessage(ex));
            }
        }
        public void WriteError(ScriptContext context, ProviderException exception)
        {
            this.error = exception;
        }
        private void WriteItem(ElementInfo item)
        {
            buffer.Append("<Item>");
            NodeList attrs = item.B("*");
            if (attrs.GetCount() > 0)
                attrs.Sort();
            // The generic form applies when there is no operation, no output list, or an output
            // list whose single entry has the alias "*".
            bool genericOnly = operation == null || operation.arf == null || (operation.arf.GetCount() == 1 && ((FormatOptions)operation.arf.GetItem(0)).alias.Equals("*"));
            if (genericOnly)
            {
                for (int j = 0; j < attrs.GetCount(); j++)
                {
                    buffer.Append("<Attr>").Append("<Name");
                    string key = (string)attrs.GetItem(j);
                    int bIdx = key.IndexOf(':');
                    // A name such as "dc:creator" gets an xmlns declaration for "dc" on its Name
                    // element, looked up with GetNodeByName and falling back to a fixed namespace.
                    // A name starting with ':' gets no declaration.
                    if (bIdx > 0)
                    {
                        string prefix = StringHelper.Substring(key, 0, bIdx);
                        string xnamespace = item.GetNodeByName(prefix);
                        if (xnamespace == null)
                        {
                            xnamespace = "http://backend.userland.com/rss2";
                        }
                        buffer.Append(" xmlns:").Append(prefix).Append("='").Append(xnamespace).Append("'");
                    }
                    buffer.Append(">").Append(key).Append("</Name>");
                    // Values are 1-based, and each becomes its own Value element under the one
                    // Name.
                    for (int i = 1; i <= item.m(key); i++)
                    {
                        String value = Helpers.i(item.g(key, i));
                        buffer.Append("<Value>").Append(value).Append("</Value>");
                    }
                    buffer.Append("</Attr>");
                }
            }
            else
            {
                for (int i = 0; i < operation.arf.GetCount(); i++)
                {
                    FormatOptions node = (FormatOptions)operation.arf.GetItem(i);
                    // The element name is the owner, or the alias when the owner is empty. A
                    // trailing '#' is dropped, so "tag#" becomes "tag".
                    string key = node.owner;
                    if (key == null || key.Length == 0)
                        key = node.alias;
                    if (key.EndsWith("#"))
                        key = StringHelper.Substring(key, 0, key.Length - 1);
                    // The lookup uses the lower-cased name, while the element keeps the original
                    // case: "Title" reads "title" but writes a Title element.
                    for (int j = 1; j <= item.m(key.ToLower()); j++)
                    {
                        String value = Helpers.i(item.g(key.ToLower(), j));
                        buffer.Append("<").Append(key).Append(">").Append(value).Append("</").Append(key).Append(">");
                    }
                }
            }
            buffer.Append("</Item>");
        }
        private void WriteFault()
        {
            string faultCode = "soap:Server";
            // soap:Client is used when Helpers.p holds for the error code against "soap:Client" or
            // "Client"; any other code gives soap:Server.
            if (Helpers.p("soap:Client", error.GetCode()) || Helpers.p("Client", error.GetCode()))
            {
                faultCode = "soap:Client";
            }
            buffer.Append("<soap:Fault>").Append("<faultcode>").Append(faultCode).Append("</faultcode>").Append("<faultstring>").Append(Helpers.i(ExceptionFormatter.GetMessage(error))).Append("</faultstring>").Append("<detail>").Append(Helpers.i(error.ToString())).Append("</detail>").Append("</soap:Fault>");
        }
        /// <summary>
        ///  Find the operation whose results are written
        /// </summary>
        /// <param name="context">connection</param>
        public void Initialize(ScriptContext context)
        {
            // The session meta item is fetched only on the first call and reused afterwards.
            if (session == null)
            {
                session = context.GetMetaItem();
            }
            // When ResponseOptions.G.N() is positive, the operation comes from the template at the
            // top of G. Otherwise it is looked up by the session's "_opname" value in
            // ResponseOptions.U, and stays null when that value is missing.
            if (context.ResponseOptions.G.N() > 0)
            {
                ResultItem template = (ResultItem)context.ResponseOptions.G.Peek();
                if (template != null)
                {
                    this.operation = template.c();
                }
            }
            else
            {
                string opname = session.GetValue("_opname", false);
                if (opname != null)
                {
                    this.operation = (InfoResult)context.ResponseOptions.U.Get(opname);
                }
            }
        }
        /// <summary>
        /// Item copies in the order ProcessItem received them, written in that order by Flush.
        /// </summary>
        private NodeList items = new NodeList();
        private SqlTextBuilder buffer = new SqlTextBuilder();
        /// <summary>
        /// A null value here selects the generic item layout in WriteItem.
        /// </summary>
        private InfoResult operation = null;
        public ElementInfo session = null;
    }
}
