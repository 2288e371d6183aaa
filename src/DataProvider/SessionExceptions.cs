// Failures of the cache database client that DatabaseSession reports with a message of its own.
using System;

namespace DataProvider
{
    internal class DatabaseLockedException : Exception { }

    internal class InternalErrorException : Exception { }
}
