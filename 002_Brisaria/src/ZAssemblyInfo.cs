internal static class ZAssemblyInfo {
  public const string CopyrightYears = "2023-2024";
  public const string TitleBase = "Brisaria CardClient";
  public const string Guid = "B8055567-C5EF-4E59-B5B6-5ACB09C78356";
  public const string Edition = null;
  public const string VersionSourceRevisionShort = "c175fa";
  public const string VersionRevisionBuild = "0.2098";
  public const string VersionSourceRevision = "c175fa7ee6fea8d1ed55a39e9906b37fbcdf4db2";
  public const string VersionRevision = "0";
  public const string VersionBuild = "2098";
}
