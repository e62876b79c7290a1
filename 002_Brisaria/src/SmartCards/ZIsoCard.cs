/*
 * Adds selection to ZCard. Select takes either no identifier or an aid byte array, and each
 * overload forwards to its own native import and checks the status.
 */
using Brisaria.Interop;
using System.Runtime.InteropServices;


namespace Brisaria.SmartCards;


public class ZIsoCard : ZCard
{
    public new const int Type = 101;

    static ZIsoCard()
    {
        ZTypeMap.Add(ZIsoCardTypeOf, typeof(ZIsoCard), x => new ZIsoCard(x));
    }

    protected ZIsoCard(HZObject handle)
        : base(handle)
    { }


    [DllImport(ZSmartCards.LibraryName)]
    private static extern ZStatus ZIsoCardTypeOf(out HZType hValue);

    public static ZType NativeType => GetType(ZIsoCardTypeOf);


    [DllImport(ZSmartCards.LibraryName)]
    private static extern ZStatus ZIsoCardSelect(HZObject hObject);

    public void Select()
    {
        ZResult.Check(ZIsoCardSelect(Handle));
    }


    [DllImport(ZSmartCards.LibraryName)]
    private static extern ZStatus ZIsoCardSelectWithAid(HZObject hObject, byte[] aid, nuint aidSize);

    public void Select(byte[] aid)
    {
        // aid is read for its length before the call, so a null array throws
        // NullReferenceException here and never reaches native code. An empty array is passed with
        // size 0.
        ZResult.Check(ZIsoCardSelectWithAid(Handle, aid, (nuint)aid.Length));
    }
}
