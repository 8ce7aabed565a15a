using System;
using SyreRix.SharedKernel.Contracts;
using Serilog;

namespace SyreRix.Droid.Services.DependencyServices
{
    /// <summary>
    /// One source file's logger: each line goes through Serilog's global logger, read at every call
    /// so a recreated logger is used, tagged with the file name.
    /// </summary>
    public class LoggingService : IFileLogger
    {
        private readonly string _tag;

        public LoggingService(string tag)
        {
            _tag = tag;
        }

        public void Debug(string message)
        {
            Log.Debug("{Tag}: {Message}", _tag, message);
        }

        public void Error(string message)
        {
            Log.Error("{Tag}: {Message}", _tag, message);
        }

        public void Error(string message, Exception exception)
        {
            Log.Error(exception, "{Tag}: {Message}", _tag, message);
        }

        public void Fatal(string message)
        {
            Log.Fatal("{Tag}: {Message}", _tag, message);
        }
    }
}
