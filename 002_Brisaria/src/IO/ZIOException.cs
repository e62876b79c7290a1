using System;
using System.IO;
using Brisaria.ComponentModel;

namespace Brisaria.IO;

internal sealed class ZIOException : IOException, IBrisariaException {
  private readonly string _callStack;

  internal ZIOException(string message, string callStack, Exception? innerException)
    : base(message, innerException) {
    _callStack = callStack;
  }

  public override string StackTrace { get { return _callStack + base.StackTrace; } }

  /// <summary>
  /// Codes.IO marks an I/O error from the native library.
  /// </summary>
  public int Code { get { return Codes.IO; } }
}
