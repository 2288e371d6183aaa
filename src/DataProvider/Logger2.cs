// Log files shared by path: lines up to the verbosity level, a new file (date and time appended) past the max size.
using System;
using System.Collections.Generic;
using System.IO;

namespace DataProvider
{
    internal class Logger2
    {
        private static readonly Dictionary<string, Logger2> loggers = new Dictionary<string, Logger2>();
        private readonly string path;
        private string file;
        private int verbosity;
        private long maxSize;
        private IProgressSink sink;

        private Logger2(string path)
        {
            this.path = path;
            this.file = path;
        }

        public static Logger2 F(string path, int verbosity, string maxSize)
        {
            lock (loggers)
            {
                Logger2 logger;
                if (!loggers.TryGetValue(path, out logger))
                {
                    logger = new Logger2(path);
                    loggers[path] = logger;
                }
                logger.verbosity = verbosity;
                logger.maxSize = ParseSize(maxSize);
                return logger;
            }
        }

        public static Logger2 Create(string path, int verbosity, string maxSize) { return F(path, verbosity, maxSize); }

        public static Logger2 d(string path)
        {
            Logger2 logger;
            lock (loggers) { return path != null && loggers.TryGetValue(path, out logger) ? logger : null; }
        }

        public static void A(string path)
        {
            lock (loggers) { if (path != null) loggers.Remove(path); }
        }

        private static long ParseSize(string size)
        {
            if (string.IsNullOrEmpty(size)) return 0;
            string s = size.Trim().ToUpperInvariant();
            long unit = 1;
            if (s.EndsWith("KB")) unit = 1L << 10;
            else if (s.EndsWith("MB")) unit = 1L << 20;
            else if (s.EndsWith("GB")) unit = 1L << 30;
            long n;
            return long.TryParse(unit == 1 ? s.TrimEnd('B') : s.Substring(0, s.Length - 2).Trim(), out n) ? n * unit : 0;
        }

        public string U() { return path; }

        public void e(IProgressSink sink) { this.sink = sink; }

        public void y(int level, string format, params object[] args) { Write(level, string.Format(format, args)); }

        public void Write(int level, string message)
        {
            if (level > verbosity) return;
            string line = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff") + "\t" + level + "\t" + message;
            if (sink != null) sink.ReportProgress(line, -1);
            if (path.StartsWith("sinkevent://")) return;
            lock (this)
            {
                if (maxSize > 0 && File.Exists(file) && new FileInfo(file).Length >= maxSize)
                    file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFileNameWithoutExtension(path) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + Path.GetExtension(path));
                File.AppendAllText(file, line + Environment.NewLine);
            }
        }
    }
}
