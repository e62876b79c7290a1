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
        // LibraryName is a constant, compiled into its readers, so reading it never runs this;
        // ZCardReaderManager's static constructor warms the native imports up before any reader
        // or card is had.
        ZImports.WarmUp();
    }
}
