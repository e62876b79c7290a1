/// <summary>
/// Constant name, company and version strings that describe this module.
/// </summary>
internal static class ZModuleInfo {
  public const string Name = "Brisaria CardClient";
  public const string Company = "Brisaria";
  public const string Version = "1.4";
}
