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
            string serviceName = null;
            if (HttpContextAccessor.c() != null)
            {
                IValueReader svc = HttpContextAccessor.c().Q();
                try
                {
                    ByteSource fi = new ByteSource(svc.w());
                    serviceName = Helpers.a(fi.h());
                    int dpos = serviceName.IndexOf('.');
                    if (dpos > 0)
                    {
                        serviceName = StringHelper.N(serviceName, 0, dpos);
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
            string xnamespace = "http://ns.provider.example/ops/v2/anonymous/";
            string serviceName = GetServiceName();
            string requestName = serviceName;
            string responseName = serviceName + "Response";
            SqlTextBuilder buffer = new SqlTextBuilder();
            buffer.rY("<definitions name='MelmeTro' ").rY("targetNamespace='").rY(xnamespace).rY("' ").rY("xmlns:tns='").rY(xnamespace).rY("' ").rY("xmlns:soap='").rY("http://schemas.xmlsoap.org/wsdl/soap/").rY("' ").rY("xmlns='").rY("http://schemas.xmlsoap.org/wsdl/").rY("'>\r\n");
            buffer.rY("<types>\r\n");
            this.WriteSchema(buffer, requestName, responseName, operation.O, operation.arf, sample);
            buffer.rY("</types>\r\n");
            this.WriteMessage(buffer, "soapReq", "tns:" + requestName);
            this.WriteMessage(buffer, "soapResp", "tns:" + responseName);
            this.WritePortType(buffer, serviceName, "soapReq", "soapResp");
            this.WriteBinding(buffer, serviceName);
            this.WriteService(buffer, serviceName, operation.arj, template_path + "?@soap=");
            buffer.rY("</definitions>");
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
            bool mapToArray = (sample.B("*").h() > 1);
            return mapToArray;
        }
        /// <summary>
        ///  Produces the Binding section of the WSDL
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="serviceName"></param>
        private void WriteBinding(SqlTextBuilder buffer, string serviceName)
        {
            buffer.rY("<binding name='").rY(serviceName).rY("Binding' ").rY("type='").rY("tns").rY(':').rY(serviceName).rY("PortType'>\r\n").rY("<soap:binding transport='").rY("http://schemas.xmlsoap.org/soap/http").rY("'/>\r\n").rY("<operation name='").rY(serviceName).rY("'>\r\n").rY("<soap:operation style='document' soapAction='").rY("http://ns.provider.example/ops/v2/anonymous/").rY('#').rY(serviceName).rY("'/>\r\n").rY("<input>").rY("<soap:body use='literal'/>").rY("</input>\r\n").rY("<output>").rY("<soap:body use='literal'/>").rY("</output>\r\n").rY("</operation>\r\n").rY("</binding>\r\n");
        }
        /// <summary>
        ///  produces the messages for the request and response
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="name"></param>
        /// <param name="element"></param>
        private void WriteMessage(SqlTextBuilder buffer, string name, string element)
        {
            buffer.rY("<message name='").rY(name).rY("'>\r\n").rY("<part name='parameters' element='").rY(element).rY("'/>\r\n").rY("</message>\r\n");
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
            buffer.rY("<portType name='").rY(serviceName).rY("PortType'>\r\n").rY("<operation name='").rY(serviceName).rY("'>\r\n").rY("<input message='").rY("tns").rY(':').rY(inputMessage).rY("'/>\r\n").rY("<output message='").rY("tns").rY(':').rY(outputMessage).rY("'/>\r\n").rY("</operation>\r\n").rY("</portType>\r\n");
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
            buffer.rY("<schema targetNamespace='").rY("http://ns.provider.example/ops/v2/anonymous/").rY("' ").rY("xmlns='").rY("http://www.w3.org/2001/XMLSchema").rY("' ").rY("elementFormDefault='qualified'>\r\n");
            bool genericOutput = false;
            for (int i = 0; i < outputs.h(); i++)
            {
                FormatOptions outNode = (FormatOptions)outputs.B(i);
                if (outNode.alias.Equals("*"))
                {
                    genericOutput = true;
                }
            }
            if (genericOutput)
            {
                buffer.rY("<complexType name='MIRORELAttr'>\r\n").rY("<sequence>\r\n").rY("<element name='Name' type='string' />\r\n").rY("<element name='Value' type='string' minOccurs='0' maxOccurs='unbounded' />\r\n").rY("</sequence>\r\n").rY("</complexType>\r\n").rY("<complexType name='MIRORELItem'>\r\n").rY("<sequence>\r\n").rY("<element name='Attr' type='tns:MIRORELAttr' minOccurs='0' maxOccurs='unbounded' />\r\n").rY("</sequence>\r\n").rY("</complexType>\r\n");
            }
            else
            {
                buffer.rY("<complexType name='" + responseName + "Item'>\r\n").rY("<sequence>\r\n");
                for (int i = 0; i < outputs.h(); i++)
                {
                    FormatOptions outNode = (FormatOptions)outputs.B(i);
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
                        comp = StringHelper.N(comp, 0, comp.Length - 1);
                        maxOccurs = "unbounded";
                    }
                    buffer.rY("<element name='" + comp + "' type='" + this.GetTypeName(outNode) + "' minOccurs='0' maxOccurs='" + maxOccurs + "' />\r\n");
                }
                buffer.rY("</sequence>\r\n").rY("</complexType>\r\n");
            }
            buffer.rY("<element name='").rY(requestName).rY("'>\r\n").rY("<complexType><sequence>\r\n");
            for (int i = 0; i < inputs.h(); i++)
            {
                FormatOptions outNode = (FormatOptions)inputs.B(i);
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
                    comp = StringHelper.N(comp, 0, comp.Length - 1);
                    maxOccurs = "unbounded";
                }
                buffer.rY("<element name='" + comp + "' type='" + this.GetTypeName(outNode) + "' minOccurs='0' maxOccurs='" + maxOccurs + "' />\r\n");
            }
            buffer.rY("</sequence></complexType>\r\n").rY("</element>\r\n").rY("<complexType name='").rY(responseName).rY("'><sequence>\r\n");
            if (genericOutput)
            {
                buffer.rY("<element name='Item' type='tns:MIRORELItem' minOccurs='0' maxOccurs='unbounded'/>");
            }
            else
            {
                buffer.rY("<element name='Item' type='tns:" + responseName + "Item' minOccurs='0' maxOccurs='unbounded'/>");
            }
            buffer.rY("</sequence></complexType>\r\n").rY("<element name='").rY(responseName).rY("' type='tns:").rY(responseName).rY("' />\r\n").rY("</schema>\r\n");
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
            buffer.rY("<service name='").rY(serviceName).rY("Service'>\r\n").rY("<documentation>").rY(opdescription).rY("</documentation>\r\n").rY("<port name='").rY(serviceName).rY("Port' binding='").rY("tns").rY(':').rY(serviceName).rY("Binding'>\r\n").rY("<soap:address location='").rY(path).rY("'/>\r\n").rY("</port>\r\n").rY("</service>\r\n");
        }
        private string GetTypeName(FormatOptions node)
        {
            string usettype = Helpers.m(node.schema) ? "string" : node.schema;
            return usettype;
        }
    }

}
