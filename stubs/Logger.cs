// Stand-in for the agent SDK's logger: writes each entry to standard error.
using System;

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    /// <summary>
    /// A plug-in's log. Error and Warning return the logger so a Debug detail can follow.
    /// </summary>
    public class Logger
    {
        private readonly string _name;

        public Logger(string name)
        {
            _name = name;
        }

        public Logger Error(string message) => Write("ERROR", message);
        public Logger Warning(string message) => Write("WARN", message);
        public Logger Info(string message) => Write("INFO", message);
        public Logger Debug(string message) => Write("DEBUG", message);
        public Logger Debug(Exception exception, string message) => Write("DEBUG", $"{message}: {exception}");
        public Logger Trace(string message) => Write("TRACE", message);
        public Logger Verbose(string message) => Write("VERBOSE", message);

        private Logger Write(string level, string message)
        {
            Console.Error.WriteLine($"[{_name}] {level} {message}");
            return this;
        }
    }
}
