using System;
using Brisaria.ComponentModel;

namespace Brisaria;

/// <summary>
/// The exception that is thrown when an invoked method is not supported, or when there is an attempt to read,
/// seek, or write to a stream that does not support the invoked functionality.
/// </summary>
[Serializable]
sealed class ZNotSupportedException : NotSupportedException, IBrisariaException
{
  internal ZNotSupportedException(string message, string? callStack, Exception? innerException)
    : base(message, innerException) =>
    _callStack = callStack;

  /// <summary>
  ///   Gets string representation of the immediate frames on the call stack.
  /// </summary>
  /// <value>
  ///   A string that presents the stack trace.
  /// </value>
  /// <inheritdoc/>
#if NETFX
  public override string? StackTrace => _callStack + base.StackTrace;
#else
  public new string? StackTrace => _callStack + base.StackTrace;
#endif

  /// <inheritdoc/>
  public int Code => Codes.NotSupported;

  #region Data Members

  private readonly string? _callStack;

  #endregion
}
