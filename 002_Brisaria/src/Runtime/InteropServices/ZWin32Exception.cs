/*
 * Wraps a Win32 error in a Win32Exception that reports the fixed Codes.Win32 through
 * IBrisariaException and puts a stored call-stack text in front of the managed trace. Both
 * constructors keep the error number for ErrorCode and ToString.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Brisaria.ComponentModel;

namespace Brisaria.Runtime.InteropServices;

internal sealed class ZWin32Exception : Win32Exception, IBrisariaException {
  private readonly int _externalError;
  private readonly string _callStack;

  internal ZWin32Exception(string message, int errorCode, string callStack)
    : base(errorCode, message) {
    _externalError = errorCode;
    _callStack = callStack;
  }

  /// <summary>
  /// Unlike the other constructor, this one does not pass errorCode to the base, so only the
  /// ErrorCode override reports it.
  /// </summary>
  internal ZWin32Exception(string message, int errorCode, string callStack, Exception? innerException)
    : base(message, innerException) {
    _externalError = errorCode;
    _callStack = callStack;
  }

  public override string ToString() {
    return ZError.ToString(this, _externalError.ToString(CultureInfo.InvariantCulture));
  }

  public override int ErrorCode { get { return _externalError; } }

  public override string StackTrace { get { return _callStack + base.StackTrace; } }

  public int Code { get { return Codes.Win32; } }
}
