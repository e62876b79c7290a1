/*
 * Wraps a native sensor information object that exposes raw data and Uid as byte arrays, plus
 * Version and BistResult as values. The byte-array properties pass their import, which takes a
 * caller buffer and its size and reports a size, to the base GetData helper. The value properties
 * call their import directly and check the status. Construction goes only through the factory
 * registered with ZTypeMap.
 */
using System;
using Brisaria.Interop;
using System.Runtime.InteropServices;


namespace Brisaria.SmartCards.BrisariaCard;


public sealed class ZSensorInfo : ZObject
{
    static ZSensorInfo()
    {
        ZTypeMap.Add(ZSensorInfoTypeOf, typeof(ZSensorInfo), x => new ZSensorInfo(x));
    }

    private ZSensorInfo(HZObject handle) :
        base(handle)
    { }


    [DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZSensorInfoTypeOf(out HZType hValue);

    public static ZType NativeType => GetType(ZSensorInfoTypeOf);


    [DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZSensorInfoGetRawData(HZObject hSensorInfo, IntPtr buffer, nuint bufferSize, out nuint size);

    /// <summary>
    /// Each access runs GetData again; the property stores nothing.
    /// </summary>
    public byte[] RawData => GetData(ZSensorInfoGetRawData);


    [DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZSensorInfoGetUid(HZObject hSensorInfo, IntPtr buffer, nuint bufferSize, out nuint size);

    public byte[] Uid => GetData(ZSensorInfoGetUid);


    [DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZSensorInfoGetVersion(HZObject hSensorInfo, out ZVersion value);

    public ZVersion Version
    {
        get
        {
            ZResult.Check(ZSensorInfoGetVersion(Handle, out ZVersion value));
            return value;
        }
    }


    [DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZSensorInfoGetBistResult(HZObject hSensorInfo, out ZBistResult value);

    public ZBistResult BistResult
    {
        get
        {
            ZResult.Check(ZSensorInfoGetBistResult(Handle, out ZBistResult value));
            return value;
        }
    }
}
