/*
 * Turns one info element into an XML fragment and keeps it as an InfoResult for later use. The
 * constructor checks the element's name and reads each attribute into a local value, rejecting any
 * attribute it does not know. It then writes these values, XML-encoded, as attributes of a
 * mirorel:info tag. The literal content of every child whose handler is a PrintElement goes inside
 * the tag. All the work happens at construction, so Execute only flushes the context and sets the
 * element's result code.
 */
using System;

namespace DataProvider {
    class InfoDirective:ICacheWriter
    {
        /// <summary>Creates a new MIRORELInfoKeyword object.</summary>
        public InfoDirective(ElementNode element)
        {
            this.element=element;
            string description="";
            string keywords="";
            string title="";
            string treatAs="list";
            string url="";
            string properties="";
            // The value -1 means the attribute was absent, 1 means true and 0 means false; only an
            // absent validate attribute leaves it out of the generated tag.
            int validate=-1;
            string compileOptions="";
            string connection="";
            string methods="";
            ScriptRunner.CheckName(this.element.GetName());
            NodeEnumerator attributes=this.element.Attributes.Enumerate();
            while (attributes.HasNext()) {
                AttributeNode attribute=(AttributeNode)attributes.Next();
                string name=attribute.GetName();
                string value=attribute.GetValue();
                // The desc, title and url tests are case-sensitive prefix checks on the raw name,
                // so "description" sets the description but "Desc" falls through every branch and
                // throws.
                if (name.StartsWith("desc")) {
                    description=value;
                } else if (name.StartsWith("title")) {
                    title=value;
                } else if (name.StartsWith("url")) {
                    url=value;
                } else if (name.ToLower().Equals("treatas")) {
                    treatAs=value;
                } else if (name.ToLower().Equals("keywords")) {
                    keywords=value;
                } else if (name.ToLower().StartsWith("prop")) {
                    properties=value;
                } else if (name.ToLower().Equals("validate")) {
                    // Any value other than "true" in any letter case, including an empty value,
                    // gives 0 and is written as validate="false".
                    validate=value.ToLower().Equals("true")?1:0;
                } else if (name.ToLower().Equals("compileoptions")) {
                    compileOptions=value;
                } else if (name.ToLower().Equals("connection")) {
                    connection=value;
                } else if (name.ToLower().Equals("methods")) {
                    methods=value;
                } else {
                    // An unknown attribute stops construction, so no result is created for an
                    // element with a misspelled attribute.
                    throw new MirorelSyntaxException("mirorel:info","Attribute "+name+" is not recognized by Info keyword.",this.element);
                }
            }
            try {
                SqlTextBuilder builder=new SqlTextBuilder();
                // Every value is XML-encoded before it goes between the double quotes, so a quote
                // or ampersand in a value cannot end the attribute early.
                builder.Append("<mirorel:info description=\"").Append(ValueHelper.EncodeXml(description));
                builder.Append("\" keywords=\"").Append(ValueHelper.EncodeXml(keywords));
                builder.Append("\" title=\"").Append(ValueHelper.EncodeXml(title));
                builder.Append("\" treatas=\"").Append(ValueHelper.EncodeXml(treatAs));
                builder.Append("\" url=\"").Append(ValueHelper.EncodeXml(url));
                builder.Append("\" properties=\"").Append(ValueHelper.EncodeXml(properties));
                builder.Append("\" compileoptions=\"").Append(ValueHelper.EncodeXml(compileOptions));
                builder.Append("\" connection=\"").Append(ValueHelper.EncodeXml(connection));
                builder.Append("\" methods=\"").Append(ValueHelper.EncodeXml(methods));
                builder.Append("\" ");
                // The validate attribute is written only when the element supplied one; every
                // other attribute is always written, empty when absent.
                if (validate!=-1) {
                    builder.Append("validate=\"").Append(validate==1?"true":"false").Append("\" ");
                }
                builder.Append(">");
                NodeList children=this.element.GetChildren();
                NodeEnumerator childNodes=children.Enumerate();
                while (childNodes.HasNext()) {
                    // Each child is cast to ElementNode, and only those whose handler is a
                    // PrintElement add content; other children are skipped.
                    ElementNode child=(ElementNode)childNodes.Next();
                    if (child.Handler is PrintElement) {
                        PrintElement print=(PrintElement)child.Handler;
                        // The literal flag is set on the child's handler itself and stays set
                        // after this constructor returns.
                        print.literal=true;
                        builder.Append(PrintElement.GetContent(print,null));
                    }
                }
                builder.Append("</mirorel:info>");
                // The result records the resolved location of the element's document along with
                // the XML text.
                result=new InfoResult(Helpers.ResolveLocation(this.element.Document.Location));
                result.SetXml(builder.ToString());
            } catch (ProviderException e) {
                throw new MirorelSyntaxException("mirorel:info",e.GetErrorMessage(),this.element);
            }
        }
        public void Execute(ScriptContext context) {
            // The context's listener, if any, is visited before the result code is recorded.
            context.Flush();
            context.SetResultCode(this.element.ResultCode);
        }
        /// <summary> Returns the InfoNode associated with this keyword invokation. </summary>
        public InfoResult GetResult() {
            // The constructor either assigns result or throws, so every constructed instance
            // returns a non-null result here.
            InfoResult info=result;
            return info;
        }
        public void WriteOutput(CodeWriter writer) {
            if (this.element!=null) {
                writer.WriteMember(this.element).NewLine();
            }
            writer.WriteComment("There is nothing to be done when Info Executes").NewLine();
        }
        ElementNode element;
        InfoResult result=null;
    }
}
