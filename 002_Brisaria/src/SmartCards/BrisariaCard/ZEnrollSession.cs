/*
 * Reads the state of a native enrollment session: the finger number, its position, the sample
 * counts and whether the session is completed. Every getter makes its own native call on Handle,
 * checks the status through ZResult.Check, and returns the out value, so nothing is cached between
 * reads. Instances come only from the factory registered in the static constructor, because the
 * constructor is private.
 */
using System.Runtime.InteropServices;
using Brisaria.Interop;


namespace Brisaria.SmartCards.BrisariaCard;


public sealed class ZEnrollSession : ZObject
{
	static ZEnrollSession()
	{
		ZTypeMap.Add(ZEnrollSessionTypeOf, typeof(ZEnrollSession), x => new ZEnrollSession(x));
	}

	// Ctor
	private ZEnrollSession(HZObject handle) : base(handle)
	{
	}

	// Properties                    UnManaged code

	public static ZType NativeType => GetType(ZEnrollSessionTypeOf);
	[DllImport(ZSmartCardsBrisariaCard.LibraryName)]
	private static extern ZStatus ZEnrollSessionTypeOf(out HZType hValue);


	public int FingerNumber
	{
		get
		{
			// out var takes int from the import's signature, so the managed type stays tied to the
			// native declaration.
			ZResult.Check(ZEnrollSessionGetFingerNumber(Handle, out var value));
			return value;
		}
	}
	[DllImport(ZSmartCardsBrisariaCard.LibraryName)]
	private static extern ZStatus ZEnrollSessionGetFingerNumber(HZObject hSession, out int value);


	public ZFingerPosition FingerPosition
	{
		get
		{
			ZResult.Check(ZEnrollSessionGetFingerPosition(Handle, out var value));
			return value;
		}
	}
	[DllImport(ZSmartCardsBrisariaCard.LibraryName)]
	private static extern ZStatus ZEnrollSessionGetFingerPosition(HZObject hSession, out ZFingerPosition value);

	
	public int FingerSamplesCount
	{
		get
		{
			ZResult.Check(ZEnrollSessionGetFingerSamplesCount(Handle, out var value));
			return value;
		}
	}
	[DllImport(ZSmartCardsBrisariaCard.LibraryName)]
	private static extern ZStatus ZEnrollSessionGetFingerSamplesCount(HZObject hSession, out int value);


	public int FingerSamplesRemainingCount
	{
		get
		{
			ZResult.Check(ZEnrollSessionGetFingerSamplesRemainingCount(Handle, out var value));
			return value;
		}
	}
	[DllImport(ZSmartCardsBrisariaCard.LibraryName)]
	private static extern ZStatus ZEnrollSessionGetFingerSamplesRemainingCount(HZObject hSession, out int value);


	public bool IsCompleted
	{
		get
		{
			// Completion comes straight from ZEnrollSessionIsCompleted; it is not worked out here
			// from FingerSamplesRemainingCount reaching zero.
			ZResult.Check(ZEnrollSessionIsCompleted(Handle, out var value));
			return value;
		}
	}
	[DllImport(ZSmartCardsBrisariaCard.LibraryName)]
	private static extern ZStatus ZEnrollSessionIsCompleted(HZObject hSession, out bool value);
}
