using System;
using Brisaria.ComponentModel;

namespace Brisaria;

/// <summary>
///   The exception that is thrown when one of the arguments provided to a method is not valid.
/// </summary>
[Serializable]
sealed class ZArgumentException : ArgumentException, IBrisariaException
{
  internal ZArgumentException(string message, string? callStack, Exception? innerException)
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
  public int Code => Codes.Argument;

  #region Data Members

  private readonly string? _callStack;

  #endregion
}
