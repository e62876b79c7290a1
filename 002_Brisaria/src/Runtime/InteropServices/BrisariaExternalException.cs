using System;
using System.Runtime.InteropServices;
using Brisaria.Interop;

namespace Brisaria.Runtime.InteropServices;

/// <summary>
/// The Brisaria.Runtime.InteropServices external exceptions
/// </summary>
public abstract class BrisariaExternalException : ExternalException, IBrisariaException {

  private readonly string _callStack;

  // constructors

  internal BrisariaExternalException(int code, string? message, string? callStack, Exception? innerException)
    : base(message ?? ZError.GetDefaultMessage(code), innerException) {
    // A null message falls back to the default text for the code. A null call stack becomes an
    // empty string so StackTrace never adds "null".
    Code = code;
    _callStack = callStack ?? string.Empty;
  }

  internal BrisariaExternalException(int code, string? message, Exception? innerException)
    : this(code, message, null, innerException) {
  }

  // properties

  /// <summary>
  /// Gets a string representation of the immediate frames on the call stack
  /// </summary>
  public override string StackTrace { get { return _callStack + base.StackTrace; } }

  /// <summary>
  /// Error code related to this exception if defined, -1 indicating general (unspecified) error
  /// </summary>
  public int Code { get; }
}
