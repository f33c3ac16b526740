/*
 * Defines a small logging interface with two implementations. Log writes every entry to standard
 * error through one shared instance returned by Octopus(), while NullLog discards all calls, so
 * code that takes an ILog can be given either.
 */
using System;

namespace Octopus.Platform.Diagnostics
{
    public interface ILog
    {
        void Verbose(string message);
        void VerboseFormat(string format, params object[] args);
        void WarnFormat(string format, params object[] args);
        void Error(Exception error);
    }

    /// <summary>
    /// Writes each entry, with its level and time, to standard error.
    /// </summary>
    public class Log : ILog
    {
        /// <summary>
        /// One instance is enough because Log keeps no state; every caller of Octopus() gets this
        /// same object.
        /// </summary>
        static readonly Log Instance = new Log();

        public static ILog Octopus()
        {
            return Instance;
        }

        public void Verbose(string message)
        {
            Write("VERBOSE", message);
        }

        public void VerboseFormat(string format, params object[] args)
        {
            Write("VERBOSE", string.Format(format, args));
        }

        public void WarnFormat(string format, params object[] args)
        {
            Write("WARN", string.Format(format, args));
        }

        public void Error(Exception error)
        {
            Write("ERROR", error.ToString());
        }

        static void Write(string level, string message)
        {
            // The "u" format prints the UTC time as a sortable date and time ending in Z, followed
            // by the level and the message.
            Console.Error.WriteLine("{0:u} {1} {2}", DateTime.UtcNow, level, message);
        }
    }
}

namespace Octopus.Platform.Diagnostics
{
    /// <summary>
    /// A log that drops everything written to it.
    /// </summary>
    public class NullLog : ILog
    {
        public void Verbose(string message) { }
        public void VerboseFormat(string format, params object[] args) { }
        public void WarnFormat(string format, params object[] args) { }
        public void Error(Exception error) { }
    }
}
