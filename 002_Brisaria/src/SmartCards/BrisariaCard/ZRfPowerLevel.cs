namespace Brisaria.SmartCards.BrisariaCard;

/// <summary>
/// Relative power level signed by the contactless interface of the card
/// </summary>
public enum ZRfPowerLevel {

  /// <summary>
  /// Unknown or inapplicable level
  /// </summary>
  Unknown = 0,

  /// <summary>
  /// Low level
  /// </summary>
  Low = 1,

  /// <summary>
  /// Medium level
  /// </summary>
  Medium = 2,

  /// <summary>
  /// High level
  /// </summary>
  High = 3
};
