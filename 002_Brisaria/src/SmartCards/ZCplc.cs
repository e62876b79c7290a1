/*
 * Gives a read-only view over a native CPLC record. Every property calls its own native getter
 * through the shared GetData helper, which consumes the common handle, buffer, capacity and
 * out-size signature. As a result, each read is a fresh native call and nothing is cached. Data
 * returns the whole record, and the other properties return individual fields as raw bytes, with
 * no date, identifier or name decoded here. ToString renders Data as hex.
 */
using System;
using System.Runtime.InteropServices;
using Brisaria.Interop;

namespace Brisaria.SmartCards
{
  public sealed class ZCplc : ZObject
  {
    static ZCplc()
    {
      // Registers the handle factory; the empty type array means no dependent types are registered
      // alongside this one.
      ZTypeMap.Add(ZCplcTypeOf, typeof(ZCplc), handle => new ZCplc(handle), new Type[] { });
    }

    /// <summary>
    /// Private, so instances come only from the ZTypeMap factory wrapping an existing native
    /// handle; there is no managed way to build a record from bytes.
    /// </summary>
    private ZCplc(HZObject handle) : base(handle)
    {
    }

    public static ZType NativeType => GetType(ZCplcTypeOf);

    /// <summary>
    /// Data is the whole record. Value comes from a separate export and is not derived from Data in
    /// managed code.
    /// </summary>
    public Byte[] Data => GetData(ZCplcGetData);

    public Byte[] Value => GetData(ZCplcGetValue);

    public Byte[] IcFabricator => GetData(ZCplcGetIcFabricator);

    public Byte[] IcType => GetData(ZCplcGetIcType);

    public Byte[] OperatingSystemId => GetData(ZCplcGetOperatingSystemId);

    /// <summary>
    /// Date and level fields are returned as raw bytes, with no conversion to DateTime or numbers;
    /// callers must interpret them.
    /// </summary>
    public Byte[] OperatingSystemReleaseDate => GetData(ZCplcGetOperatingSystemReleaseDate);

    public Byte[] OperatingSystemReleaseLevel => GetData(ZCplcGetOperatingSystemReleaseLevel);

    public Byte[] IcFabricationDate => GetData(ZCplcGetIcFabricationDate);

    /// <summary>
    /// Identifier fields such as the serial number are also raw bytes, not strings.
    /// </summary>
    public Byte[] IcSerialNumber => GetData(ZCplcGetIcSerialNumber);

    public Byte[] IcBatchIdentifier => GetData(ZCplcGetIcBatchIdentifier);

    public Byte[] IcModuleFabricator => GetData(ZCplcGetIcModuleFabricator);

    public Byte[] IcModulePackagingDate => GetData(ZCplcGetIcModulePackagingDate);

    public Byte[] IccManufacturer => GetData(ZCplcGetIccManufacturer);

    public Byte[] IcEmbeddingDate => GetData(ZCplcGetIcEmbeddingDate);

    public Byte[] IcPrePersonalizer => GetData(ZCplcGetIcPrePersonalizer);

    public Byte[] IcPrePersonalizationEquipmentDate => GetData(ZCplcGetIcPrePersonalizationEquipmentDate);

    public Byte[] IcPrePersonalizationEquipmentId => GetData(ZCplcGetIcPrePersonalizationEquipmentId);

    public Byte[] IcPersonalizer => GetData(ZCplcGetIcPersonalizer);

    public Byte[] IcPersonalizationDate => GetData(ZCplcGetIcPersonalizationDate);

    public Byte[] IcPersonalizationEquipmentId => GetData(ZCplcGetIcPersonalizationEquipmentId);

    public override String ToString()
    {
      // Data is read once into a local, so the null test and the conversion see the same array
      // rather than two separate native reads.
      var data = Data;
      // BitConverter writes uppercase hex pairs joined by dashes, and Replace drops the dashes:
      // bytes 0x4A and 0x0F give "4A-0F", then "4A0F". A null array gives an empty string, and so
      // does an empty array.
      return data == null ? "" : BitConverter.ToString(data).Replace("-", "");
    }

    /// <summary>
    /// Supplies the native type handle behind NativeType.
    /// </summary>
    [DllImport("ZCardClient", EntryPoint = "ZCplcTypeOf")]
    private static extern Int32 ZCplcTypeOf(out HZType hValue);

    /// <summary>
    /// Each field export returns an Int32 status and takes the record handle, a buffer pointer, its
    /// capacity and an out size, the shape GetData drives.
    /// </summary>
    [DllImport("ZCardClient", EntryPoint = "ZCplcGetData")]
    private static extern Int32 ZCplcGetData(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetValue")]
    private static extern Int32 ZCplcGetValue(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetIcFabricator")]
    private static extern Int32 ZCplcGetIcFabricator(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetIcType")]
    private static extern Int32 ZCplcGetIcType(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetOperatingSystemId")]
    private static extern Int32 ZCplcGetOperatingSystemId(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetOperatingSystemReleaseDate")]
    private static extern Int32 ZCplcGetOperatingSystemReleaseDate(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetOperatingSystemReleaseLevel")]
    private static extern Int32 ZCplcGetOperatingSystemReleaseLevel(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetIcFabricationDate")]
    private static extern Int32 ZCplcGetIcFabricationDate(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetIcSerialNumber")]
    private static extern Int32 ZCplcGetIcSerialNumber(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetIcBatchIdentifier")]
    private static extern Int32 ZCplcGetIcBatchIdentifier(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetIcModuleFabricator")]
    private static extern Int32 ZCplcGetIcModuleFabricator(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetIcModulePackagingDate")]
    private static extern Int32 ZCplcGetIcModulePackagingDate(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetIccManufacturer")]
    private static extern Int32 ZCplcGetIccManufacturer(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetIcEmbeddingDate")]
    private static extern Int32 ZCplcGetIcEmbeddingDate(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetIcPrePersonalizer")]
    private static extern Int32 ZCplcGetIcPrePersonalizer(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetIcPrePersonalizationEquipmentDate")]
    private static extern Int32 ZCplcGetIcPrePersonalizationEquipmentDate(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetIcPrePersonalizationEquipmentId")]
    private static extern Int32 ZCplcGetIcPrePersonalizationEquipmentId(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetIcPersonalizer")]
    private static extern Int32 ZCplcGetIcPersonalizer(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    [DllImport("ZCardClient", EntryPoint = "ZCplcGetIcPersonalizationDate")]
    private static extern Int32 ZCplcGetIcPersonalizationDate(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

    /// <summary>
    /// Adding a field means a new import of this same shape plus a property that passes it to
    /// GetData.
    /// </summary>
    [DllImport("ZCardClient", EntryPoint = "ZCplcGetIcPersonalizationEquipmentId")]
    private static extern Int32 ZCplcGetIcPersonalizationEquipmentId(HZObject hCplc, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);
  }
}
