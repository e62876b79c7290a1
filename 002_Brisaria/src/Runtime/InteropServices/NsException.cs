using System;
using Brisaria.ComponentModel;

namespace Brisaria.Runtime.InteropServices;

/// <summary>
/// The NS exception that is thrown when an unsuccessful result code is returned.
/// </summary>
public sealed class NsException : BrisariaExternalException {

  // constructors

  internal NsException(int code, string message, int errorCode, string callStack, Exception? innerException)
    : base(code, message, callStack, innerException) {
    // HResult is set to the NS error code so callers can read it the standard way.
    HResult = errorCode;
  }

  internal NsException(int code, string message, int errorCode, Exception? innerException)
    : this(code, message, errorCode, null, innerException) {
  }

  /// <summary>
  /// With no explicit code, Codes.Objective_C marks an NS error.
  /// </summary>
  internal NsException(string message, int errorCode, string callStack, Exception? innerException)
    : this(Codes.Objective_C, message, errorCode, callStack, innerException) {
  }

}
