/*
 * Extends the ISO card wrapper with GetCplc, which returns a ZCplc through the base GetObject
 * helper. The ZTypeMap registration here also names ZCplc as an extra type.
 */
using Brisaria.Interop;
using System.Runtime.InteropServices;


namespace Brisaria.SmartCards;


public class ZGpCard : ZIsoCard
{
    /// <summary>
    /// new hides ZIsoCard.Type (101), so code that reads the constant gets the value for the static
    /// type it names.
    /// </summary>
    public new const int Type = 102;

    static ZGpCard()
    {
        ZTypeMap.Add(ZGpCardTypeOf, typeof(ZGpCard), x => new ZGpCard(x), typeof(ZCplc));
    }

    protected ZGpCard(HZObject handle)
        : base(handle)
    { }


    [DllImport(ZSmartCards.LibraryName)]
    private static extern ZStatus ZGpCardTypeOf(out HZType hValue);

    public static ZType NativeType => GetType(ZGpCardTypeOf);


    [DllImport(ZSmartCards.LibraryName)]
    private static extern ZStatus ZGpCardGetCplc(HZObject hObject, out HZObject hValue);

    public ZCplc GetCplc()
    {
        return GetObject<ZCplc>(ZGpCardGetCplc, false);
    }
}
