/*
 * Handles a push tag that sends one item through the context's processing with a temporary rss
 * title and description. The constructor maps attributes to expressions. WriteItem evaluates them
 * and picks the target item. It takes the description from its attribute, or else from the
 * captured output of the child elements. It sets rss:title and rss:description, optionally pushes
 * a meta item, and calls ProcessWithTop. Afterwards it restores the previous lists and meta in a
 * finally block. WriteOutput emits source for the same call, with children placed in a generated
 * execChildren method.
 */
using System;
using System.IO;
namespace DataProvider {
    internal sealed class PushElement : ICacheWriter {
        private AttributeValue encoding;
        private AttributeValue description;
        private AttributeValue item;
        private AttributeValue meta;
        private AttributeValue title;
        /// <summary>
        /// Kept on the instance, so each WriteItem call overwrites the item chosen by the previous
        /// one.
        /// </summary>
        private ElementInfo currentItem;
        private ItemAction childAction = null;
        private ElementNode element;
        public PushElement(ElementNode options) {
            element = options;
            NodeEnumerator ot = element.E.Iterate();
            while (ot.MoveNext()) {
                AttributeNode ps = (AttributeNode)ot.GetCurrent();
                string vE = ps.GetName();
                string vC = ps.GetValue();
                // "item" and "title" must match whole names, ignoring case. desc, meta and encod
                // are prefixes of the lower-cased name, so "description" or "metadata" also match.
                if (StringHelper.EqualsIgnoreCase(vE, "item")) {
                    item = new AttributeValue(vC, element);
                } else if (StringHelper.EqualsIgnoreCase(vE, "title")) {
                    title = new AttributeValue(vC, element);
                } else if (vE.ToLower().StartsWith("desc")) {
                    description = new AttributeValue(vC, element);
                } else if (vE.ToLower().StartsWith("meta")) {
                    meta = new AttributeValue(vC, element);
                } else if (vE.ToLower().StartsWith("encod")) {
                    encoding = new AttributeValue(vC, element);
                } else {
                    throw new MirorelSyntaxException("mirorel:push", "Unknown attribute " + vE + ".", element);
                }
            }
        }
        public void Execute(ScriptContext a) {
            a.Flush();
            a.SetResultCode(element.r);
            WriteItem(this, a);
        }
        public static void WriteItem(PushElement a, ScriptContext b) {
            bool wkB = false;
            string tp1 = null;
            string title = null;
            NodeList tp = null;
            NodeList tp2 = null;
            // Only the value "evdefen", in any case, sets the flag. The flag is then recorded on
            // the item as "_evdefen_description".
            if (a.encoding != null && a.encoding.S(b).ToLower().Equals("evdefen")) {
                wkB = true;
            }
            if (a.item != null) {
                // A name that resolves to no item is an error. Without the attribute, the current
                // local item from PeekLocal is used.
                a.currentItem = b.TryFindItem(a.item.S(b));
                if (a.currentItem == null) {
                    throw new MirorelSyntaxException("mirorel:push", "No such item " + a.item.S(b), a.element);
                }
            } else {
                a.currentItem = b.PeekLocal();
            }
            if (a.title != null) {
                title = a.title.S(b);
            }
            if (a.description != null) {
                tp1 = a.description.S(b);
            } else {
                // With no description attribute, the caller stream is swapped for a ByteBuffer
                // while the children run, so their output is captured. It is then forwarded to the
                // original stream and decoded as the description.
                ResponseStream xe = null;
                try {
                    ByteBuffer rt = new ByteBuffer();
                    xe = b.GetCallerInternal();
                    b.SetCallerContext(rt);
                    a.ExecuteChildren(b);
                    byte[] bt = rt.ToArray();
                    if (bt.Length > 0) {
                        if (xe != null) {
                            xe.Write(bt);
                        }
                        tp1 = ByteConverter.GetString(bt);
                    }
                } catch (System.IO.IOException) {
                    throw new MirorelSyntaxException("mirorel:push", "Unable to write to the template stream.", a.element);
                } finally {
                    // Restores the original caller stream even if a child throws. Empty captured
                    // text becomes null, so no description is set. Only IOException is wrapped;
                    // other exceptions pass through.
                    b.SetCallerContext(xe);
                    if (tp1 != null && tp1.Equals("")) {
                        tp1 = null;
                    }
                }
            }
            if (tp1 != null) {
                // The existing list is saved before it is overwritten, so the finally block below
                // can put it back. The new value is therefore visible only during ProcessWithTop.
                tp = a.currentItem.GetList("rss:description", false);
                a.currentItem.SetAttributeValue("rss:description", tp1);
            }
            if (title != null) {
                tp2 = a.currentItem.GetList("rss:title", false);
                a.currentItem.SetAttributeValue("rss:title", title);
            }
            if (wkB) {
                a.currentItem.SetAttributeValue("_evdefen_description", "true");
            }
            ElementInfo p_ = null;
            // Unlike item, a meta name that finds nothing is ignored and nothing is pushed.
            if (a.meta != null) {
                p_ = b.TryFindItem(a.meta.S(b));
            }
            if (p_ != null) {
                b.PushMeta(p_);
            }
            try {
                // Restoration runs even if processing throws, and PopMeta is called only when
                // PushMeta was.
                b.ProcessWithTop(a.currentItem);
            } finally {
                if (tp1 != null) {
                    a.currentItem.SetListValue("rss:description", tp);
                }
                if (title != null) {
                    a.currentItem.SetListValue("rss:title", tp2);
                }
                if (p_ != null) {
                    b.PopMeta();
                }
            }
        }
        protected internal void ExecuteChildren(ScriptContext c) {
            // A childAction delegate, when set, replaces walking the child nodes. Children whose v
            // is null are skipped.
            if (childAction != null) {
                childAction(c);
                return;
            }
            if (element == null) {
                return;
            }
            NodeList ns = element.GetChildren();
            NodeEnumerator ot = ns.Iterate();
            while (ot.MoveNext()) {
                ElementNode vI = (ElementNode)ot.GetCurrent();
                ICacheWriter rB = (ICacheWriter)vI.v;
                if (rB != null) {
                    rB.Execute(c);
                }
            }
        }
        public void WriteOutput(CodeWriter fm) {
            if (element != null) {
                fm.WriteMember(element).NewLine();
            }
            fm.Write("MIRORELPushKeyWord.Exec(").WriteCall("MIRORELPushKeyWord", new object[] { item, title, description, meta, encoding });
            NodeList k_ = element.GetChildren();
            // With children, the call gets a body holding an execChildren method. PopName follows
            // the NextVarName used for that method's parameter.
            if (k_.GetCount() > 0) {
                fm.Truncate(1).Write("/*@*/) {/*@*/").NewLine().Indent();
                fm.Write("/*@*/protected void execChildren/*@*//*#, delegate#*/(MIRORELIntContext ").Write(fm.NextVarName()).Write(") throws MIRORELException {").NewLine().Indent();
                NodeEnumerator ot = k_.Iterate();
                while (ot.MoveNext()) {
                    ElementNode vI = (ElementNode)ot.GetCurrent();
                    ICacheWriter rB = (ICacheWriter)vI.v;
                    if (rB != null) {
                        rB.WriteOutput(fm);
                    }
                }
                fm.Dedent().Write("}").NewLine();
                fm.PopName();
                fm.Dedent().Write("/*@*/}/*@*//*#)#*/");
            } else {
                fm.Truncate(1).Write("/*#, null#*/)");
            }
            fm.Write(", ").WriteName().Write(")").EndStatement();
        }
    }
}
