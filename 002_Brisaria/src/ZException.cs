using System;
using Brisaria.ComponentModel;

namespace Brisaria;

/// <summary>
///   The exception that is thrown when an unexpected exception error occurs in the Brisaria runtime.
/// </summary>
[Serializable]
sealed class ZException : Exception, IBrisariaException
{
  internal ZException(string message, string? callStack, Exception? innerException)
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
  public int Code => Codes.Unexpected;

  #region Data Members

  private readonly string? _callStack;

  #endregion
}
