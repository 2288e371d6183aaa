namespace DataProvider {
    /// <summary>
    /// Stands in for an ElementInfo by passing each override shown here, with its arguments
    /// unchanged, to whatever element context.PeekOutput() returns at the moment of the call. The
    /// proxy holds no element of its own.
    /// </summary>
    internal sealed class ProxyNode : ElementInfo {
        /// <summary>
        /// This is the only state. It is set once by the constructor, and every forwarded call
        /// reads it.
        /// </summary>
        private ScriptContext context = null;
        /// <summary>
        /// The pool argument is stored as it is, with no check, so the proxy follows later changes
        /// in that same context.
        /// </summary>
        public ProxyNode(ScriptContext pool) {
            context = pool;
        }
        public override void SetAttribute(string title, string value) {
            // The target is looked up again on each call and never cached. Two calls in a row may
            // therefore reach different elements if the context's output changes between them.
            ElementInfo ds = context.PeekOutput();
            ds.SetAttribute(title, value);
        }
        public override void AppendChild(ElementInfo chSRC) {
            ElementInfo ds = context.PeekOutput();
            ds.AppendChild(chSRC);
        }
        public override void SetValue(string name, string value) {
            ElementInfo ds = context.PeekOutput();
            ds.SetValue(name, value);
        }
        public override void WriteText(string name) {
            ElementInfo ds = context.PeekOutput();
            ds.WriteText(name);
        }
        public override void Clear() {
            ElementInfo ds = context.PeekOutput();
            ds.Clear();
        }
        /// <summary>
        /// The child comes back from the current target without being wrapped in another proxy.
        /// Later calls on it go straight to that element, not through the context.
        /// </summary>
        public override ElementInfo GetOrAddChild(string path, bool create) {
            ElementInfo ds = context.PeekOutput();
            ElementInfo o = ds.GetOrAddChild(path, create);
            return o;
        }
        public override void CopyFrom(ElementInfo path, bool prop) {
            ElementInfo ds = context.PeekOutput();
            ds.CopyFrom(path, prop);
        }
        public override string GetText(string path, bool reqType) {
            ElementInfo ds = context.PeekOutput();
            string xe = ds.GetText(path, reqType);
            return xe;
        }
        /// <summary>
        /// The create flag and the extra number go to the target unchecked, so any range rules are
        /// the target's own.
        /// </summary>
        public override string GetTextIndexed(string path, bool create, int extra) {
            ElementInfo ds = context.PeekOutput();
            string xe = ds.GetTextIndexed(path, create, extra);
            return xe;
        }
        /// <summary>
        /// Like the other getters, this returns the target's result directly, with no conversion or
        /// fallback added here.
        /// </summary>
        public override int GetInt(string path, bool reqType) {
            ElementInfo ds = context.PeekOutput();
            int xxg = ds.GetInt(path, reqType);
            return xxg;
        }
        public override NodeList GetList(string path, bool indexed) {
            ElementInfo ds = context.PeekOutput();
            NodeList xec = ds.GetList(path, indexed);
            return xec;
        }
        public override string GetString(string name, bool reqType) {
            ElementInfo ds = context.PeekOutput();
            string xe = ds.GetString(name, reqType);
            return xe;
        }
        public override NodeList GetNode() {
            ElementInfo ds = context.PeekOutput();
            NodeList ntL = ds.GetNode();
            return ntL;
        }
        public override string GetNodeByName(string name) {
            ElementInfo ds = context.PeekOutput();
            string cont = ds.GetNodeByName(name);
            return cont;
        }
        /// <summary>
        /// The HeaderCollection returned belongs to whichever element was current when Evaluate
        /// ran.
        /// </summary>
        public override HeaderCollection Evaluate() {
            ElementInfo ds = context.PeekOutput();
            HeaderCollection n = ds.Evaluate();
            return n;
        }
        public override NodeList GetListOrDefault(string name, bool recurse) {
            ElementInfo ds = context.PeekOutput();
            NodeList xec = ds.GetListOrDefault(name, recurse);
            return xec;
        }
        public override void SetString(string path, string val) {
            // The setters from here on follow the same pattern as those above. Each one writes
            // into the element current at call time, not into an element chosen when the proxy was
            // built.
            ElementInfo ch = context.PeekOutput();
            ch.SetString(path, val);
        }
        public override bool HasAttribute(string path, string val) {
            ElementInfo ch = context.PeekOutput();
            bool xy = ch.HasAttribute(path, val);
            return xy;
        }
        public override void SetRawValue(string path, string val) {
            ElementInfo ch = context.PeekOutput();
            ch.SetRawValue(path, val);
        }
        public override void SetAttributeValue(string path, string val) {
            ElementInfo ch = context.PeekOutput();
            ch.SetAttributeValue(path, val);
        }
        public override void SetListValue(string path, NodeList m) {
            ElementInfo ch = context.PeekOutput();
            ch.SetListValue(path, m);
        }
        /// <summary>
        /// The list is handed to the current target as given, so clearing works against that
        /// element's children as they are now.
        /// </summary>
        public override void ClearList(NodeList list) {
            ElementInfo ds = context.PeekOutput();
            ds.ClearList(list);
        }
    }
}
