namespace Brisaria.SmartCards;

/// <summary>
/// Transmission protocol
/// </summary>
public enum ZProtocol {

  /// <summary>
  /// Unknown transmission protocol
  /// </summary>
  Unknown = 0x00,

  /// <summary>
  /// T=0 character transmission protocol
  /// </summary>
  T0 = 0x01,

  /// <summary>
  /// T=1 block transmission protocol
  /// </summary>
  T1 = 0x02,

  /// <summary>
  /// T=CL contactless/RFID transmission protocol
  /// </summary>
  TCL = 0x03,

  /// <summary>
  /// Any supported transmission protocol
  /// </summary>
  Any = 0xFF
};
