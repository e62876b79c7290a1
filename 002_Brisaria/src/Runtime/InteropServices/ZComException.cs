using System;
using System.Runtime.InteropServices;
using Brisaria.ComponentModel;

namespace Brisaria.Runtime.InteropServices;

internal sealed class ZComException : COMException, IBrisariaException {
  private readonly string _callStack;

  internal ZComException(string message, int errorCode, string callStack, Exception? innerException)
    : base(message, innerException) {
    // HResult carries the COM error code, while Code stays fixed at Codes.COM.
    HResult = errorCode;
    _callStack = callStack;
  }

  public override string StackTrace { get { return _callStack + base.StackTrace; } }

  public int Code { get { return Codes.COM; } }
}
