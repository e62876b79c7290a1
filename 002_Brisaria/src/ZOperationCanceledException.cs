/*
 * Exception for a canceled native operation, catchable as an ordinary OperationCanceledException;
 * it puts the supplied native call stack before the managed StackTrace and reports
 * ErrorOperationCanceled as Code.
 */
using System;

namespace Brisaria
{
    internal sealed class ZOperationCanceledException : System.OperationCanceledException, IBrisariaException
    {
        private readonly string _callStack;

        internal ZOperationCanceledException(string message, string callStack, Exception innerException)
            : base(message, innerException)
        {
            this._callStack = callStack;
        }

        public override string StackTrace => _callStack + base.StackTrace;

        public int Code => ZResult.ErrorOperationCanceled;
    }
}
