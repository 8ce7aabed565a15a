/*
 * An Exception subtype whose message DisplayUIError shows to the user as written, unlike untyped
 * exceptions.
 */
using System;

namespace SyreRix.SharedKernel.Helpers
{
    public class AppException : Exception
    {
        public AppException()
        {
        }

        public AppException(string message) : base(message)
        {
        }
        public AppException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
