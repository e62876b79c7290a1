using System;

namespace Brisaria;

/// <summary>
/// Provides a common Brisaria interface for exceptions.
/// </summary>
public interface IBrisariaException {
  /// <summary>
  /// Error code related to this exception if defined, -1 indicating general (unspecified) error
  /// </summary>
  public Int32 Code { get; }
}
