using Brisaria.Interop;


namespace Brisaria.SmartCards;


/// <summary>
/// Holds the native library name shared by the SmartCards wrappers.
/// </summary>
internal static class ZSmartCards
{
    public const string LibraryName = "ZCardClient";

    static ZSmartCards()
    {
        // Runs before any member of this class is first used, so the native imports are warmed up
        // before LibraryName is read through this class.
        ZImports.WarmUp();
    }
}
