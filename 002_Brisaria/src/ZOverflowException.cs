/*
 * Overflow exception for native errors with Code ErrorOverflow; StackTrace begins with the
 * supplied native call stack, followed by the managed stack trace.
 */
using System;

namespace Brisaria
{
    internal sealed class ZOverflowException : System.OverflowException, IBrisariaException
    {
        private readonly string _callStack;

        internal ZOverflowException(string message, string callStack, Exception innerException)
            : base(message, innerException)
        {
            this._callStack = callStack;
        }

        public override string StackTrace => _callStack + base.StackTrace;

        public int Code => ZResult.ErrorOverflow;
    }
}
