/*
 * Wraps a native card reader handle from the ZCardClient library as a managed object. Each
 * property and method calls a matching native export and passes its status code to ZResult.Check
 * before returning any out value. The static constructor stores one shared native callback
 * delegate and registers the type with ZTypeMap, along with a factory that turns a handle into an
 * instance. Subscribing to an event packs that shared delegate, this reader and the caller's
 * handler into a callback handle. When native code fires the event, CardCallbackImpl unpacks the
 * handler and raises it with the reader and a ZCard.
 */
using System;
using System.Runtime.InteropServices;
using Brisaria.Interop;

namespace Brisaria.SmartCards
{
  public sealed class ZCardReader : ZObject
  {
    /// <summary>
    /// Native signature for card events: the reader handle, the card handle and a pointer that
    /// CardCallbackImpl turns back into the callback parameter.
    /// </summary>
    private delegate Int32 ZCardReaderCardCallback(IntPtr hCardReader, IntPtr hCard, IntPtr pParam);

    static ZCardReader()
    {
      // The static readonly field can only be set here, and holding the delegate in it keeps that
      // one instance reachable for as long as the type is loaded.
      CardCallback = CardCallbackImpl;
      // This factory lambda is the only path in this class that calls the private constructor; the
      // type array names ZCard, the type this reader returns from GetCard and its events.
      ZTypeMap.Add(ZCardReaderTypeOf, typeof(ZCardReader), handle => new ZCardReader(handle), new Type[] {typeof(ZCard) });
    }

    private ZCardReader(HZObject handle) : base(handle)
    {
    }

    public static ZType NativeType => GetType(ZCardReaderTypeOf);

    public Boolean IsEnabled
    {
      get
      {
        ZResult.Check(ZCardReaderIsEnabled(Handle, out var value));
        return value;
      }
    }

    public Boolean IsNative
    {
      get
      {
        ZResult.Check(ZCardReaderIsNative(Handle, out var value));
        return value;
      }
    }

    public Boolean IsRemoved
    {
      get
      {
        ZResult.Check(ZCardReaderIsRemoved(Handle, out var value));
        return value;
      }
    }

    /// <summary>
    /// Id and Name both come from native exports that fill a caller-supplied buffer of a given
    /// size, read through the shared GetString helper.
    /// </summary>
    public String Id => GetString(ZCardReaderGetId);

    public String Name => GetString(ZCardReaderGetName);

    /// <summary>
    /// Runs when native code fires an event. Success returns ZResult.Ok, and every exception is
    /// caught and turned into a status by ZResult.SetLastError, so no managed exception escapes
    /// into the native caller.
    /// </summary>
    private static Int32 CardCallbackImpl(IntPtr hCardReader, IntPtr hCard, IntPtr pParam)
    {
      try
      {
        // pParam points at the parameter built by ZTypes.CreateCallback, which carries the
        // subscribed handler and the target passed there.
        var arg = (ZTypes.CallbackParameter)ZTypes.GetObjectFromPointer(pParam);
        var sender = arg.GetTarget<ZCardReader>(hCardReader);
        // If the stored delegate is not an EventHandler of this args type, the cast below throws
        // and the catch returns an error status instead.
        var e = new ZCardReaderCardEventArgs(FromHandle<ZCard>(hCard, false, true));

        ((EventHandler<ZCardReaderCardEventArgs>) arg.Delegate).Invoke(sender, e);
        return ZResult.Ok;
      }
      catch (Exception ex)
      {
        return ZResult.SetLastError(ex);
      }
    }

    public ZCard GetCard()
    {
      return GetObject<ZCard>(ZCardReaderGetCard, true);
    }

    public void Enable()
    {
      ZResult.Check(ZCardReaderEnable(Handle));
    }

    public void Disable()
    {
      ZResult.Check(ZCardReaderDisable(Handle));
    }

    /// <summary>
    /// The add and remove accessors each build a new callback handle from the shared delegate, this
    /// reader and the handler, then hand it to native code. The using block disposes the managed
    /// handle whether or not the native call failed.
    /// </summary>
    public event EventHandler<ZCardReaderCardEventArgs> CardAdded
    {
      add
      {
        using (var hCallback = ZTypes.CreateCallback(CardCallback, this, value))
        {
          ZResult.Check(ZCardReaderAddCardAdded(Handle, hCallback));
        }
      }
      remove
      {
        // Removal does not reuse the handle made on add; it builds a fresh one from the same
        // reader and handler.
        using (var hCallback = ZTypes.CreateCallback(CardCallback, this, value))
        {
          ZResult.Check(ZCardReaderRemoveCardAdded(Handle, hCallback));
        }
      }
    }

    /// <summary>
    /// Same pattern as CardAdded, but against the removal exports; both events share
    /// CardCallbackImpl and differ only in which native list the callback joins.
    /// </summary>
    public event EventHandler<ZCardReaderCardEventArgs> CardRemoved
    {
      add
      {
        using (var hCallback = ZTypes.CreateCallback(CardCallback, this, value))
        {
          ZResult.Check(ZCardReaderAddCardRemoved(Handle, hCallback));
        }
      }
      remove
      {
        using (var hCallback = ZTypes.CreateCallback(CardCallback, this, value))
        {
          ZResult.Check(ZCardReaderRemoveCardRemoved(Handle, hCallback));
        }
      }
    }

    /// <summary>
    /// Set once in the static constructor and shared by every reader and by both events.
    /// </summary>
    private static readonly ZCardReaderCardCallback CardCallback;

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderTypeOf")]
    private static extern Int32 ZCardReaderTypeOf(out HZType hType);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderIsEnabled")]
    private static extern Int32 ZCardReaderIsEnabled(HZObject hCardReader, out Boolean value);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderIsNative")]
    private static extern Int32 ZCardReaderIsNative(HZObject hCardReader, out Boolean value);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderIsRemoved")]
    private static extern Int32 ZCardReaderIsRemoved(HZObject hCardReader, out Boolean value);

    /// <summary>
    /// Unlike the other imports, the id and name exports take a raw buffer and its size as Int32
    /// rather than UIntPtr.
    /// </summary>
    [DllImport("ZCardClient", EntryPoint = "ZCardReaderGetId", CharSet = CharSet.Auto)]
    private static extern Int32 ZCardReaderGetId(HZObject hCardReader, IntPtr value, Int32 valueSize);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderGetName", CharSet = CharSet.Auto)]
    private static extern Int32 ZCardReaderGetName(HZObject hCardReader, IntPtr value, Int32 valueSize);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderGetCard")]
    private static extern Int32 ZCardReaderGetCard(HZObject hCardReader, out HZObject hValue);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderEnable")]
    private static extern Int32 ZCardReaderEnable(HZObject hCardReader);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderDisable")]
    private static extern Int32 ZCardReaderDisable(HZObject hCardReader);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderAddCardAdded")]
    private static extern Int32 ZCardReaderAddCardAdded(HZObject hCardReader, HZObject hCallback);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderRemoveCardAdded")]
    private static extern Int32 ZCardReaderRemoveCardAdded(HZObject hCardReader, HZObject hCallback);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderAddCardRemoved")]
    private static extern Int32 ZCardReaderAddCardRemoved(HZObject hCardReader, HZObject hCallback);

    [DllImport("ZCardClient", EntryPoint = "ZCardReaderRemoveCardRemoved")]
    private static extern Int32 ZCardReaderRemoveCardRemoved(HZObject hCardReader, HZObject hCallback);
  }
}
