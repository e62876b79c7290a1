/*
 * Exposes the native reader manager through static members. Initialize and Terminate drive its
 * lifetime, IsInitialized reports it, and readers can be fetched by index, counted, or returned as
 * a full array of ZCardReader wrappers. The reader-added and reader-removed events follow the same
 * callback-handle pattern as ZCardReader, but with no target object, so handlers get a null
 * sender. The static constructor sets the shared delegate, registers the type and then calls
 * ZImports.WarmUp.
 */
using System;
using System.Runtime.InteropServices;
using Brisaria.Interop;

namespace Brisaria.SmartCards
{
  public static class ZCardReaderManager
  {
    private delegate Int32 ZCardReaderManagerCardReaderCallback(IntPtr hCardReader, IntPtr pParam);

    /// <summary>
    /// The delegate is assigned first, so it is in place before ZTypeMap.Add and ZImports.WarmUp
    /// run.
    /// </summary>
    static ZCardReaderManager()
    {
      CardReaderCallback = CardReaderCallbackImpl;
      // The factory is null because a static class has no instances; the type array names
      // ZCardReader, the type this manager hands out.
      ZTypeMap.Add(ZCardReaderManagerTypeOf, typeof(ZCardReaderManager), null, new Type[] { typeof(ZCardReader) });
      ZImports.WarmUp();
    }

    public static ZType NativeType => ZObject.GetType(ZCardReaderManagerTypeOf);

    public static Boolean IsInitialized
    {
      get
      {
        ZResult.Check(ZCardReaderManagerIsInitialized(out var value));
        return value;
      }
    }

    public static void Initialize()
    {
      ZResult.Check(ZCardReaderManagerInitialize());
    }

    public static void Terminate()
    {
      ZResult.Check(ZCardReaderManagerTerminate());
    }

    /// <summary>
    /// The reader count and the reader list come from separate native calls, so each result
    /// reflects native state at the moment of its own call.
    /// </summary>
    public static Int32 GetReaderCount()
    {
      ZResult.Check(ZCardReaderManagerGetReadersCount(out var value));
      return value;
    }

    public static ZCardReader GetReader(Int32 index)
    {
      // The lambda adapts the indexed export to the single out-handle shape that GetObject takes,
      // capturing index; index reaches native code with no managed range check.
      return ZObject.GetObject<ZCardReader>((out HZObject hValue) => ZCardReaderManagerGetReader(index, out hValue), true);
    }

    public static ZCardReader[] GetReaders()
    {
      // GetObjects drives the export that fills a handle array pointer of a given length.
      return ZObject.GetObjects<ZCardReader>(ZCardReaderManagerGetReaders, true, true);
    }

    public static event EventHandler<ZCardReaderManagerCardReaderEventArgs> CardReaderAdded
    {
      add
      {
        // null is passed as the target because the manager has no instance, and
        // CardReaderCallbackImpl accordingly raises handlers with a null sender.
        using (var hCallback = ZTypes.CreateCallback(CardReaderCallback, null, value))
        {
          ZResult.Check(ZCardReaderManagerAddCardReaderAdded(hCallback));
        }
      }
      remove
      {
        // As in ZCardReader, removal builds a new callback handle from the same handler rather
        // than reusing the one made on add.
        using (var hCallback = ZTypes.CreateCallback(CardReaderCallback, null, value))
        {
          ZResult.Check(ZCardReaderManagerRemoveCardReaderAdded(hCallback));
        }
      }
    }

    public static event EventHandler<ZCardReaderManagerCardReaderEventArgs> CardReaderRemoved
    {
      add
      {
        using (var hCallback = ZTypes.CreateCallback(CardReaderCallback, null, value))
        {
          ZResult.Check(ZCardReaderManagerAddCardReaderRemoved(hCallback));
        }
      }
      remove
      {
        using (var hCallback = ZTypes.CreateCallback(CardReaderCallback, null, value))
        {
          ZResult.Check(ZCardReaderManagerRemoveCardReaderRemoved(hCallback));
        }
      }
    }

    /// <summary>
    /// Shared by both reader events. Exceptions are caught and turned into a status by
    /// ZResult.SetLastError, so none escape into the native caller.
    /// </summary>
    private static Int32 CardReaderCallbackImpl(IntPtr hCardReader, IntPtr pParam)
    {
      try
      {
        var arg = (ZTypes.CallbackParameter) ZTypes.GetObjectFromPointer(pParam);
        var e = new ZCardReaderManagerCardReaderEventArgs(ZObject.FromHandle<ZCardReader>(hCardReader, false, true));

        ((EventHandler<ZCardReaderManagerCardReaderEventArgs>) arg.Delegate).Invoke(null, e);
        return ZResult.Ok;
      }
      catch (Exception ex)
      {
        return ZResult.SetLastError(ex);
      }
    }

    /// <summary>
    /// A static readonly field, so a single delegate instance stays reachable for the life of the
    /// type.
    /// </summary>
    private static readonly ZCardReaderManagerCardReaderCallback CardReaderCallback;

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderManagerTypeOf")]
    private static extern Int32 ZCardReaderManagerTypeOf(out HZType hValue);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderManagerInitialize")]
    private static extern Int32 ZCardReaderManagerInitialize();

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderManagerTerminate")]
    private static extern Int32 ZCardReaderManagerTerminate();

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderManagerIsInitialized")]
    private static extern Int32 ZCardReaderManagerIsInitialized(out Boolean value);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderManagerGetReader")]
    private static extern Int32 ZCardReaderManagerGetReader(Int32 index, out HZObject hValue);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderManagerGetReadersCount")]
    private static extern Int32 ZCardReaderManagerGetReadersCount(out Int32 value);

    /// <summary>
    /// Takes a raw pointer to a handle array and its length, the shape ZObject.GetObjects works
    /// with.
    /// </summary>
    [DllImport("ZCardClient", EntryPoint = "ZCardReaderManagerGetReaders")]
    private static extern Int32 ZCardReaderManagerGetReaders(IntPtr arhValues, Int32 valuesLength);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderManagerAddCardReaderAdded")]
    private static extern Int32 ZCardReaderManagerAddCardReaderAdded(HZObject hCallback);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderManagerRemoveCardReaderAdded")]
    private static extern Int32 ZCardReaderManagerRemoveCardReaderAdded(HZObject hCallback);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderManagerAddCardReaderRemoved")]
    private static extern Int32 ZCardReaderManagerAddCardReaderRemoved(HZObject hCallback);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderManagerRemoveCardReaderRemoved")]
    private static extern Int32 ZCardReaderManagerRemoveCardReaderRemoved(HZObject hCallback);
  }
}
