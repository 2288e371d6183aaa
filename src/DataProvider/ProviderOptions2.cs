/*
 * Holds a set of on/off and numeric settings behind getters and setters, and records which of two
 * settings were ever assigned. Calling SetInitialized or SetDirty also sets a bit in changeFlags,
 * and HasChangeFlag tests that bit. The default values come from the field initializers at the end
 * of the class.
 */
namespace DataProvider
{
    internal class ProviderOptions2
    {

        public ProviderOptions2()
        {
        }

        /// <summary>
        /// Tests the bits in the mask against the recorded flags. For example, after
        /// SetDirty(false), HasChangeFlag(2) is true, because the bit records the call and not the
        /// value passed.
        /// </summary>
        public bool HasChangeFlag(int pItemName)
        {
            return (changeFlags & pItemName) != 0;
        }

        public bool IsInitialized()
        {
            return initialized;
        }

        public void SetInitialized(bool pFlag)
        {
            initialized = pFlag;
            // Bit 1 marks that SetInitialized was called.
            changeFlags |= 1;
        }

        public bool IsDirty()
        {
            return dirty;
        }

        public void SetDirty(bool pFlag)
        {
            dirty = pFlag;
            // Bit 2 marks that SetDirty was called.
            changeFlags |= 2;
        }

        public bool IsReadOnly()
        {
            return this.readOnly;
        }

        public void SetReadOnly(bool pFlag)
        {
            this.readOnly = pFlag;
        }

        public bool IsTracingEnabled()
        {
            return this.tracingEnabled;
        }

        public void SetTracingEnabled(bool pFlag)
        {
            this.tracingEnabled = pFlag;
        }

        public bool IsLocked()
        {
            return locked;
        }

        public void SetLocked(bool pFlag)
        {
            locked = pFlag;
        }

        public bool IsPooled()
        {
            return this.pooled;
        }

        public void SetPooled(bool pFlag)
        {
            this.pooled = pFlag;
        }

        public void SetLoaded(bool pFlag)
        {
            this.loaded = pFlag;
        }

        public bool IsLoaded()
        {
            return this.loaded;
        }

        public bool IsForceReload()
        {
            return forceReload;
        }

        public void SetForceReload(bool pFlag)
        {
            forceReload = pFlag;
        }

        public bool IsCacheEnabled()
        {
            return cacheEnabled;
        }

        public void SetCacheEnabled(bool pFlag)
        {
            cacheEnabled = pFlag;
        }

        public void SetShared(bool pFlag)
        {
            shared = pFlag;
        }

        public bool IsShared()
        {
            return shared;
        }

        public void SetLazy(bool pFlag)
        {
            this.lazy = pFlag;
        }

        public int GetRetryCount()
        {
            return this.retryCount;
        }

        public void SetRetryCount(int pMaximumPoolSize)
        {
            this.retryCount = pMaximumPoolSize;
        }

        public int GetTimeout()
        {
            return this.timeout;
        }

        public void SetTimeout(int pValue)
        {
            this.timeout = pValue;
        }

        public bool IsDropTable() { return loaded; }
        public bool IsAlterTable() { return readOnly; }
        public bool IsTruncateTable() { return pooled; }
        public bool T() { return locked; }

        private bool initialized = false;
        private bool dirty = false;
        /// <summary>
        /// The cache is on by default; SessionDataAccess.ExecuteQuery turns it off before every
        /// run.
        /// </summary>
        private bool cacheEnabled = true;
        private bool forceReload = false;
        private bool tracingEnabled = false;
        private bool locked = false;
        private bool readOnly = false;
        private bool pooled = false;
        private bool loaded = false;
        private bool shared = false;
        private bool lazy = false;
        private int retryCount = 0;
        /// <summary>
        /// Defaults to 300. The unit is decided by whatever code reads it.
        /// </summary>
        private int timeout = 300;
        /// <summary>
        /// Bit mask written only by SetInitialized (bit 1) and SetDirty (bit 2).
        /// </summary>
        private int changeFlags = 0;

    }
}
