namespace Brisaria.SmartCards.BrisariaCard;

/// <summary>
/// Biometric verification result
/// </summary>
public enum ZVerifyResult {

  /// <summary>
  /// Biometric information match
  /// </summary>
  Match,

  /// <summary>
  /// Biometric information does not match
  /// </summary>
  NoMatch,

  /// <summary>
  /// Biometric information not found before timeout
  /// </summary>
  Timeout,

  /// <summary>
  /// Canceled by the user using 'Cancel' method
  /// </summary>
  Canceled,
}
