/*
 * Persists a list of result records to a named cache file and replays it into a script context.
 * When writing, the first record is stored in a "meta" section. The remaining records become rows
 * of either a "data" section or a section the caller names. Attribute prefix/namespace pairs go in
 * a "namespace" section, tagged "meta" or "item". Reading mirrors this: the meta section fills the
 * context's meta record, then each stored row is loaded into the context's local record and passed
 * to ProcessWithCurrent, one at a time. Each public path wraps failures in a ProviderException
 * with the cache code and passes the stream to CacheFileFormat.A in a finally block.
 */
namespace DataProvider
{
    using System;
    /// <summary>
    ///  Handle all scenarios for caching our output
    /// </summary>
    internal sealed class CacheFileStore
    {
        /// <summary>
        /// A named section is read only when it is non-empty and CacheFileFormat.J returns true for
        /// it; otherwise the default "data" section is tried. If neither check passes, no rows
        /// reach the context. Meta is read first, so the meta record is filled before any row is
        /// processed.
        /// </summary>
        public static void LoadCacheFile(ScriptContext context, string fileName, string section)
        {
            // Starts as null so that, if CacheFileFormat.x throws, the finally block still runs
            // and passes null to CacheFileFormat.A.
            CacheStream stream = null;
            try
            {
                stream = CacheFileFormat.x(fileName);
                CacheFileFormat.W(stream);
                if (CacheFileFormat.J(stream, "meta"))
                {
                    CacheFileStore.ReadMeta(stream, context);
                }
                if (section != null && section.Length > 0 && CacheFileFormat.J(stream, (string)section))
                {
                    CacheFileStore.ReadRows(stream, context, section);
                }
                else
                {
                    if (CacheFileFormat.J(stream, "data"))
                    {
                        CacheFileStore.ReadRows(stream, context, null);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is rewrapped here with the cache code and only the original message
                // text, including a ProviderException raised while ProcessWithCurrent handles a
                // row.
                throw new ProviderException("mirorel:cache", e.Message);
            }
            finally
            {
                CacheFileFormat.A(stream);
            }
        }
        /// <summary>
        /// A missing or empty file name, or an empty or null list, writes nothing. Index 0 of rows
        /// is always treated as the meta record and indexes 1 onward as data, so a one-item list
        /// writes only meta in the default case.
        /// </summary>
        public static void WriteCacheFile(ScriptContext context, NodeList rows, string fileName, string section)
        {
            if (fileName == null || fileName.Length <= 0 || rows == null || rows.GetCount() < 1)
                return;
            CacheStream csv_conn = null;
            try
            {
                csv_conn = CacheFileFormat.x(fileName);
                CacheFileFormat.W(csv_conn);
                // In the default case, all three section names are passed to CacheFileFormat.M
                // before anything is written. With a named section, only that name is, and
                // WriteRows then skips the namespace rows.
                if (section == null || section.Length == 0)
                {
                    CacheFileFormat.M(csv_conn, "meta");
                    CacheFileFormat.M(csv_conn, "data");
                    CacheFileFormat.M(csv_conn, "namespace");
                    CacheFileStore.WriteMeta(csv_conn, (ElementInfo)rows.GetItem(0));
                    CacheFileStore.WriteRows(csv_conn, rows, null);
                }
                else
                {
                    CacheFileFormat.M(csv_conn, (string)section);
                    CacheFileStore.WriteRows(csv_conn, rows, section);
                }
            }
            catch (Exception e)
            {
                throw new ProviderException("mirorel:cache", e.Message);
            }
            finally
            {
                CacheFileFormat.A(csv_conn);
            }
        }
        /// <summary>
        /// The type filter doubles single quotes, so a tag o'x becomes 'o''x'; a null tag
        /// concatenates as an empty string, giving "type= ''". Prefix and xnamespace are matched by
        /// column name, so column order does not matter, and a missing column leaves its variable
        /// null when SetAttribute is called.
        /// </summary>
        private static void ReadNamespaces(CacheStream stream, ElementInfo record, string type)
        {
            try
            {
                string query = CacheFileFormat.S("namespace", "type= '" + (type == null ? null : type.Replace("'", "''")) + "'");
                stream.F(query);
                stream.C();
                while (stream.r())
                {
                    int cols = stream.Q();
                    string prefix = null;
                    string xnamespace = null;
                    for (int i = 0; i < cols; i++)
                    {
                        if (stream.U(i).Equals("prefix"))
                        {
                            prefix = stream.L(i);
                        }
                        else
                            if (stream.U(i).Equals("xnamespace"))
                        {
                            xnamespace = stream.L(i);
                        }
                    }
                    record.SetAttribute(prefix, xnamespace);
                }
            }
            catch (Exception e)
            {
                throw new ProviderException("mirorel:cache", e.Message);
            }
        }
        /// <summary>
        /// The query names the given section, or "data" when the section is null or empty. This
        /// must agree with the section name WriteRows used, so a named section written by
        /// WriteCacheFile is read back only when the same name is passed.
        /// </summary>
        private static void ReadRows(CacheStream stream, ScriptContext context, string section)
        {
            try
            {
                string query;
                query = CacheFileFormat.S((section != null && section.Length > 0) ? (string)section : "data", null);
                bool nsUsed = false;
                stream.F(query);
                stream.C();
                while (stream.r())
                {
                    ElementInfo outrec = context.PeekLocal();
                    // Namespaces are read once, on the first row, with the "item" tag. The flag is
                    // set even when no namespace section exists, so the check is not repeated for
                    // every row.
                    if (!nsUsed)
                    {
                        if (CacheFileFormat.J(stream, "namespace"))
                        {
                            CacheFileStore.ReadNamespaces(stream, outrec, "item");
                        }
                        nsUsed = true;
                    }
                    // Only non-null columns are set, keyed by column name, so a null column leaves
                    // the record without that attribute for this row.
                    int cols = stream.Q();
                    for (int i = 0; i < cols; i++)
                    {
                        string value;
                        if ((value = stream.L(i)) != null)
                        {
                            outrec.SetValue(stream.U(i), value);
                        }
                    }
                    // Runs only after every column of the row has been set on the record.
                    context.ProcessWithCurrent(outrec);
                    try
                    {
                        // A ProviderException from deleting the '*' attributes is ignored, so the
                        // loop continues to the next row.
                        outrec.DeleteAttribute("*");
                    }
                    catch (ProviderException e)
                    {
                    }
                }
            }
            catch (Exception e)
            {
                throw new ProviderException("mirorel:cache", e.Message);
            }
        }
        /// <summary>
        /// Namespaces tagged "meta" are applied to the meta record before its values. The columns
        /// are read once, without a row loop, matching the single meta row that WriteMeta stores.
        /// </summary>
        private static void ReadMeta(CacheStream stream, ScriptContext context)
        {
            ElementInfo outrec = context.PeekMeta();
            try
            {
                if (CacheFileFormat.J(stream, "namespace"))
                {
                    CacheFileStore.ReadNamespaces(stream, outrec, "meta");
                }
                string query = CacheFileFormat.S("meta", null);
                stream.F(query);
                stream.C();
                int cols = stream.Q();
                for (int i = 0; i < cols; i++)
                {
                    string value;
                    if ((value = stream.L(i)) != null)
                    {
                        outrec.SetValue(stream.U(i), value);
                    }
                }
            }
            catch (Exception e)
            {
                throw new ProviderException("mirorel:cache", e.Message);
            }
        }
        /// <summary>
        /// The section header is created with CacheFileFormat.h only when J reports the section
        /// missing. This lets the meta and item calls share one namespace section, told apart by
        /// the type column.
        /// </summary>
        private static void WriteNamespaces(CacheStream stream, ElementInfo record, string type)
        {
            NodeList fieldNames = CacheFileStore.GetNamespaceFields();
            if (fieldNames == null || fieldNames.GetCount() <= 0)
            {
                return;
            }
            try
            {
                if (CacheFileFormat.J(stream, "namespace") == false)
                {
                    CacheFileFormat.h(stream, fieldNames, "namespace");
                }
                string stmt = CacheFileFormat.L("namespace", (NodeList)fieldNames);
                stream.F(stmt);
                HeaderCollection prefixes = record.Evaluate();
                NodeEnumerator prefixEnum = Helpers.Xe(prefixes);
                while (prefixEnum.MoveNext())
                {
                    // Values are written as type, prefix, xnamespace to match the column order
                    // from GetNamespaceFields. Reordering either one would misplace data.
                    string prefix = (string)prefixEnum.GetCurrent();
                    string xnamespace = (string)prefixes.Get(prefix);
                    stream.y((string)type);
                    stream.y((string)prefix);
                    stream.y((string)xnamespace);
                    stream.o();
                }
            }
            catch (Exception e)
            {
                throw new ProviderException("mirorel:cache", e.Message);
            }
        }
        /// <summary>
        /// The column list comes only from the record at index 1, and every later row is written
        /// against that same list. For example, rows = [meta, a, b] writes two rows using a's field
        /// names.
        /// </summary>
        private static void WriteRows(CacheStream stream, NodeList rows, string section)
        {
            string name = (section == null || section.Length == 0) ? "data" : (string)section;
            if (rows == null || rows.GetCount() < 2)
                return;
            ElementInfo row = (ElementInfo)rows.GetItem(1);
            NodeList fieldNames = CacheFileStore.GetNameList(row);
            if (fieldNames == null || fieldNames.GetCount() <= 0)
            {
                return;
            }
            try
            {
                // Header, then optional namespace rows, then the statement from CacheFileFormat.L:
                // namespace rows must be written before the row statement is prepared on the
                // stream.
                CacheFileFormat.h(stream, fieldNames, name);
                if (section == null || section.Length == 0)
                {
                    CacheFileStore.WriteNamespaces(stream, row, "item");
                }
                string stmt = CacheFileFormat.L(name, fieldNames);
                stream.F(stmt);
                // Starts at 1 to skip the meta record held at index 0.
                for (int i = 1; i < rows.GetCount(); i++)
                {
                    CacheFileStore.WriteValues(stream, (ElementInfo)rows.GetItem(i), fieldNames);
                    stream.o();
                }
            }
            catch (Exception e)
            {
                throw new ProviderException("mirorel:cache", e.Message);
            }
        }
        /// <summary>
        /// The cached date is added only after the first empty check, so a meta record with no
        /// fields is left untouched. The name list is then rebuilt so the new date column is
        /// included.
        /// </summary>
        private static void WriteMeta(CacheStream stream, ElementInfo meta)
        {
            NodeList fieldNames = CacheFileStore.GetNameList(meta);
            if (fieldNames == null || fieldNames.GetCount() <= 0)
            {
                return;
            }
            // Stored as UTC in the RFC 1123 pattern that the "r" format produces.
            meta.SetValue("mirorel:cached_date", System.DateTime.UtcNow.ToString("r"));
            fieldNames = CacheFileStore.GetNameList(meta);
            try
            {
                CacheFileFormat.h(stream, fieldNames, "meta");
                CacheFileStore.WriteNamespaces(stream, meta, "meta");
                string stmt = CacheFileFormat.L("meta", (NodeList)fieldNames);
                stream.F(stmt);
                CacheFileStore.WriteValues(stream, meta, fieldNames);
                stream.o();
            }
            catch (Exception e)
            {
                throw new ProviderException("mirorel:cache", e.Message);
            }
        }
        /// <summary>
        /// This fixed order is the column order WriteNamespaces relies on when it writes type,
        /// prefix and xnamespace.
        /// </summary>
        private static NodeList GetNamespaceFields()
        {
            NodeList fieldNames = new NodeList();
            fieldNames.Add((object)"type");
            fieldNames.Add((object)"prefix");
            fieldNames.Add((object)"xnamespace");
            return fieldNames;
        }
        /// <summary>
        ///  Obtain the complete list of field names in the item, with
        ///  repeated attributes listed once per value
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        public static NodeList GetNameList(ElementInfo record)
        {
            // Expansion is always on here, so multi-valued fields are given '#n' names by
            // ExpandDuplicateNames.
            NodeList fieldNames = CacheFileStore.ExpandDuplicateNames(record, true);
            return fieldNames;
        }
        /// <summary>
        ///  Obtain the complete list of field names in the item
        /// </summary>
        /// <param name="record"></param>
        /// <param name="expand"></param>
        /// <returns></returns>
        public static NodeList ExpandDuplicateNames(ElementInfo record, bool expand)
        {
            NodeList fieldNames = record.B((string)null);
            // The loop runs only when expand is true; otherwise the names come back as record.B
            // returned them.
            for (int i = 0; expand == true && i < fieldNames.GetCount(); i++)
            {
                try
                {
                    string field;
                    field = (string)fieldNames.GetItem(i);
                    int mc = record.m(field);
                    // The index arithmetic moves past the generated names. For i=1 and mc=3, the
                    // names field#1..field#3 go to positions 1, 2 and 3, i ends at 4 and is
                    // decremented to 3, and the loop's increment resumes at 4, so the new names
                    // are not examined again.
                    if (mc > 1)
                    {
                        fieldNames.h(i);
                        for (int j = 1; j <= mc; j++)
                        {
                            fieldNames.i(field + "#" + j, i);
                            i++;
                        }
                        i--;
                    }
                }
                catch (Exception e)
                {
                }
            }
            return fieldNames;
        }
        /// <summary>
        /// Add this row to the updateable cursor
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="record"></param>
        /// <param name="fieldNames"></param>
        public static void WriteValues(CacheStream stream, ElementInfo record, NodeList fieldNames)
        {
            CacheFileStore.WriteJoined(stream, record, fieldNames, ",");
        }
        /// <summary>
        /// Exactly one value is passed to stream.y per field name, keeping the row aligned with the
        /// column list. A field with one or no values uses record.d. Otherwise values 1..count are
        /// joined, so three values x, y, z with "," give "x,y,z".
        /// </summary>
        public static void WriteJoined(CacheStream stream, ElementInfo record, NodeList fieldNames, string separator)
        {
            for (int i = 0; i < fieldNames.GetCount(); i++)
            {
                string field = (string)fieldNames.GetItem(i);
                int count = record.m(field);
                string value = "";
                if (count <= 1)
                {
                    value = record.d(field);
                }
                else
                {
                    for (int k = 0; k < count; k++)
                    {
                        if (k > 0)
                        {
                            value += separator;
                        }
                        value += record.g(field, k + 1);
                    }
                }
                stream.y(value);
            }
        }
    }
}
