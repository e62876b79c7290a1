using System;
using System.Globalization;
using Brisaria.ComponentModel;

namespace Brisaria.Runtime.InteropServices;

/// <summary>
/// The SYS exception that is thrown when an unsuccessful result code is returned from a system method.
/// </summary>
public sealed class SysException : BrisariaExternalException {

  // fields

  private readonly int _errno;

  // constructors

  internal SysException(int code, string message, int errno, string callStack, Exception? innerException)
    : base(code, message, callStack, innerException) {
    // Errno is kept apart from Code: Code names the error category and errno the system value.
    _errno = errno;
  }

  internal SysException(int code, string message, int errno, Exception? innerException)
    : this(code, message, errno, null, innerException) {
  }

  internal SysException(string message, int errno, string callStack, Exception? innerException)
    : this(Codes.Sys, message, errno, callStack, innerException) {
  }

  // methods

  /// <summary>
  /// Builds a message string for this exception
  /// </summary>
  /// <returns>Message string</returns>
  public override string ToString() {
    // The errno is formatted with the invariant culture so the message does not change with
    // locale.
    return ZError.ToString(this, _errno.ToString(CultureInfo.InvariantCulture));
  }

  // properties

  /// <summary>
  /// Errno value associated with the exception
  /// </summary>
  public int Errno { get { return _errno; } }

  /// <summary>
  /// Field ErrorCode returns the Errno value
  /// </summary>
  public override int ErrorCode { get { return _errno; } }

}
