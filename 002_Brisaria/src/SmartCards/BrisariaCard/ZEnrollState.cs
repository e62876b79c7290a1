namespace Brisaria.SmartCards.BrisariaCard;

/// <summary>
/// Enrollment state
/// </summary>
public enum ZEnrollState {

  /// <summary>
  /// No enrollment session
  /// </summary>
  None,

  /// <summary>
  /// Enrollment sample successfully registered
  /// </summary>
  FingerSampleRegistered,

  /// <summary>
  /// Enrollment feedback - put finger on the sensor
  /// </summary>
  PutFinger,

  /// <summary>
  /// Enrollment feedback - hold finger steady on the sensor for a moment
  /// </summary>
  HoldFinger,

  /// <summary>
  /// Enrollment feedback - lift the finger off the sensor
  /// </summary>
  LiftFinger,

  /// <summary>
  /// Enrollment feedback - too small or inadequately pressed finger
  /// </summary>
  BadSensorCoverage,

  /// <summary>
  /// Enrollment feedback - lifted finger too fast
  /// </summary>
  LiftFingerTooFast,

}
