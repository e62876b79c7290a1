/*
 * Exception for a native operation failure with Code ErrorOperation; the call stack text given to
 * the constructor is placed in front of the managed stack trace.
 */
using System;

namespace Brisaria
{
    internal sealed class ZOperationException : System.SystemException, IBrisariaException
    {
        private readonly string _callStack;

        internal ZOperationException(string message, string callStack, Exception innerException)
            : base(message, innerException)
        {
            this._callStack = callStack;
        }

        public override string StackTrace => _callStack + base.StackTrace;

        public int Code => ZResult.ErrorOperation;
    }
}
