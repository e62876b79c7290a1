namespace Brisaria;

/// <summary>
/// Global system information
/// </summary>
public static class ZSystem {
  /// <summary>
  /// Native library name
  /// </summary>
  public const string LibraryName = "ZCardClient";
}
