/*
 * Wraps an external error number in an ExternalException that also reports the fixed
 * Codes.External through IBrisariaException. The constructor stores the number and a call-stack
 * text, and ToString, ErrorCode and StackTrace read them back.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Brisaria.ComponentModel;

namespace Brisaria.Runtime.InteropServices;

internal sealed class ZExternalException : ExternalException, IBrisariaException {
  private readonly int _externalError;
  private readonly string _callStack;

  internal ZExternalException(string message, int externalError, string callStack, Exception? innerException)
    : base(message, innerException) {
    _externalError = externalError;
    _callStack = callStack;
  }

  public override string ToString() {
    // Formatting the error number with the invariant culture keeps its digits the same under any
    // locale.
    return ZError.ToString(this, _externalError.ToString(CultureInfo.InvariantCulture));
  }

  public override int ErrorCode { get { return _externalError; } }

  /// <summary>
  /// The stored call-stack text comes before the managed trace.
  /// </summary>
  public override string StackTrace { get { return _callStack + base.StackTrace; } }

  public int Code { get { return Codes.External; } }
}
