using System.Runtime.InteropServices;

using Brisaria.Interop;


namespace Brisaria.SmartCards.Shared.Brisaria.SmartCards;


/// <summary>
/// Represents a card reader context.
/// </summary>
public sealed class ZCardReaderContext : ZObject
{
	static ZCardReaderContext()
	{
		// Registers the native type so handles of this type are wrapped as ZCardReaderContext.
		ZTypeMap.Add(ZCardReaderContextTypeOf, typeof(ZCardReaderContext), x => new ZCardReaderContext(x));
	}

	/// <summary>
	/// Wraps an existing native handle.
	/// </summary>
	/// <param name="handle">The native context pointer.</param>
	private ZCardReaderContext(HZObject handle) : base(handle)
	{
	}

	/// <summary>
	/// Gets a native type of Card Reader context.
	/// </summary>
	public static ZType NativeType => GetType(ZCardReaderContextTypeOf);
	[DllImport(ZSmartCards.LibraryName)]
	private static extern ZStatus ZCardReaderContextTypeOf(out HZType hType);

	/// <summary>
	/// Sets a message in the card reader context.
	/// </summary>
	/// <param name="message">The message to set.</param>
	public void SetMessage(string message)
	{
		// The string is marshalled with CharSet.Auto, which on .NET Framework for Windows means
		// UTF-16; the native side must accept that encoding.
		ZResult.Check(ZCardReaderContextSetMessage(Handle, message));
	}
    [DllImport(ZSmartCards.LibraryName, CharSet = CharSet.Auto)]
    private static extern ZStatus ZCardReaderContextSetMessage(HZObject hCardReaderContext, string message);
}
