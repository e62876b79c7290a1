/// <summary>
/// Constant company and version strings; the version ends in a platform suffix.
/// </summary>
internal static class ZVersionInfo {
  public const string Company = "Brisaria";
  public const string Version = "1.4.0.2098.c175fa" + " " + ".NET";
}
