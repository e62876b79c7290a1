using System;
using Brisaria.ComponentModel;

namespace Brisaria.Runtime.InteropServices;

/// <summary>
/// The CLR exception that is thrown when an unsuccessful result code is returned.
/// </summary>
public sealed class ClrException : BrisariaExternalException {

  // constructors

  internal ClrException(int code, string message, int errorCode, string callStack, Exception? innerException)
    : base(code, message, callStack, innerException) {
    // HResult is overwritten with the CLR error code, which may differ from Code.
    HResult = errorCode;
  }

  internal ClrException(int code, string message, int errorCode, Exception? innerException)
    : this(code, message, errorCode, null, innerException) {
  }

  /// <summary>
  /// With no explicit code, Codes.DotNet marks a CLR error.
  /// </summary>
  internal ClrException(string message, int errorCode, string callStack, Exception? innerException)
    : this(Codes.DotNet, message, errorCode, callStack, innerException) {
  }

}
