/*
 * An Exception subtype that DisplayUIError treats like AppException, showing its own message to
 * the user instead of generic text.
 */
using System;

namespace SyreRix.SharedKernel.Helpers
{
    public class HttpAppException : Exception
    {
        public HttpAppException()
        {
        }

        public HttpAppException(string message) : base(message)
        {
        }

        public HttpAppException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
