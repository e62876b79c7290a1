using System;

namespace Brisaria.SmartCards.BrisariaCard;

/// <summary>
/// Built-in self test result for biometric antiattack module
/// </summary>
[Flags]
public enum ZBistResult {

  /// <summary>
  /// Success
  /// </summary>
  Success = 0,

  /// <summary>
  /// Open or short test failed
  /// </summary>
  OpenShortFailed = 0x01,

  /// <summary>
  /// Background variation test failed
  /// </summary>
  BackgroundVariationFailed = 0x02,

  /// <summary>
  /// One or more built-in self tests failed
  /// </summary>
  Failed = OpenShortFailed | BackgroundVariationFailed,

  /// <summary>
  /// No result
  /// </summary>
  Unknown = 0xFF,
}
