/*
 * Message-less marker: page DisplayUIError sends RefreshHome instead of alerting.
 */
using System;

namespace SyreRix.SharedKernel.Helpers
{
    public class NoAccountsException : Exception
    {
        public NoAccountsException()
        {
        }
    }
}
