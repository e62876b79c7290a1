/*
 * Wraps a native error code in an exception. A null message is replaced by ZError's default text
 * for the code, and any supplied native call stack is put ahead of the managed stack trace.
 */
using System;
using System.Globalization;

namespace Brisaria
{
	public sealed class BrisariaException : SystemException, IBrisariaException
	{
		private readonly string _callStack;

		internal BrisariaException(int code, string message, string callStack, Exception innerException) : base(
			message ?? ZError.GetDefaultMessage(code), innerException)
		{
			Code = code;
			_callStack = callStack;
		}

		internal BrisariaException(int code, string message, Exception innerException) : this(code, message,
			null, innerException)
		{
		}

		public int Code { get; }

		/// <summary>
		/// With a null _callStack, string concatenation yields just the managed trace.
		/// </summary>
		public override string StackTrace => _callStack + base.StackTrace;

		public override string ToString() => ZError.ToString(this, Code.ToString(CultureInfo.InvariantCulture));
	}
}
