/*
 * Wraps a native ATR object. The static constructor registers the type with ZTypeMap so that
 * native handles can be wrapped as ZAtr through the private constructor. The public constructor
 * copies a non-empty byte array into a new native object, and Data reads the bytes back through
 * ZObject.GetData.
 */
using System;
using System.Runtime.InteropServices;
using Brisaria.CardClient;
using Brisaria.Interop;

namespace Brisaria.SmartCards
{
	public sealed class ZAtr : ZObject
	{
		[DllImport(ZCardClient.LibraryName)]
		private static extern int ZAtrTypeOf(out HZType hValue);

		static ZAtr()
		{
			ZTypeMap.Add(ZAtrTypeOf, typeof(ZAtr), x => new ZAtr(x), Array.Empty<Type>());
		}

		private ZAtr(HZObject handle) : base(handle)
		{
		}

		public ZAtr(byte[] data) : base(Create(data))
		{
		}

		public static ZType NativeType => GetType(ZAtrTypeOf);

		#region Methods

		[DllImport(ZCardClient.LibraryName)]
		private static extern int ZAtrCreate(byte[] data, UIntPtr dataSize, out HZObject hValue);

		[DllImport(ZCardClient.LibraryName)]
		private static extern int ZAtrGetData(HZObject hAtr, IntPtr buffer, UIntPtr bufferSize, out UIntPtr size);

		private static HZObject Create(byte[] data)
		{
			// Null or empty input is rejected before any native call is made.
			if (data == null || data.Length == 0) throw new ArgumentException("data is null or length is zero", nameof(data));
			ZResult.Check(ZAtrCreate(data, new UIntPtr((uint) data.Length), out var hAtr));
			return hAtr;
		}

		#endregion

		#region Properties

		public byte[] Data => GetData(ZAtrGetData);

		#endregion

		#region Helpers

		public override string ToString()
		{
			var data = Data;
			// Renders uppercase hex with no separators, so bytes 0x3B, 0x8F give "3B8F"; null data
			// gives an empty string.
			return data != null ? BitConverter.ToString(data).Replace("-", "") : "";
		}

		#endregion
	}
}
