/*
 * Parameterless marker exception with no message or inner exception of its own.
 */
using System;

namespace SyreRix.SharedKernel.Services
{
    public class PositionException : Exception
    {
        public PositionException()
        {
        }
    }
}
