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
        // Reading the constant LibraryName never runs this; ZCardReaderManager's static
        // constructor warms the native imports up before any card is had.
        ZImports.WarmUp();
    }
}
