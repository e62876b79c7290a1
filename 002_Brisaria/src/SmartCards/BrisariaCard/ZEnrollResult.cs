namespace Brisaria.SmartCards.BrisariaCard;

/// <summary>
/// Biometric enrollment result
/// </summary>
public enum ZEnrollResult {

  /// <summary>
  /// Success
  /// </summary>
  Success,

  /// <summary>
  /// Finger not found before timeout
  /// </summary>
  Timeout,

  /// <summary>
  /// Canceled by the user using 'Cancel' method
  /// </summary>
  Canceled,
}
