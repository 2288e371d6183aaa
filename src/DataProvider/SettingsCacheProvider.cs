/*
 * Exposes application settings as the attributes of an item, routing every read and write through
 * the "appSettings" script. Reads call LoadSettings, which runs the script with action GET when
 * nothing is cached or GETIFNEW otherwise, passing this object as the binder. It returns whatever
 * the static cachedSettings holds after the run. ProcessItem, the binder callback, replaces
 * cachedSettings with a copy of the item it receives. SET and DELETE runs clear the cache so the
 * next read does a full GET. Attribute names are mapped to the "settings:" prefix.
 */
namespace DataProvider
{
    using System;
    using System.Collections;
    /// <summary>
    ///  Item that exposes the application settings as attributes.
    /// </summary>
    internal sealed class SettingsCacheProvider : CacheProviderBase, IParameterBinder
    {
        /// <summary>
        ///  Our connection context
        /// </summary>
        private ScriptContext context = null;
        /// <summary>
        ///  Create a new settings handler
        /// </summary>
        /// <param name="context">connection</param>
        public SettingsCacheProvider(ScriptContext context)
            : base()
        {
            this.context = context;
            this.W = "_settings";
        }
        /// <summary>
        ///  Create a new settings item on the same connection
        /// </summary>
        /// <param name="name">name of the child</param>
        /// <param name="evaluate">evaluate flag</param>
        public override ElementInfo CreateChild(string name, bool evaluate)
        {
            // Name and evaluate are ignored; the child uses the same context, and so the same
            // static cache, as its parent.
            SettingsCacheProvider child = new SettingsCacheProvider(this.context);
            return (ElementInfo)child;
        }
        /// <summary>
        ///  Obtain one attribute; a '#n' suffix selects the n-th value
        /// </summary>
        /// <param name="attrname">attribute</param>
        /// <returns>value of attribute</returns>
        public override string GetValue(string attrname, bool eval)
        {
            int index = 1;
            // A null or empty name skips parsing and is looked up with index 1.
            bool invalidChange = ValueHelper.IsNullOrEmpty(attrname);
            if (!invalidChange)
            {
                string[] parts = ValueHelper.X(attrname, true, '#');
                attrname = parts[0];
                // Without a second part, index stays 1. With one, ToInt converts it with a default
                // of 1, and an exception from that conversion also leaves index 1.
                invalidChange = parts.Length <= 1;
                if (!invalidChange)
                {
                    try
                    {
                        index = ValueHelper.ToInt(parts[1], 1);
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
            string value = GetIndexedValue(attrname, eval, index);
            return value;
        }
        public override string GetIndexedValue(string attrname, bool eval, int index)
        {
            // Each read runs the script through LoadSettings, then reads the n-th value of the
            // prefixed name from the returned item.
            string value = (LoadSettings(context, this)).g("settings:" + attrname, index);
            return value;
        }
        public override NodeList TryGetEntry(string attrname, bool eval)
        {
            try
            {
                // Only a ProviderException becomes a null result; other exceptions propagate to
                // the caller.
                return LoadSettings(context, this).TryGetEntry("settings:" + attrname, eval);
            }
            catch (ProviderException e)
            {
                return null;
            }
        }
        /// <summary>
        ///  Store an attribute in the application settings
        /// </summary>
        /// <param name="attrname">attribute</param>
        /// <param name="attrvalue">new value</param>
        public override void SetValue(string attrname, string attrvalue)
        {
            ElementInfo request = context.CreateItem();
            request.SetValue("action", "SET");
            request.SetValue("settings:" + attrname, attrvalue);
            bool lockTaken = false;
            try
            {
                // The lock is held across the script run and the cache reset. Because readers take
                // the same lock, none can load settings between the SET and the cache being
                // cleared.
                System.Threading.Monitor.Enter(syncRoot, ref lockTaken);
                Run(context, "appSettings", request, this);
                ClearCache();
            }
            finally
            {
                bool invalidChange = !lockTaken;
                if (!invalidChange)
                    System.Threading.Monitor.Exit(syncRoot);
            }
        }
        public override NodeList ListNames(string attrname, bool eval)
        {
            NodeList names = new NodeList();
            try
            {
                // An empty or null name becomes the "*" wildcard, listing every setting.
                if (ValueHelper.IsNullOrEmpty(attrname))
                    attrname = "*";
                NodeList res = LoadSettings(context, this).B("settings:" + attrname);
                object el;
                IEnumerator en = res.GetEnumerator();
                try
                {
                    while (en.MoveNext())
                    {
                        el = en.Current;
                        // Drops the first nine characters ("settings" plus the colon), so
                        // "settings:host" becomes "host".
                        names.Add((object)((string)el).Substring("settings".Length + 1));
                    }
                }
                finally
                {
                    System.IDisposable d = (object)en as System.IDisposable;
                    if (d != null)
                        d.Dispose();
                }
            }
            catch (Exception e)
            {
                // Errors are logged through the "log.service" service instead of thrown, and the
                // names collected before the failure are still returned.
                IErrorLog log = (IErrorLog)context.CreateService("log.service");
                log.LogError(e);
            }
            return names;
        }
        /// <summary>
        ///  Clear an attribute, and make sure we erase any local settings
        /// </summary>
        /// <param name="attrname">attribute</param>
        public override void DeleteAttribute(string attrname)
        {
            // Any name containing ':' is rejected before a request is built.
            if (attrname.IndexOf(':') > -1)
            {
                throw new ProviderException("clearAttr", "The Settings item only supports delete one attribute at one time.");
            }
            ElementInfo request = context.CreateItem();
            request.SetValue("action", "DELETE");
            request.SetValue("settings:" + attrname, "");
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(syncRoot, ref lockTaken);
                Run(context, "appSettings", request, this);
                ClearCache();
            }
            finally
            {
                bool invalidChange = !lockTaken;
                if (!invalidChange)
                    System.Threading.Monitor.Exit(syncRoot);
            }
        }
        /// <summary>
        ///  Copy any values in attrs to the 'global' setting
        /// </summary>
        /// <param name="attrs">values to copy</param>
        public override void SetAll(ElementInfo attrs, bool eval)
        {
            ElementInfo request = context.CreateItem();
            request.SetValue("action", "SET");
            // The eval flag is unused. Every value of every attribute in attrs is added to a
            // single SET request, read with 1-based indexes via i + 1.
            foreach (object attrname in attrs.B("*"))
            {
                string prefix = attrname.ToString();
                for (int i = 0; i < attrs.m(prefix); i++)
                    request.SetValue("settings:" + prefix + "#", attrs.g(attrname.ToString(), i + 1));
            }
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(syncRoot, ref lockTaken);
                Run(context, "appSettings", request, this);
                ClearCache();
            }
            finally
            {
                bool invalidChange = !lockTaken;
                if (!invalidChange)
                    System.Threading.Monitor.Exit(syncRoot);
            }
        }
        /// <summary>
        ///  Retrieve an attribute length
        /// </summary>
        /// <param name="attrname">attribute</param>
        /// <returns>size of attribute</returns>
        public override int CountValues(string attrname, bool eval)
        {
            int count = (LoadSettings(context, this)).m("settings:" + attrname);
            return count;
        }
        /// <summary>
        ///  Keep the settings returned by the settings script
        /// </summary>
        /// <param name="caller">connection</param>
        /// <param name="item">returned settings</param>
        public void ProcessItem(ScriptContext caller, ElementInfo item)
        {
            // The caller argument is unused. The copy is built from this instance's context and
            // replaces any previous cache as a whole.
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(syncRoot, ref lockTaken);
                SettingsCacheProvider.cachedSettings = context.CreateItem();
                SettingsCacheProvider.cachedSettings.SetAll(item, false);
            }
            finally
            {
                bool invalidChange = !lockTaken;
                if (!invalidChange)
                    System.Threading.Monitor.Exit(syncRoot);
            }
        }
        private static void ClearCache()
        {
            bool lockTaken = false;
            try
            {
                // Setting null makes the next LoadSettings ask for GET instead of GETIFNEW.
                // Monitor locks are reentrant, so callers already holding syncRoot can call this.
                System.Threading.Monitor.Enter(syncRoot, ref lockTaken);
                SettingsCacheProvider.cachedSettings = null;
            }
            finally
            {
                bool invalidChange = !lockTaken;
                if (!invalidChange)
                    System.Threading.Monitor.Exit(syncRoot);
            }
        }
        private static ElementInfo LoadSettings(ScriptContext context, IParameterBinder binder)
        {
            ElementInfo request;
            bool lockTaken = false;
            ElementInfo result;
            try
            {
                System.Threading.Monitor.Enter(syncRoot, ref lockTaken);
                request = context.CreateItem();
                // GETIFNEW is used only when a cached copy exists.
                request.SetValue("action", ((SettingsCacheProvider.cachedSettings == null) ? "GET" : "GETIFNEW"));
                SettingsCacheProvider.Run(context, "appSettings", request, binder);
                // Read inside the lock so the result matches the cache state right after this
                // script run, including any ProcessItem call made during it on the same thread.
                result = SettingsCacheProvider.cachedSettings;
            }
            finally
            {
                bool invalidChange = !lockTaken;
                if (!invalidChange)
                    System.Threading.Monitor.Exit(syncRoot);
            }
            return result;
        }
        private static void Run(ScriptContext context, string script, ElementInfo input, IParameterBinder binder)
        {
            context.RunScript(script, input, binder, context.CreateItem(), ((ElementInfo)null));
        }
        /// <summary>
        /// Static, so one lock and one cached settings item are shared by every instance and every
        /// context.
        /// </summary>
        private static object syncRoot = new object();
        private static ElementInfo cachedSettings = null;
    }

}
