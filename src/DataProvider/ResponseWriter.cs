/*
 * Sends output to the context's response stream: Flush writes the prepared response bytes and
 * WriteError writes an error text. Both write only when a stream and something to write are
 * present, and turn an IOException into a ProviderException. ProcessItem and Initialize do
 * nothing.
 */
namespace DataProvider {
    class ResponseWriter:IStatementWriter,IParameterBinder {
        public void ProcessItem(ScriptContext context,ElementInfo item) {
        }
        /// <summary>Writes output of execution to wire.</summary>
        public void Flush(ScriptContext context) {
            byte[] data=context.ResponseOptions.ResponseData;
            try {
                // Nothing is written when the context has no writer or no response data has been
                // prepared.
                if (context.Writer!=null && data!=null) {
                    context.Writer.Write(data);
                    context.Writer.Flush();
                }
            } catch (System.IO.IOException e) {
                throw new ProviderException("mirorel:write_response","The MelmeTro Engine failed to write to the response because of the following error. "+ExceptionFormatter.Format(e));
            }
        }
        public void WriteError(ScriptContext context,ProviderException error) {
            try {
                if (context.Writer!=null && error!=null) {
                    // The error is written as plain text beginning with "ERROR:" and followed by
                    // the formatted exception.
                    context.Writer.Write(ByteConverter.GetBytes("ERROR:"+ExceptionFormatter.Format(error)));
                    context.Writer.Flush();
                }
            } catch (System.IO.IOException e) {
                throw new ProviderException("mirorel:write_response","The MelmeTro Engine failed to write to the response because of the following error. "+ExceptionFormatter.Format(e));
            }
        }
        public void Initialize(ScriptContext context) {
        }
    }
}
