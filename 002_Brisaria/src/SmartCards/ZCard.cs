/*
 * Exposes a native smart card object through P/Invoke. Each member passes the wrapped handle to
 * one native function and hands the returned status code to ZResult.Check. Members that yield
 * objects, such as Atr, CardReader, Reset and Transceive, wrap the returned native handles through
 * ZObject.GetObject. The static constructor registers the class and its related wrapper types with
 * ZTypeMap so those handles can be mapped to managed instances. Connection is managed by the two
 * Connect overloads and Disconnect.
 */
using System;
using System.Runtime.InteropServices;

using Brisaria.CardClient;
using Brisaria.Interop;
using Brisaria.SmartCards.Shared.Brisaria.SmartCards;

namespace Brisaria.SmartCards
{
	public class ZCard : ZObject
	{
		[DllImport(ZCardClient.LibraryName)]
		private static extern int ZCardTypeOf(out HZType hValue);

		static ZCard()
		{
			// The factory lambda builds a ZCard from a raw handle. The listed types are passed to
			// the map alongside it, including the derived card classes ZIsoCard and ZGpCard.
			ZTypeMap.Add(ZCardTypeOf, typeof(ZCard), x => new ZCard(x), typeof(ZCardReaderContext), typeof(ZAtr),
				typeof(ZCommandApdu), typeof(ZResponseApdu), typeof(ZIsoCard), typeof(ZGpCard));
		}

		/// <summary>
		/// Protected, so subclasses can wrap handles while outside code gets cards through the type
		/// map's factory.
		/// </summary>
		protected ZCard(HZObject handle) : base(handle)
		{
		}

		public static ZType NativeType => GetType(ZCardTypeOf);

	    /// <summary>
	    /// Each read asks native code again, so no state is cached on the managed side.
	    /// </summary>
	    public bool IsConnected
	    {
	        get
	        {
	            bool value;
	            ZResult.Check(ZCardIsConnected(Handle, out value));
	            return value;
	        }
	    }
	    [DllImport(ZCardClient.LibraryName)]
        private static extern int ZCardIsConnected(HZObject hCard, out bool value);

	    public bool IsRemoved
	    {
	        get
	        {
	            bool value;
	            ZResult.Check(ZCardIsRemoved(Handle, out value));
	            return value;
	        }
	    }
	    [DllImport(ZCardClient.LibraryName)]
        private static extern int ZCardIsRemoved(HZObject hCard, out bool value);

	    public ZProtocol Protocol
	    {
	        get
	        {
	            ZProtocol value;
	            ZResult.Check(ZCardGetProtocol(Handle, out value));
	            return value;
	        }
	    }
	    [DllImport(ZCardClient.LibraryName)]
        private static extern int ZCardGetProtocol(HZObject hCard, out ZProtocol value);

	    public ZAtr Atr => GetObject<ZAtr>(ZCardGetAtr, true);
	    [DllImport(ZCardClient.LibraryName)]
        private static extern int ZCardGetAtr(HZObject hCard, out HZObject hValue);

	    public ZCardReader CardReader => GetObject<ZCardReader>(ZCardGetCardReader, true);
	    [DllImport(ZCardClient.LibraryName)]
        private static extern int ZCardGetCardReader(HZObject hCard, out HZObject hValue);

	    public ZCardReaderContext CardReaderContext => GetObject<ZCardReaderContext>(ZCardGetCardReaderContext, true);
	    [DllImport(ZCardClient.LibraryName)]
        private static extern int ZCardGetCardReaderContext(HZObject hCard, out HZObject hValue);

	    /// <summary>
	    /// The raw integer from native code is returned as is, with no mapping to named values.
	    /// </summary>
	    public int CardType
	    {
	        get
	        {
	            int value;
	            ZResult.Check(ZCardGetCardType(Handle, out value));
	            return value;
	        }
	    }
	    [DllImport(ZCardClient.LibraryName)]
        private static extern int ZCardGetCardType(HZObject hCard, out int value);

	    public void Connect()
		{
			ZResult.Check(ZCardConnect(Handle));
		}
		[DllImport(ZCardClient.LibraryName)]
	    private static extern int ZCardConnect(HZObject hCard);

		/// <summary>
		/// Passes an explicit protocol, unlike the parameterless overload, which sends only the
		/// handle.
		/// </summary>
		public void Connect(ZProtocol protocol)
		{
			ZResult.Check(ZCardConnectWithProtocol(Handle, protocol));
		}
		[DllImport(ZCardClient.LibraryName)]
	    private static extern int ZCardConnectWithProtocol(HZObject hCard, ZProtocol value);

	    /// <summary>
	    /// The lambda captures isColdReset so the three-argument native call fits the handle-in,
	    /// handle-out shape GetObject expects.
	    /// </summary>
	    public ZAtr Reset(bool isColdReset) => this.GetObject<ZAtr>((HZObject hHandle, out HZObject hValue) => 
			ZCardReset(hHandle, isColdReset, out hValue), false);

	    [DllImport(ZCardClient.LibraryName)]
	    private static extern int ZCardReset(HZObject hCard, bool isColdReset, out HZObject hValue);

		public void Disconnect()
		{
			ZResult.Check(ZCardDisconnect(Handle));
		}
		[DllImport(ZCardClient.LibraryName)]
	    private static extern int ZCardDisconnect(HZObject hCard);

	    /// <summary>
	    /// The length travels as a UIntPtr built from a uint cast of command.Length, so a null
	    /// array fails at that access.
	    /// </summary>
	    public ZResponseApdu Transceive(byte[] command) => GetObject<ZResponseApdu>((HZObject hHandle, out HZObject hValue) => 
			ZCardTransceive(hHandle, command, new UIntPtr((uint) command.Length), out hValue), false);

	    [DllImport(ZCardClient.LibraryName)]
	    private static extern int ZCardTransceive(HZObject hCard, byte[] command, UIntPtr commandSize, out HZObject hResponse);

	    /// <summary>
	    /// Sends the native handle of an existing ZCommandApdu instead of raw bytes.
	    /// </summary>
	    public ZResponseApdu Transceive(ZCommandApdu command) => GetObject<ZResponseApdu>((HZObject hHandle, out HZObject hValue) =>
			ZCardTransceiveEx(hHandle, command.Handle, out hValue), false);

	    [DllImport(ZCardClient.LibraryName)]
	    private static extern int ZCardTransceiveEx(HZObject hCard, HZObject hCommand, out HZObject hResponse);
    }
}
