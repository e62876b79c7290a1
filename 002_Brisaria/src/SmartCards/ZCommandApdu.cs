/*
 * Builds and reads command APDUs held by the native library. A command is created either from an
 * encoded byte array or from the header bytes CLA, INS, P1 and P2, plus an optional data field,
 * Nc, Ne and a short-or-extended flag. All public constructors funnel into the two static Create
 * helpers, whose handle goes to the base constructor. Getters read each field back through native
 * calls, while Data and ToMemory return byte arrays through GetData from two different exports.
 */
using System;
using System.Runtime.InteropServices;
using Brisaria.Interop;

namespace Brisaria.SmartCards
{
  public sealed class ZCommandApdu : ZObject
  {
    /// <summary>
    /// These limits are published for callers but not checked in this class; the constructors pass
    /// lengths straight to native code. The Ne limits are one larger than the Nc limits because, in
    /// the APDU encoding, a zero length byte stands for the largest expected response: 256 short or
    /// 65536 extended.
    /// </summary>
    public const Int32 MaxDataLength = 255;
    public const Int32 MaxExtendedDataLength = 65535;
    public const Int32 MaxExpectedResponseDataLength = 256;
    public const Int32 MaxExtendedExpectedResponseDataLength = 65536;

    static ZCommandApdu()
    {
      // The empty type array means no dependent types are registered alongside this one.
      ZTypeMap.Add(ZCommandApduTypeOf, typeof(ZCommandApdu), handle => new ZCommandApdu(handle), new Type[] { });
    }

    public ZCommandApdu(Byte[] apdu) : base(Create(apdu))
    {
    }

    /// <summary>
    /// Header-only form: no data, Nc 0, Ne 0 and short encoding.
    /// </summary>
    public ZCommandApdu(Byte cla, Byte ins, Byte p1, Byte p2) : base(Create(cla, ins, p1, p2, false, null, 0, 0))
    {
    }

    public ZCommandApdu(Byte cla, Byte ins, Byte p1, Byte p2, Boolean isExtended, Int32 ne) : base(
      Create(cla, ins, p1, p2, isExtended, null, 0, ne))
    {
    }

    /// <summary>
    /// Nc is taken from the data length, and a null data array gives Nc 0.
    /// </summary>
    public ZCommandApdu(Byte cla, Byte ins, Byte p1, Byte p2, Boolean isExtended, Byte[] data) : base(
      Create(cla, ins, p1, p2, isExtended, data, data != null ? data.Length : 0, 0))
    {
    }

    /// <summary>
    /// Here nc is given apart from data, but Create still sends data.Length as the data size. For a
    /// 4-byte array and nc 2, native code receives dataSize 4 and nc 2.
    /// </summary>
    public ZCommandApdu(Byte cla, Byte ins, Byte p1, Byte p2, Boolean isExtended, Byte[] data, Int32 nc)
      : base(Create(cla, ins, p1, p2, isExtended, data, nc, 0))
    {
    }

    public ZCommandApdu(Byte cla, Byte ins, Byte p1, Byte p2, Boolean isExtended, Byte[] data, Int32 nc, Int32 ne)
      : base(Create(cla, ins, p1, p2, isExtended, data, nc, ne))
    {
    }

    /// <summary>
    /// Used only by the factory registered with ZTypeMap, to wrap a handle the native library
    /// already created.
    /// </summary>
    private ZCommandApdu(HZObject handle) : base(handle)
    {
    }

    public static ZType NativeType => GetType(ZCommandApduTypeOf);

    public Boolean IsExtended
    {
      get
      {
        ZResult.Check(ZCommandApduIsExtended(Handle, out var value));
        return value;
      }
    }

    public Byte Cla
    {
      get
      {
        ZResult.Check(ZCommandApduGetCla(Handle, out var value));
        return value;
      }
    }

    public Byte Ins
    {
      get
      {
        ZResult.Check(ZCommandApduGetIns(Handle, out var value));
        return value;
      }
    }

    public Byte P1
    {
      get
      {
        ZResult.Check(ZCommandApduGetP1(Handle, out var value));
        return value;
      }
    }

    public Byte P2
    {
      get
      {
        ZResult.Check(ZCommandApduGetP2(Handle, out var value));
        return value;
      }
    }

