using Brisaria.Interop;


namespace Brisaria.SmartCards.BrisariaCard;


/// <summary>
/// Library name for the BrisariaCard wrappers, the same native library as ZSmartCards.
/// </summary>
internal static class ZSmartCardsBrisariaCard
{
    public const string LibraryName = "ZCardClient";


    static ZSmartCardsBrisariaCard()
    {
        // Warms up the native imports before this class's LibraryName is first used.
        ZImports.WarmUp();
    }
}
