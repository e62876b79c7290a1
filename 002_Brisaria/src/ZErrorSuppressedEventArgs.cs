using System;

namespace Brisaria;

/// <summary>
///   Represents the event arguments of the error suppressed event.
/// </summary>
public class ZErrorSuppressedEventArgs : EventArgs
{
  /// <summary>
  ///   Initializes a new instance of the <see cref="ZErrorSuppressedEventArgs"/> class.
  /// </summary>
  /// <param name="error">
  ///   The error.
  /// </param>
  /// <exception cref="ArgumentNullException">
  ///   The error is <see langword="null"/>.
  /// </exception>
  public ZErrorSuppressedEventArgs(Exception error)
  {
    // A suppressed error always carries an exception, so null is rejected here.
    Error = error ?? throw new ArgumentNullException(nameof(error));
  }

  /// <summary>
  ///   Gets error that had been suppressed.
  /// </summary>
  /// <value>
  ///   The suppressed error.
  /// </value>
  public Exception Error { get; }
}
