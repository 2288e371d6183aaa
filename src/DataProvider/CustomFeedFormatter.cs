/*
 * Adapts an expression builder to the statement-writer protocol. Initialize writes the builder's
 * prefix, ProcessItem writes the text built for each item, and Flush writes the suffix. Each piece
 * is appended to a shared text buffer and sent to the context's Writer straight away. The buffer
 * is then replaced, so no text is carried from one call to the next.
 */
using System;
namespace DataProvider {
    internal sealed class CustomFeedFormatter : IStatementWriter, IParameterBinder {
        private IExpressionBuilder builder = null;
        private SqlTextBuilder buffer = new SqlTextBuilder();
        public CustomFeedFormatter(IExpressionBuilder f) {
            builder = f;
        }
        public void ProcessItem(ScriptContext pool, ElementInfo ds) {
            CacheRowWriter sd = new CacheRowWriter(ds);
            // The row wrapper is made non-writable before the builder sees it.
            sd.SetWritable(false);
            string outdata = builder.Build(sd);
            // Null or empty builder output writes nothing, so an item that produces no text adds
            // no bytes to the response.
            if (outdata != null && !outdata.Equals("")) {
                buffer.Append(outdata);
                WriteBuffer(pool);
            }
        }
        public void Flush(ScriptContext pool) {
            string outdata = builder.GetSuffix();
            if (outdata != null && !outdata.Equals("")) {
                buffer.Append(outdata);
                WriteBuffer(pool);
            }
        }
        private void WriteBuffer(ScriptContext rt) {
            try {
                byte[] bt = ByteConverter.U(buffer.ToString());
                // When the context has no Writer, the text is still dropped, because the buffer is
                // replaced below either way.
                if (rt.Writer != null) {
                    rt.Writer.Write(bt);
                    rt.Writer.kt();
                }
                // Reached only when encoding and writing succeed. If either throws, the text stays
                // in the buffer and the error is rethrown as a ProviderException.
                buffer = new SqlTextBuilder();
            } catch (Exception e) {
                throw new ProviderException("mirorel:repsonse", "Unable to write to the response." + "The write failed because of the following error." + ExceptionFormatter.GetMessage(e));
            }
        }
        /// <summary>
        /// Errors are not rendered into the output; the exception goes back to the caller
        /// unchanged.
        /// </summary>
        public void WriteError(ScriptContext pool, ProviderException ex) {
            throw ex;
        }
        public void Initialize(ScriptContext rt) {
            string outdata = builder.GetPrefix();
            if (outdata != null && !outdata.Equals("")) {
                buffer.Append(outdata);
                WriteBuffer(rt);
            }
        }
    }
}
