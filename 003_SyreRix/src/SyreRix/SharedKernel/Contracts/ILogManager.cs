/*
 * Hands out one logger per source file; when the argument is left out, the compiler fills
 * callerFilePath with the calling file's path.
 */
using System;
using System.Runtime.CompilerServices;

namespace SyreRix.SharedKernel.Contracts
{
    public interface ILogManager
    {
        IFileLogger GetLogger([CallerFilePath] string callerFilePath = "");
    }

    public interface IFileLogger
    {
        void Debug(string message);
        void Error(string message);
        void Error(string message, Exception exception);
        void Fatal(string message);
    }
}
