/*
 * Out-of-memory exception for native errors that reports ErrorOutOfMemory as its Code and shows
 * the supplied native call stack before the managed stack trace.
 */
using System;

namespace Brisaria
{
    internal sealed class ZOutOfMemoryException : System.OutOfMemoryException, IBrisariaException
    {
        private readonly string _callStack;

        internal ZOutOfMemoryException(string message, string callStack, Exception innerException)
            : base(message, innerException)
        {
            this._callStack = callStack;
        }

        public override string StackTrace => _callStack + base.StackTrace;

        public int Code => ZResult.ErrorOutOfMemory;
    }
}
