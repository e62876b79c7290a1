/*
 * Wraps a native RF power object and gives both a ZRfPowerLevel value and the raw integer. Each
 * getter calls its import on Handle and checks the status before returning. The registration in
 * the static constructor is the only path to the private constructor.
 */
using Brisaria.Interop;
using System.Runtime.InteropServices;


namespace Brisaria.SmartCards.BrisariaCard;


/// <summary>
/// RF power of the radio.
/// </summary>
public sealed class ZRfPower : ZObject
{
    static ZRfPower()
    {
        ZTypeMap.Add(ZRfPowerTypeOf, typeof(ZRfPower), x => new ZRfPower(x));
    }

    private ZRfPower(HZObject handle) :
        base(handle)
    { }


    [DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZRfPowerTypeOf(out HZType hValue);

    public static ZType NativeType => GetType(ZRfPowerTypeOf);


    [DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZRfPowerGetLevel(HZObject hRfPower, out ZRfPowerLevel value);

    public ZRfPowerLevel Level
    {
        get
        {
            ZResult.Check(ZRfPowerGetLevel(Handle, out ZRfPowerLevel value));
            return value;
        }
    }


    [DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZRfPowerGetRawValue(HZObject hRfPower, out int value);

    /// <summary>
    /// Read separately from Level, so the two values come from two separate native calls.
    /// </summary>
    public int RawValue
    {
        get
        {
            ZResult.Check(ZRfPowerGetRawValue(Handle, out int value));
            return value;
        }
    }
}
