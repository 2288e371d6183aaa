/*
 * Sends result items either to a value consumer given at construction or to a statement writer
 * chosen from the response format name. With no consumer, the writer is created lazily by the
 * first ProcessItem, Finish or Fail call, and its Initialize runs at most once, guarded by the
 * started flag. Finish then flushes it. Items can also be collected into a NodeList after
 * InitializeItems(true). An unknown custom format is remembered in formatError and falls back to
 * RSS, and Finish reports the error through Fail.
 */
using System;

namespace DataProvider {
    internal sealed class FormatDispatcher : IParameterBinder {
        private IValueConsumer consumer = null;
        /// <summary>
        /// Becomes true only once a formatter exists and its Initialize has run. The three entry
        /// points share this check, so the prefix is written before any item or error.
        /// </summary>
        private bool started = false;
        /// <summary>
        /// Set by CreateFormatter when a custom format name cannot be resolved; Finish turns it
        /// into a Fail call.
        /// </summary>
        private ProviderException formatError = null;
        private IStatementWriter formatter = null;
        /// <summary>
        /// Stays null unless InitializeItems(true) was called, in which case GetItems returns null
        /// too.
        /// </summary>
        private NodeList items = null;
        private InfoResult operation = null;
        public FormatDispatcher(IValueConsumer rt) {
            consumer = rt;
        }
        /// <summary>
        /// Passing false leaves any list created earlier in place.
        /// </summary>
        public void InitializeItems(bool flg) {
            if (flg) {
                this.items = new NodeList();
            }
        }
        public NodeList GetItems() {
            NodeList tp = this.items;
            return tp;
        }
        public void ProcessItem(ScriptContext a, ElementInfo b) {
            if (!started) {
                if (consumer == null) {
                    CreateFormatter(a);
                }
                // First-item setup: the meta item on top of the context may name an operation in
                // "_opname". That operation is looked up in the response options and called with
                // the meta. With a consumer set no formatter is made, started stays false, and
                // this block repeats for every item.
                ElementInfo ds = a.PeekMeta();
                string opName = ds.GetString("_opname", false);
                if (opName != null) {
                    operation = (InfoResult)a.ResponseOptions.U.Get(opName);
                }
                if (operation != null) {
                    operation.g(ds);
                }
                if (formatter != null) {
                    started = true;
                    formatter.Initialize(a);
                }
            }
            ElementInfo tp2 = null;
            // With the n response option on, the value from ElementInfo.B is what gets collected
            // and passed to the consumer. b itself has "*" written to it and still goes to the
            // formatter.
            if (a.ResponseOptions.n) {
                tp2 = ElementInfo.B(b, false);
                b.WriteText("*");
            }
            if (this.items != null) {
                // Without that value, the list gets a new ElementInfo filled by CopyFrom and
                // wrapped in a CacheRowWriter. With it, the raw ElementInfo is added, so the list
                // can hold both kinds.
                if (tp2 == null) {
                    ElementInfo tp3 = new ElementInfo();
                    tp3.CopyFrom(b, false);
                    CacheRowWriter r = new CacheRowWriter(tp3);
                    this.items.Add(r);
                } else {
                    this.items.Add(tp2);
                }
            }
            // A consumer takes precedence. This class never creates a formatter while a consumer
            // is set, so each item reaches one sink only.
            if (consumer != null) {
                CacheRowWriter ln = null;
                if (tp2 == null) {
                    ln = new CacheRowWriter(b);
                } else {
                    ln = new CacheRowWriter(tp2);
                }
                consumer.AddItem(ln);
            } else if (formatter != null) {
                formatter.ProcessItem(a, b);
            }
        }
        public void Finish(ScriptContext a) {
            if (!started) {
                if (consumer == null) {
                    CreateFormatter(a);
                }
                if (formatter != null) {
                    started = true;
                    formatter.Initialize(a);
                }
            }
            // The deferred lookup error goes through Fail before the flush, so the suffix is
            // written only if the formatter's WriteError returns normally.
            if (formatError != null && formatter != null) {
                Fail(a, formatError);
            }
            if (formatter != null) {
                formatter.Flush(a);
            }
        }
        private void CreateFormatter(ScriptContext a) {
            // Without a Writer nothing is created and formatter stays null. Later calls then write
            // nothing, and Fail rethrows instead.
            if (formatter == null && a.Writer != null) {
                // Names are matched case-sensitively with Equals, and several names share
                // ResponseWriter.
                string fmt = a.ResponseOptions.a;
                if (fmt != null && !fmt.Equals("")) {
                    if (fmt.Equals("html")) {
                        formatter = new HtmlResultWriter();
                    } else if (fmt.Equals("json")) {
                        formatter = new JsonFormatter();
                    } else if (fmt.Equals("jsonp")) {
                        formatter = new JsonpFormatter();
                    } else if (fmt.Equals("atom")) {
                        formatter = new AtomFormatter();
                    } else if (fmt.Equals("rss")) {
                        formatter = new RssFormatter();
                    } else if (fmt.Equals("iqy")) {
                        formatter = new ResponseWriter();
                    } else if (fmt.Equals("infoxml")) {
                        formatter = new ResponseWriter();
                    } else if (fmt.Equals("info-j")) {
                        formatter = new ResponseWriter();
                    } else if (fmt.Equals("raw_response_bytes")) {
                        formatter = new ResponseWriter();
                    } else if (fmt.Equals("console")) {
                        formatter = new ConsoleFormatter();
                    } else if (fmt.Equals("dsmetadata")) {
                        formatter = new DsMetadataFormatter();
                    } else if (fmt.Equals("wsdl")) {
                        formatter = new ResponseWriter();
                    } else if (fmt.Equals("googlegadgetinfo")) {
                        formatter = new ResponseWriter();
                    } else if (fmt.Equals("csv") || fmt.Equals("tsv")) {
                        formatter = new CsvResponseWriter();
                    } else if (fmt.Equals("soap")) {
                        formatter = new SoapResponseWriter();
                    } else if (fmt.Equals("odata")) {
                        formatter = new FeedResponseWriter();
                    } else if (fmt.Equals("odata_json")) {
                        formatter = new JsonFeedWriter();
                    } else if (fmt.Equals("dsdefault")) {
                        formatter = new ServiceDocumentWriter();
                    } else if (fmt.Equals("dsdefault_json")) {
                        formatter = new JsonServiceDocumentWriter();
                    } else if (fmt.Equals("odata_action")) {
                        formatter = new AtomEntryWriter();
                    } else if (fmt.Equals("odata_action_json")) {
                        formatter = new CollectionWriter();
                    } else if (fmt.Equals("phone")) {
                        formatter = new PhoneFormatter();
                    } else if (fmt.Equals("phoneinfo") || fmt.Equals("null")) {
                        formatter = new ResponseWriter();
                    } else if (fmt.Equals("sharepoint")) {
                        formatter = new SharePointFormatter();
                    } else if (fmt.Equals("swagger")) {
                        formatter = new SwaggerFormatter();
                    } else {
                        // Any other name is looked up with GetRecord, and an exception from that
                        // lookup counts as not found. For example, "myfeed" with a matching record
                        // gives a CustomFeedFormatter; without one, formatError is set.
                        IExpressionBuilder c2 = null;
                        try {
                            c2 = a.GetRecord(fmt);
                        } catch (Exception) {
                        }
                        if (c2 != null) {
                            formatter = new CustomFeedFormatter(c2);
                        } else {
                            formatError = new ProviderException("format", "Feed formatter " + fmt + " could not be found. Using rss to report error.");
                        }
                    }
                }
                // Also reached for a null or empty format. The option is rewritten to "rss" so
                // later code sees the format actually used.
                if (formatter == null) {
                    formatter = new RssFormatter();
                    a.ResponseOptions.a = "rss";
                }
                Helpers.Xi(a);
            }
        }
        /// <summary>
        /// Also called by Finish for a deferred lookup error. With no formatter (no Writer, or
        /// consumer mode) the exception is simply rethrown.
        /// </summary>
        public void Fail(ScriptContext a, ProviderException b) {
            if (!started) {
                if (consumer == null) {
                    CreateFormatter(a);
                }
                if (formatter != null) {
                    started = true;
                    formatter.Initialize(a);
                }
            }
            if (formatter != null) {
                formatter.WriteError(a, b);
            } else {
                throw b;
            }
        }
    }
}
