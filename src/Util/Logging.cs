/*
 * Logs to one text file. The EvdeZa.Logging facade holds a logger for its own type and offers an
 * Error shortcut. Its Factory passes requests on to the Util.Logging factory, which creates a
 * FileLogger named by the type's full name. Every FileLogger appends to the same file in the
 * program's base folder under one static lock, so lines from different threads of this process do
 * not interleave. Each line reads "yyyy-MM-dd HH:mm:ss LEVEL Name message".
 */
using Rundong.Infrastructure.Logging;
using System;
using System.IO;

namespace EvdeZa
{
    public static class Logging
    {
        /// <summary>
        /// Inside namespace EvdeZa, Util.Logging.Factory resolves to EvdeZa.Util.Logging.Factory,
        /// not to the nested Factory below.
        /// </summary>
        public static ILogger Logger { get; } = Util.Logging.Factory.Create(typeof(Logging));

        public static void Error(object message)
        {
            Logger.Error(message);
        }

        public static class Factory
        {
            public static ILogger Create(Type type)
            {
                return Util.Logging.Factory.Create(type);
            }
        }
    }
}

namespace EvdeZa.Util.Logging
{
    public static class Factory
    {
        public static ILogger Create(Type type)
        {
            return new FileLogger(type.FullName);
        }
    }

    /// <summary>
    /// Writes every logger's lines to one log file in the program's folder.
    /// </summary>
    internal class FileLogger : ILogger
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// The log sits beside the executable, whatever the working directory is.
        /// </summary>
        public static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvdeZa.log");
        private readonly string _name;

        public FileLogger(string name)
        {
            _name = name;
        }

        public void Error(object message)
        {
            Write("ERROR", message);
        }

        public void DebugFormat(string format, params object[] args)
        {
            // The arguments are formatted before the lock is taken; a format that does not match
            // its arguments throws here.
            Write("DEBUG", string.Format(format, args));
        }

        private void Write(string level, object message)
        {
            lock (_lock)
            {
                // AppendAllText creates the file when it is missing and throws on I/O failure, and
                // such an exception reaches the caller.
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {_name} {message}{Environment.NewLine}");
            }
        }
    }
}
