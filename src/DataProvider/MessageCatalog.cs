/*
 * Keeps a table of message format strings for the default locale and hands back display text for a
 * given key. Each entry maps a key to an identical string. Localize returns the table's text only
 * when the locale equals ResourceHelper.DefaultLocale and the key is found; otherwise it returns
 * the key itself. The static Format passes its format string and arguments to
 * ResourceHelper.Format, with ErrorFactory3.Instance as the IStringTransform.
 */
using System;


namespace DataProvider {
    internal class MessageCatalog: IStringTransform {
        /// <summary>
        /// Filled once by the constructor; the code shown here only reads it afterwards, through
        /// Localize.
        /// </summary>
        private TypedHashtable<string, string> messages = null;
        protected internal MessageCatalog() {
            // Keys are the raw format strings, so a lookup must match them exactly, including
            // placeholders and spacing. For example, "NextPage: [{0}]. " with its trailing space
            // is a different key from "NextPage: [{0}].".
            messages = new TypedHashtable<string, string>();
            messages.Put("Page successful: {0} results ({1} ms).", "Page successful: {0} results ({1} ms).");
            messages.Put("Success: {0} results ({1} ms).", "Success: {0} results ({1} ms).");
            messages.Put("Success: ({0} ms).", "Success: ({0} ms).");
            messages.Put("NextPage: [{0}]. ", "NextPage: [{0}]. ");
            messages.Put("Executed query: [{0}].", "Executed query: [{0}].");
            messages.Put(" Mode: [Schema Only].", " Mode: [Schema Only].");
            messages.Put("Cache: {0} rows inserted or updated.", "Cache: {0} rows inserted or updated.");
            messages.Put("Opened {0} connection. Version: {1}.", "Opened {0} connection. Version: {1}.");
            messages.Put("Edition: [{0}].", "Edition: [{0}].");
            messages.Put("Connection String: {0}", "Connection String: {0}");
            messages.Put("Executed table schema query: Table: [{0}], ", "Executed table schema query: Table: [{0}], ");
            messages.Put("Executed column schema query: [{0}], ", "Executed column schema query: [{0}], ");
            messages.Put("Executed procedure schema query: [{0}], ", "Executed procedure schema query: [{0}], ");
            messages.Put("Executed procedure parameters schema query: [{0}]. ", "Executed procedure parameters schema query: [{0}]. ");
            messages.Put("Executing cache query: [{0}] ", "Executing cache query: [{0}] ");
            messages.Put("Executed query: [{0}].  Success: {1} rows deleted {2}  rows inserted/updated ({3} ms).", "Executed query: [{0}].  Success: {1} rows deleted {2}  rows inserted/updated ({3} ms).");
            messages.Put("Args: [{0}].", "Args: [{0}].");
            messages.Put("Error: {0}", "Error: {0}");
            messages.Put("Cache failed: {0}", "Cache failed: {0}");
            messages.Put("Warning: {0}", "Warning: {0}");
            messages.Put("Invalid object name '{0}'.", "Invalid object name '{0}'.");
            messages.Put("Column {0} datatype '{1}' does not match the datatype found in the cache.", "Column {0} datatype '{1}' does not match the datatype found in the cache.");
            messages.Put("Column {0} size ({1}) does not match the column size found in the cache ({2}).", "Column {0} size ({1}) does not match the column size found in the cache ({2}).");
            messages.Put("Warning: ReplicateIgnoreDeletedErrors is set to true, an error occured in GETDELETED but was ignored.", "Warning: ReplicateIgnoreDeletedErrors is set to true, an error occured in GETDELETED but was ignored.");
            messages.Put("Packet parsing error", "Packet parsing error");
            messages.Put("Connection: PreLogin", "Connection: PreLogin");
            messages.Put("Connection: TLS Negotiation Hello", "Connection: TLS Negotiation Hello");
            messages.Put("Connection: TLS Key Exchange", "Connection: TLS Key Exchange");
            messages.Put("Connection: Application Data", "Connection: Application Data");
            messages.Put("Connection: Login", "Connection: Login");
            messages.Put("SQL Batch: {0}", "SQL Batch: {0}");
            messages.Put("RPCBatch: {0}", "RPCBatch: {0}");
            messages.Put("Parameter: {0} - {1}", "Parameter: {0} - {1}");
            messages.Put("SMP Request Raw: ", "SMP Request Raw: ");
            messages.Put("SMP Request: {0}", "SMP Request: {0}");
            messages.Put("TDS Request Raw(Fragment): ", "TDS Request Raw(Fragment): ");
            messages.Put("TDS Request Raw: ", "TDS Request Raw: ");
            messages.Put("TDS Request: {0} ", "TDS Request: {0} ");
            messages.Put("The SYN SMP packet is missed ", "The SYN SMP packet is missed ");
        }
        public string Localize(string locale, string key) {
            string text = key;
            string found, result;
            // Calls Equals on locale, so a null locale throws a NullReferenceException before any
            // lookup happens.
            bool skip = !locale.Equals(ResourceHelper.DefaultLocale);
            if(!skip) {
                found = messages.Get(key);
                // A null from Get counts as no entry, and text keeps the key. Since every stored
                // value equals its key, Localize(DefaultLocale, "Warning: {0}") returns "Warning:
                // {0}", and a call with any other locale returns the same string without a lookup.
                skip = found == null;
                if(!skip) {
                    text = found;
                }
            }
            result = text;
            return result;
        }
        public static string Format(string format, params object[] args) {
            // The transform handed to ResourceHelper.Format is ErrorFactory3.Instance, not this
            // catalog, so localizing the result depends on that object.
            string text = ResourceHelper.Format((IStringTransform)ErrorFactory3.Instance, format, args);
            return text;
        }
        /// <summary>
        /// Created once when the type is initialized; Format reads ErrorFactory3.Instance rather
        /// than this field.
        /// </summary>
        public static ErrorFactory3 Provider = new ErrorFactory3();
    }
}
