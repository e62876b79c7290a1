/*
 * Supplies the native library name for DllImport and warms up the smart-card types.
 */
using Brisaria.SmartCards;
using Brisaria.SmartCards.BrisariaCard;

namespace Brisaria;

static class ZImports
{
    internal const string LibraryName = "ZCardClient";

    public static void WarmUp() =>
        ZTypeMap.WarmUp(typeof(ZCardReaderManager), typeof(ZBrisariaCard));
}
