// Stand-in for the logging of the maker's CSharp.Library, which can't be had here: each entry is
// written as one line to standard error (the server's log).
using System;

namespace CSharp.Library.Log
{
    public enum LogFilter
    {
        Trace
    }

    public class Logger
    {
        public static readonly Logger Instance = new Logger();

        public void LogTrace(LogFilter filter, string message)
        {
            Write(filter.ToString(), message);
        }

        public void LogException(Exception exception, string message)
        {
            Write("Exception", message + Environment.NewLine + exception);
        }

        internal static void Write(string kind, string message)
        {
            Console.Error.WriteLine("{0:u} [{1}] {2}", DateTime.UtcNow, kind, message);
        }
    }

    public static class LoggerManager
    {
        public static void LogException(Exception exception)
        {
            Logger.Instance.LogException(exception, exception.Message);
        }
    }
}
