using System;
using Brisaria.ComponentModel;

namespace Brisaria.Runtime.InteropServices;

/// <summary>
/// The JVM exception that is thrown when an unsuccessful result code is returned from a Java method.
/// </summary>
public sealed class JvmException : BrisariaExternalException {

  // constructors

  internal JvmException(int code, string message, string callStack, Exception? innerException)
    : base(code, message, callStack, innerException) {
  }

  internal JvmException(int code, string message, Exception? innerException)
    : this(code, message , null, innerException) {
  }

  /// <summary>
  /// With no explicit code, Codes.VirtualMachine marks a JVM error. The null call stack becomes
  /// an empty string in the base class.
  /// </summary>
  internal JvmException(string message, string callStack, Exception? innerException)
    : this(Codes.VirtualMachine, message, callStack, innerException) {
  }

}
