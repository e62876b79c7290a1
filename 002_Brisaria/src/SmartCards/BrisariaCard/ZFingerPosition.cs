namespace Brisaria.SmartCards.BrisariaCard;

/// <summary>
/// Fingerprint position
/// </summary>
public enum ZFingerPosition {

  /// <summary>
  /// Unknown finger position
  /// </summary>
  Unknown = 0,

  /// <summary>
  /// Right thumb finger position
  /// </summary>
  RightThumb = 1,

  /// <summary>
  /// Right index finger
  /// </summary>
  RightIndexFinger = 2,

  /// <summary>
  /// Right middle finger position
  /// </summary>
  RightMiddleFinger = 3,

  /// <summary>
  /// Right ring finger position
  /// </summary>
  RightRingFinger = 4,

  /// <summary>
  /// Right little finger position
  /// </summary>
  RightLittleFinger = 5,

  /// <summary>
  /// Left thumb finger position
  /// </summary>
  LeftThumb = 6,

  /// <summary>
  /// Left index finger
  /// </summary>
  LeftIndexFinger = 7,

  /// <summary>
  /// Left middle finger position
  /// </summary>
  LeftMiddleFinger = 8,

  /// <summary>
  /// Left ring finger position
  /// </summary>
  LeftRingFinger = 9,

  /// <summary>
  /// Left little finger position
  /// </summary>
  LeftLittleFinger = 10,

  /// <summary>
  /// Right unknown finger despite right hand
  /// </summary>
  RightUnknownFinger = 11,

  /// <summary>
  /// Left unknown finger despite left hand
  /// </summary>
  LeftUnknownFinger = 12,

  /// <summary>
  /// Finger position not available (info not provided)
  /// </summary>
  NotAvailable = 0xFFFF
};
