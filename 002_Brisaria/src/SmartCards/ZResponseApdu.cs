/*
 * Builds or wraps a native response APDU and reads its status word, success flag and data. The
 * public constructors create the native object through the private Create helpers and pass the
 * returned handle to the private handle constructor. The factory registered with ZTypeMap uses
 * that same constructor for existing handles. The getters call their imports on Handle and check
 * the status.
 */
using System;
using Brisaria.Interop;
using System.Runtime.InteropServices;


namespace Brisaria.SmartCards;


public sealed class ZResponseApdu : ZObject
{
    static ZResponseApdu()
    {
        ZTypeMap.Add(ZResponseApduTypeOf, typeof(ZResponseApdu), x => new ZResponseApdu(x));
    }


    /// <summary>
    /// Create runs while the argument to this(...) is evaluated, so the native object exists before
    /// the base ZObject constructor receives its handle.
    /// </summary>
    public ZResponseApdu(ushort statusWord)
        : this(Create(statusWord))
    {
    }

    public ZResponseApdu(ushort statusWord, byte[] data)
        : this(Create(statusWord, data))
    {
    }

    private ZResponseApdu(HZObject handle)
        : base(handle)
    { }


    [DllImport(ZSmartCards.LibraryName)]
    private static extern ZStatus ZResponseApduTypeOf(out HZType hValue);

    public static ZType NativeType => GetType(ZResponseApduTypeOf);


    [DllImport(ZSmartCards.LibraryName)]
    private static extern ZStatus ZResponseApduCreate(ushort statusWord, out HZObject hValue);

    private static HZObject Create(ushort statusWord)
    {
        ZResult.Check(ZResponseApduCreate(statusWord, out HZObject value));
        return value;
    }


    [DllImport(ZSmartCards.LibraryName)]
    private static extern ZStatus ZResponseApduCreateWithData(ushort statusWord, byte[] data, nuint dataSize, out HZObject hValue);

    private static HZObject Create(ushort statusWord, byte[] data)
    {
        // Empty payloads are rejected before any native call. For example, new ZResponseApdu(sw,
        // new byte[0]) throws ArgumentException, so a status-only response must use the
        // one-argument constructor.
        if (data == null || data.Length == 0)
        {
            throw new ArgumentException("data is null or length is zero");
        }

        ZResult.Check(ZResponseApduCreateWithData(statusWord, data, (nuint)data.Length, out HZObject value));
        return value;
    }


    [DllImport(ZSmartCards.LibraryName)]
    private static extern ZStatus ZResponseApduIsSuccess(HZObject hResponseApdu, out bool value);

    public bool IsSuccess
    {
        get
        {
            ZResult.Check(ZResponseApduIsSuccess(Handle, out bool value));
            return value;
        }
    }


    [DllImport(ZSmartCards.LibraryName)]
    private static extern ZStatus ZResponseApduGetStatusWord(HZObject hResponseApdu, out ushort value);

    public ushort StatusWord
    {
        get
        {
            ZResult.Check(ZResponseApduGetStatusWord(Handle, out ushort value));
            return value;
        }
    }


    [DllImport(ZSmartCards.LibraryName)]
    private static extern ZStatus ZResponseApduGetData(HZObject hResponseApdu, IntPtr buffer, nuint bufferSize, out nuint size);

    public byte[] Data => GetData(ZResponseApduGetData);
}
