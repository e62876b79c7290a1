/*
 * Exposes a native biometric-info object as read-only properties and per-finger queries. Each
 * member calls its own P/Invoke entry in the ZCardClient library with the wrapped Handle, passes
 * the returned status to ZResult.Check, and returns the out value. The static constructor
 * registers the type with ZTypeMap, and the factory it registers is the only caller of the private
 * constructor.
 */
using System.Runtime.InteropServices;

using Brisaria.Interop;


namespace Brisaria.SmartCards.BrisariaCard;


public sealed class ZBioInfo : ZObject
{
	static ZBioInfo()
	{
		// Maps the native type, obtained through ZBioInfoTypeOf, to this class and to a factory
		// around the private constructor.
		ZTypeMap.Add(ZBioInfoTypeOf, typeof(ZBioInfo), x => new ZBioInfo(x));
	}

	private ZBioInfo(HZObject handle) : base(handle)
	{
	}

	/// <summary>
	/// Resolved on each access through the base GetType helper with this class's TypeOf import.
	/// </summary>
	public static ZType NativeType => GetType(ZBioInfoTypeOf);
	[DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZBioInfoTypeOf(out HZType hValue);

	public int BioTryCounter
	{
		get
		{
			// Each read is a fresh native call; the wrapper keeps no cached copy.
			ZResult.Check(ZBioInfoGetBioTryCounter(Handle, out int value));
			return value;
		}
	}
	[DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZBioInfoGetBioTryCounter(HZObject hBioInfo, out int value);

	public int BioTryLimit
	{
		get
		{
			ZResult.Check(ZBioInfoGetBioTryLimit(Handle, out int value));
			return value;
		}
	}
	[DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZBioInfoGetBioTryLimit(HZObject hBioInfo, out int value);

	public int SleeveEnrollCounter
	{
		get
		{
			ZResult.Check(ZBioInfoGetSleeveEnrollCounter(Handle, out int value));
			return value;
		}
	}
    [DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZBioInfoGetSleeveEnrollCounter(HZObject hBioInfo, out int value);

	public int EnrollFingerCount
	{
		get
		{
			ZResult.Check(ZBioInfoGetEnrollFingerCount(Handle, out int value));
			return value;
		}
	}
    [DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZBioInfoGetEnrollFingerCount(HZObject hBioInfo, out int value);

	public int EnrollFingerSamplesCount
	{
		get
		{
			ZResult.Check(ZBioInfoGetEnrollFingerSamplesCount(Handle, out int value));
			return value;
		}
	}
    [DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZBioInfoGetEnrollFingerSamplesCount(HZObject hBioInfo, out int value);

	public bool IsEnrolled
	{
		get
		{
			// The out bool uses default P/Invoke marshalling, which reads the native value as a
			// 4-byte Win32 BOOL.
			ZResult.Check(ZBioInfoIsEnrolled(Handle, out bool value));
			return value;
		}
	}
    [DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZBioInfoIsEnrolled(HZObject hBioInfo, out bool value);

	/// <summary>
	/// fingerNumber goes to the native side unchecked. Its valid range, and what happens when it is
	/// out of range, are decided by the native call and not here. The same holds for
	/// GetFingerPosition and GetFingerSamplesRemainingCount.
	/// </summary>
	public bool IsFingerEnrolled(int fingerNumber)
	{
		ZResult.Check(ZBioInfoIsFingerEnrolled(Handle, fingerNumber, out bool value));
		return value;
	}
    [DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZBioInfoIsFingerEnrolled(HZObject hBioInfo, int fingerNumber, out bool value);

	public ZFingerPosition GetFingerPosition(int fingerNumber)
	{
		ZResult.Check(ZBioInfoGetFingerPosition(Handle, fingerNumber, out ZFingerPosition value));
		return value;
	}
    [DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZBioInfoGetFingerPosition(HZObject hBioInfo, int fingerNumber, out ZFingerPosition value);

	public int GetFingerSamplesRemainingCount(int fingerNumber)
	{
		ZResult.Check(ZBioInfoGetFingerSamplesRemainingCount(Handle, fingerNumber, out int value));
		return value;
	}
    [DllImport(ZSmartCardsBrisariaCard.LibraryName)]
    private static extern ZStatus ZBioInfoGetFingerSamplesRemainingCount(HZObject hBioInfo, int fingerNumber, out int value);
}
