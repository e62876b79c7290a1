using System;
using Brisaria.ComponentModel;

namespace Brisaria;

/// <summary>
///   The exception that is thrown when a <see langword="null"/> reference (<see langword="Nothing"/> in Visual
///   Basic) is passed to a method that does not accept it as a valid argument.
/// </summary>
[Serializable]
sealed class ZArgumentNullException : ArgumentNullException, IBrisariaException
{
  internal ZArgumentNullException(string message, string? callStack, Exception? innerException)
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
  public int Code => Codes.ArgumentNull;

  #region Data Members

  private readonly string? _callStack;

  #endregion
}