    public Int32 Nc
    {
      get
      {
        ZResult.Check(ZCommandApduGetNc(Handle, out var value));
        // The native value is unsigned. The checked conversion to Int32 throws OverflowException
        // for values above 2147483647 instead of returning a negative number; the largest limit
        // above, 65536, fits easily.
        return checked((Int32) (UInt32) value);
      }
    }

    public Int32 Ne
    {
      get
      {
        ZResult.Check(ZCommandApduGetNe(Handle, out var value));
        return checked((Int32) (UInt32) value);
      }
    }

    /// <summary>
    /// Each read calls native code again through GetData; nothing is cached in this class.
    /// </summary>
    public Byte[] Data => GetData(ZCommandApduGetData);

    public Byte[] ToMemory()
    {
      return GetData(ZCommandApduToMemory);
    }

    private static HZObject Create(Byte[] apdu)
    {
      // Checked before any native call, so a null or empty buffer fails with ArgumentException
      // rather than as a native status.
      if (apdu == null || apdu.Length == 0)
        throw new ArgumentException("apdu is null or length is zero");

      ZResult.Check(ZCommandApduCreateFromMemory(apdu, (UIntPtr) (UInt32) apdu.Length, out var value));
      return value;
    }

    private static HZObject Create(Byte cla, Byte ins, Byte p1, Byte p2,
      Boolean isExtended, Byte[] data, Int32 nc, Int32 ne)
    {
      // The data size is always the real array length, or 0 for null, while nc and ne are passed
      // as given, so callers set them separately from the buffer.
      ZResult.Check(ZCommandApduCreate(cla, ins, p1, p2, isExtended, data, (UIntPtr) (UInt32) (data != null ? data.Length : 0),
        (UIntPtr) (UInt32) nc, (UIntPtr) (UInt32) ne, out var value));
      return value;
    }

    [DllImport("ZCardClient", EntryPoint = "ZCommandApduTypeOf")]
    private static extern Int32 ZCommandApduTypeOf(out HZType hValue);

    [DllImport("ZCardClient", EntryPoint = "ZCommandApduCreate")]
    private static extern Int32 ZCommandApduCreate(Byte cla, Byte ins, Byte p1, Byte p2, Boolean isExtended,
      Byte[] data, UIntPtr dataSize, UIntPtr nc, UIntPtr ne, out HZObject hValue);

    [DllImport("ZCardClient", EntryPoint = "ZCommandApduCreateFromMemory")]
    private static extern Int32 ZCommandApduCreateFromMemory(Byte[] buffer, UIntPtr bufferSize, out HZObject hValue);

    [DllImport("ZCardClient", EntryPoint = "ZCommandApduIsExtended")]
    private static extern Int32 ZCommandApduIsExtended(HZObject hCommandApdu, out Boolean value);

    [DllImport("ZCardClient", EntryPoint = "ZCommandApduGetCla")]
    private static extern Int32 ZCommandApduGetCla(HZObject hCommandApdu, out Byte value);

    [DllImport("ZCardClient", EntryPoint = "ZCommandApduGetIns")]
    private static extern Int32 ZCommandApduGetIns(HZObject hCommandApdu, out Byte value);

    [DllImport("ZCardClient", EntryPoint = "ZCommandApduGetP1")]
    private static extern Int32 ZCommandApduGetP1(HZObject hCommandApdu, out Byte value);

    [DllImport("ZCardClient", EntryPoint = "ZCommandApduGetP2")]
    private static extern Int32 ZCommandApduGetP2(HZObject hCommandApdu, out Byte value);

    [DllImport("ZCardClient", EntryPoint = "ZCommandApduGetData")]
    private static extern Int32 ZCommandApduGetData(HZObject hCommandApdu, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCommandApduGetNc")]
    private static extern Int32 ZCommandApduGetNc(HZObject hCommandApdu, out UIntPtr value);

    [DllImport("ZCardClient", EntryPoint = "ZCommandApduGetNe")]
    private static extern Int32 ZCommandApduGetNe(HZObject hCommandApdu, out UIntPtr value);

    [DllImport("ZCardClient", EntryPoint = "ZCommandApduToMemory")]
    private static extern Int32 ZCommandApduToMemory(HZObject hCommandApdu, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);
  }
}
