using System;
using Brisaria.ComponentModel;

namespace Brisaria;

/// <summary>
///   The exception that is thrown when an attempt is made to access an element of an array or collection with an
///   index that is outside the bounds of the array.
/// </summary>
[Serializable]
sealed class ZIndexOutOfRangeException : SystemException, IBrisariaException
{
  internal ZIndexOutOfRangeException(string message, string? callStack, Exception? innerException)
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
  public int Code => Codes.IndexOutOfRange;

  #region Data Members

  private readonly string? _callStack;

  #endregion
}
