/*
 * Builds, as text, a WSDL document for one operation, describing a document/literal SOAP service
 * whose request and response elements match those SoapResponseWriter emits. GetServiceName
 * supplies the base name for the request element, the "Response" element and type, the port type,
 * binding, service and port. BuildWsdl writes the sections in order: types from WriteSchema, the
 * two messages, port type, binding and service. The output schema uses the generic Attr/Name/Value
 * types when any output alias is "*", and otherwise declares one element per output alias.
 */
namespace DataProvider
{
    using System;
    /// <summary>
    ///  This class produces a WSDL for a specific Op, taking into account
    ///  the input and output nodes
    /// </summary>
    internal sealed class WsdlGenerator
    {
        /// <summary>
        ///  Obtain the service name of the current call
        /// </summary>
        /// <returns></returns>
        internal static string GetServiceName()
        {
            // Stays null, and so falls back to the fixed name, when there is no current HTTP
            // context or any step of the lookup throws.
            string serviceName = null;
            if (HttpContextAccessor.GetCurrent() != null)
            {
                IValueReader svc = HttpContextAccessor.GetCurrent().Q();
                try
                {
                    ByteSource fi = new ByteSource(svc.w());
                    serviceName = Helpers.a(fi.GetName());
                    // The name is cut before its first '.', so "orders.aspx" becomes "orders"; a
                    // dot at index 0 is kept.
                    int dpos = serviceName.IndexOf('.');
                    if (dpos > 0)
                    {
                        serviceName = StringHelper.Substring(serviceName, 0, dpos);
                    }
                }
                catch (Exception e)
                {
                    serviceName = null;
                }
            }
            if (serviceName == null)
            {
                serviceName = "MIRORELCall";
            }
            return serviceName;
        }
        /// <summary>
        ///  serializes an operation into a WSDL
        /// </summary>
        /// <param name="operation">operation</param>
        /// <param name="sample">sample result</param>
        /// <returns></returns>
        public string BuildWsdl(InfoResult operation, ElementInfo sample)
        {
            string template_path = this.GetTemplatePath();
            // The same namespace SoapResponseWriter puts on its response element, so the schema
            // and the written body agree.
            string xnamespace = "http://ns.provider.example/ops/v2/anonymous/";
            string serviceName = GetServiceName();
            string requestName = serviceName;
            string responseName = serviceName + "Response";
            SqlTextBuilder buffer = new SqlTextBuilder();
            buffer.Append("<definitions name='MelmeTro' ").Append("targetNamespace='").Append(xnamespace).Append("' ").Append("xmlns:tns='").Append(xnamespace).Append("' ").Append("xmlns:soap='").Append("http://schemas.xmlsoap.org/wsdl/soap/").Append("' ").Append("xmlns='").Append("http://schemas.xmlsoap.org/wsdl/").Append("'>\r\n");
            buffer.Append("<types>\r\n");
            // operation.O supplies the request fields and operation.arf the response fields; the
            // sample only decides which fields are kept.
            this.WriteSchema(buffer, requestName, responseName, operation.O, operation.arf, sample);
            buffer.Append("</types>\r\n");
            this.WriteMessage(buffer, "soapReq", "tns:" + requestName);
            this.WriteMessage(buffer, "soapResp", "tns:" + responseName);
            this.WritePortType(buffer, serviceName, "soapReq", "soapResp");
            this.WriteBinding(buffer, serviceName);
            // The SOAP address is the template path with "?@soap=" appended.
            this.WriteService(buffer, serviceName, operation.arj, template_path + "?@soap=");
            buffer.Append("</definitions>");
            return buffer.ToString();
        }
        /// <summary>
        ///  Obtain the path to the template
        /// </summary>
        /// <returns></returns>
        private string GetTemplatePath()
        {
            string template_path = Helpers.e();
            return template_path;
        }
        /// <summary>
        ///  Indicate whether this item maps to an array
        /// </summary>
        /// <param name="sample"></param>
        /// <returns></returns>
        private bool IsArray(ElementInfo sample)
        {
            // True when the sample has more than one attribute name. WriteSchema then omits any
            // field the sample has no value for; with one attribute or none, every field is kept.
            bool mapToArray = (sample.B("*").GetCount() > 1);
            return mapToArray;
        }
        /// <summary>
        ///  Produces the Binding section of the WSDL
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="serviceName"></param>
        private void WriteBinding(SqlTextBuilder buffer, string serviceName)
        {
            // Declares document style with literal bodies. The soapAction is the target namespace,
            // a '#', and the service name.
            buffer.Append("<binding name='").Append(serviceName).Append("Binding' ").Append("type='").Append("tns").Append(':').Append(serviceName).Append("PortType'>\r\n").Append("<soap:binding transport='").Append("http://schemas.xmlsoap.org/soap/http").Append("'/>\r\n").Append("<operation name='").Append(serviceName).Append("'>\r\n").Append("<soap:operation style='document' soapAction='").Append("http://ns.provider.example/ops/v2/anonymous/").Append('#').Append(serviceName).Append("'/>\r\n").Append("<input>").Append("<soap:body use='literal'/>").Append("</input>\r\n").Append("<output>").Append("<soap:body use='literal'/>").Append("</output>\r\n").Append("</operation>\r\n").Append("</binding>\r\n");
        }
        /// <summary>
        ///  produces the messages for the request and response
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="name"></param>
        /// <param name="element"></param>
        private void WriteMessage(SqlTextBuilder buffer, string name, string element)
        {
            buffer.Append("<message name='").Append(name).Append("'>\r\n").Append("<part name='parameters' element='").Append(element).Append("'/>\r\n").Append("</message>\r\n");
        }
        /// <summary>
        ///  Produces the input and output portions of the WSDL
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="serviceName"></param>
        /// <param name="inputMessage"></param>
        /// <param name="outputMessage"></param>
        private void WritePortType(SqlTextBuilder buffer, string serviceName, string inputMessage, string outputMessage)
        {
            buffer.Append("<portType name='").Append(serviceName).Append("PortType'>\r\n").Append("<operation name='").Append(serviceName).Append("'>\r\n").Append("<input message='").Append("tns").Append(':').Append(inputMessage).Append("'/>\r\n").Append("<output message='").Append("tns").Append(':').Append(outputMessage).Append("'/>\r\n").Append("</operation>\r\n").Append("</portType>\r\n");
        }
        /// <summary>
        ///  Create an XSD for the schemas
        /// </summary>
        /// <param name="buffer">output</param>
        /// <param name="requestName">name for context node</param>
        /// <param name="responseName">name for returning node</param>
        /// <param name="inputs">identifiers for incoming nodes</param>
        /// <param name="outputs">identifiers for outgoing nodes</param>
        /// <param name="sample">sample result</param>
        private void WriteSchema(SqlTextBuilder buffer, string requestName, string responseName, NodeList inputs, NodeList outputs, ElementInfo sample)
        {
            bool mapToArray = this.IsArray(sample);
            buffer.Append("<schema targetNamespace='").Append("http://ns.provider.example/ops/v2/anonymous/").Append("' ").Append("xmlns='").Append("http://www.w3.org/2001/XMLSchema").Append("' ").Append("elementFormDefault='qualified'>\r\n");
            bool genericOutput = false;
            // Any "*" alias anywhere in the outputs makes the whole response generic, not just a
            // lone one.
            for (int i = 0; i < outputs.GetCount(); i++)
            {
                FormatOptions outNode = (FormatOptions)outputs.GetItem(i);
                if (outNode.alias.Equals("*"))
                {
                    genericOutput = true;
                }
            }
            if (genericOutput)
            {
                buffer.Append("<complexType name='MIRORELAttr'>\r\n").Append("<sequence>\r\n").Append("<element name='Name' type='string' />\r\n").Append("<element name='Value' type='string' minOccurs='0' maxOccurs='unbounded' />\r\n").Append("</sequence>\r\n").Append("</complexType>\r\n").Append("<complexType name='MIRORELItem'>\r\n").Append("<sequence>\r\n").Append("<element name='Attr' type='tns:MIRORELAttr' minOccurs='0' maxOccurs='unbounded' />\r\n").Append("</sequence>\r\n").Append("</complexType>\r\n");
            }
            else
            {
                buffer.Append("<complexType name='" + responseName + "Item'>\r\n").Append("<sequence>\r\n");
                for (int i = 0; i < outputs.GetCount(); i++)
                {
                    FormatOptions outNode = (FormatOptions)outputs.GetItem(i);
                    string comp = outNode.alias;
                    int idx = 0;
                    try
                    {
                        // A failing count is ignored, and idx stays 0, so under array mapping that
                        // field is skipped.
                        idx = sample.m(comp);
                    }
                    catch (Exception e)
                    {
                    }
                    if (mapToArray && idx <= 0)
                        continue;
                    string maxOccurs = "1";
                    // A '#' after the first character marks a repeating field. The last character
                    // is dropped and maxOccurs becomes unbounded, so "tag#" becomes an unbounded
                    // "tag" element.
                    if (comp.IndexOf('#') > 0)
                    {
                        comp = StringHelper.Substring(comp, 0, comp.Length - 1);
                        maxOccurs = "unbounded";
                    }
                    buffer.Append("<element name='" + comp + "' type='" + this.GetTypeName(outNode) + "' minOccurs='0' maxOccurs='" + maxOccurs + "' />\r\n");
                }
                buffer.Append("</sequence>\r\n").Append("</complexType>\r\n");
            }
            buffer.Append("<element name='").Append(requestName).Append("'>\r\n").Append("<complexType><sequence>\r\n");
            // Request fields follow the same rules as the specific response fields, including the
            // sample-based skipping and '#' handling.
            for (int i = 0; i < inputs.GetCount(); i++)
            {
                FormatOptions outNode = (FormatOptions)inputs.GetItem(i);
                string comp = outNode.alias;
                int idx = 0;
                try
                {
                    idx = sample.m(comp);
                }
                catch (Exception e)
                {
                }
                if (mapToArray && idx <= 0)
                    continue;
                string maxOccurs = "1";
                if (comp.IndexOf('#') > 0)
                {
                    comp = StringHelper.Substring(comp, 0, comp.Length - 1);
                    maxOccurs = "unbounded";
                }
                buffer.Append("<element name='" + comp + "' type='" + this.GetTypeName(outNode) + "' minOccurs='0' maxOccurs='" + maxOccurs + "' />\r\n");
            }
            // The response type holds any number of Item elements, typed either as the generic
            // item or as the responseName + "Item" type built above.
            buffer.Append("</sequence></complexType>\r\n").Append("</element>\r\n").Append("<complexType name='").Append(responseName).Append("'><sequence>\r\n");
            if (genericOutput)
            {
                buffer.Append("<element name='Item' type='tns:MIRORELItem' minOccurs='0' maxOccurs='unbounded'/>");
            }
            else
            {
                buffer.Append("<element name='Item' type='tns:" + responseName + "Item' minOccurs='0' maxOccurs='unbounded'/>");
            }
            // The top-level response element uses the complex type of the same name, matching the
            // element SoapResponseWriter opens in WriteStart.
            buffer.Append("</sequence></complexType>\r\n").Append("<element name='").Append(responseName).Append("' type='tns:").Append(responseName).Append("' />\r\n").Append("</schema>\r\n");
        }
        /// <summary>
        ///  Produces the service section in the WSDL
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="serviceName"></param>
        /// <param name="opdescription"></param>
        /// <param name="path"></param>
        private void WriteService(SqlTextBuilder buffer, string serviceName, string opdescription, string path)
        {
            // The operation description (operation.arj) becomes the service documentation, and the
            // port binds to the binding named after the service.
            buffer.Append("<service name='").Append(serviceName).Append("Service'>\r\n").Append("<documentation>").Append(opdescription).Append("</documentation>\r\n").Append("<port name='").Append(serviceName).Append("Port' binding='").Append("tns").Append(':').Append(serviceName).Append("Binding'>\r\n").Append("<soap:address location='").Append(path).Append("'/>\r\n").Append("</port>\r\n").Append("</service>\r\n");
        }
        private string GetTypeName(FormatOptions node)
        {
            // An empty or missing schema type on the node defaults to "string".
            string usettype = Helpers.IsNullOrEmpty(node.schema) ? "string" : node.schema;
            return usettype;
        }
    }

}
