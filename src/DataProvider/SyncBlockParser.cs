/*
 * Turns a sync document into SyncBlock objects by handling element callbacks with a small mode
 * machine. Each sync element starts a SyncBlock. A before element opens a new command and the
 * following after reuses it, so one before/after pair fills the before and after value maps of one
 * command. The first element inside before or after names the table, and its children become
 * column name/value entries. The first problem is stored in error, later element callbacks are
 * ignored, and GetSyncBlocks throws it after parser.U returns.
 */
using System;

namespace DataProvider {
    class SyncBlockParser : IStringWriter {
        private const int MODE_NONE = 0;
        private const int MODE_BEFORE = 1;
        private const int MODE_AFTER = 2;
        private const int MODE_VALUES = 3;
        private const int MODE_SYNC = 4;

        /// <summary>
        /// Holds one of the MODE_ constants, which tells the callbacks whether they are outside any
        /// block, inside sync, before or after, or reading column values.
        /// </summary>
        private int mode;
        private MirorelParser parser;
        private System.Exception error;
        /// <summary>
        /// Points at the before or after map of the pending command while column values are being
        /// read.
        /// </summary>
        private TypedHashtable<string, string> currentValues;

        private string xml = null;
        private string columnName = "";
        private string columnValue = "";
        private ExpressionList<SyncBlock> blocks = new ExpressionList<SyncBlock>();
        private SyncBlock currentBlock = null;

        public SyncBlockParser(string sql) {
            this.parser = new MirorelParser(this, new object());
            this.parser.GU();
            this.parser.N("CacheContent=false");
            this.mode = MODE_NONE;
            xml = sql;
        }

        public SyncBlock[] GetSyncBlocks() {
            this.parser.U(xml);
            if (error != null) {
                throw error;
            }
            SyncBlock[] rc = blocks.ToTypedArray(typeof(SyncBlock));
            return rc;
        }

        public void SetContent(string x) {
            if (mode == MODE_VALUES) {
                // Text is kept only while reading values. It is stored when the matching column
                // end tag arrives.
                columnValue = ValueHelper.abx(x);
            }
        }

        public void OnTextNode(string p) {
        }

        public void OnElementEnd(string prefix, string name, string uri, bool close) {
            if (error != null) {
                return;
            }

            string tag = StripPrefix(name);
            // Closing the current column element stores its value. Closing the table element
            // matches nothing here, so the mode stays MODE_VALUES until before, after or sync
            // closes.
            if (mode == MODE_VALUES && StringHelper.EqualsIgnoreCase(tag, columnName)) {
                if (currentValues != null) {
                    currentValues.Put(columnName, columnValue);
                }
            }
            else {
                // Ending after clears the pending command so that a later before/after pair starts
                // a new command. Ending before keeps it for the after that follows.
                if (StringHelper.EqualsIgnoreCase(tag, "after")) {
                    if (currentBlock != null) {
                        currentBlock.pendingCommand = null;
                    }

                    mode = MODE_AFTER;
                }
                else if (StringHelper.EqualsIgnoreCase(tag, "before")) {
                    mode = MODE_BEFORE;
                }
                else if (StringHelper.EqualsIgnoreCase(tag, "sync")) {
                    // After sync closes, the mode returns to MODE_NONE, so elements outside sync
                    // blocks are ignored rather than reported.
                    currentBlock = null;
                    currentValues = null;
                    mode = MODE_NONE;
                }
            }
        }

        public void OnElementNode(string v) {
        }

        public void OnAttributeNode(int a, string b) {
        }

        public void OnEmptyElement(string a, string[] b) {
        }

        public void OnCommentNode(string a) {
        }

        public void OnProcessingNode(string c) {
        }

        public void OnEntityNode(string b) {
        }

        public void OnNamespaceNode(string dtd, string code) {
        }

        public void OnElementStart(string prefix, string name, string uri, bool close) {
            if (error != null) {
                return;
            }

            string tag = StripPrefix(name);
            if (StringHelper.EqualsIgnoreCase(tag, "after")) {
                // An after with no preceding before opens its own command.
                if (currentBlock.pendingCommand == null) {
                    currentBlock.pendingCommand = currentBlock.AddCommand();
                }
                mode = MODE_AFTER;
            }
            else if (StringHelper.EqualsIgnoreCase(tag, "before")) {
                currentBlock.pendingCommand = currentBlock.AddCommand();
                mode = MODE_BEFORE;
            }
            else if (StringHelper.EqualsIgnoreCase(tag, "sync")) {
                currentBlock = new SyncBlock();
                blocks.Add(currentBlock);
                mode = MODE_SYNC;
            }
            else if (mode == MODE_AFTER || mode == MODE_BEFORE) {
                if (currentBlock.pendingCommand == null) {
                    error = new System.Exception(
                        "The <before> and <after> blocks must be contained in <sync> blocks. " +
                        "More than one set of <before> and <after> blocks must appear in pairs. " +
                        "Error Position: (" + parser.blq + "," + parser.R() + ").");
                }
                else {
                    SqlSyncBuilder row = currentBlock.pendingCommand;
                    string expTableName = row.tableName;
                    // The first table element of a command sets its table name, and later ones in
                    // the same command must match it case-insensitively.
                    if (expTableName.Length == 0) {
                        row.tableName = tag;
                    }
                    else {
                        if (!StringHelper.EqualsIgnoreCase(expTableName, tag)) {
                            error = new System.Exception(
                                "The table name does not match. Expected: [" +
                                expTableName + "]. Error Position: (" +
                                parser.blq + "," + parser.R() + ").");
                        }
                    }
                    // Example:
                    // <sync><before><orders><id>1</id></orders></before><after><orders><id>2</id></orders></after></sync>
                    // puts id=1 in beforeValues and id=2 in afterValues of one command for table
                    // orders.
                    currentValues = mode == MODE_AFTER ? row.afterValues : row.beforeValues;
                    // Indexed name/value pairs from the parser are stored too, each value passed
                    // through ValueHelper.abx.
                    for (int i = 0; i < parser.T(); ++i) {
                        currentValues.Put(parser.F(i), ValueHelper.abx(parser.R(i)));
                    }
                    mode = MODE_VALUES;
                }
            }
            else if (mode == MODE_VALUES) {
                // In value mode, any element names the column whose text comes next.
                columnName = tag;
            }
            else if (mode != MODE_NONE) {
                error = new System.Exception(
                    "Unexpected element encountered: [" + name + "]");
            }
        }

        public void OnAttributeValue(string name, string value) {
        }

        /// <summary>
        /// "x:after" becomes "after", and names without a colon are returned unchanged.
        /// </summary>
        private static string StripPrefix(string name) {
            string rc = name;
            int pos;
            if ((pos = rc.IndexOf(':')) > -1) {
                rc = StringHelper.Substring(name, pos + 1);
            }
            return rc;
        }
    }
}
