/*
 * Binds the ZCardClient object functions to HZHandle. Get wraps a newly obtained native handle as
 * owned, ClaimHandle turns a borrowed wrapper into an owning one, and ReleaseClaimedHandle gives
 * that ownership up early so that the later Release does not dispose the handle twice.
 */
using System;
using System.Runtime.InteropServices;

namespace Brisaria.Interop;

public sealed class HZObject : HZHandle
{
    [DllImport("ZCardClient", EntryPoint = "ZObjectGet")]
    static extern int ZObjectGet(nint hObject, out IntPtr hValue);

    [DllImport("ZCardClient", EntryPoint = "ZObjectDispose")]
    static extern int ZObjectDispose(nint hObject);

    /// <summary>
    /// A zero handle counts as invalid, so SafeHandle never releases it.
    /// </summary>
    internal static readonly HZObject Empty = new(IntPtr.Zero, ownsHandle: false);

    public HZObject(nint handle, bool ownsHandle) : base(handle, ownsHandle)
    {
    }

    HZObject() : this(IntPtr.Zero, ownsHandle: true)
    {
    }

    internal static HZObject Get(nint handle)
    {
        ZResult.Check(ZObjectGet(handle, out nint h));
        return new HZObject(h, ownsHandle: true);
    }
    
    internal static HZObject Get(HZObject obj) => Get(obj.handle);
    internal HZObject Get() => Get(this.handle);

    internal override void ClaimHandle()
    {
        if (!_state.HasFlag(State.OwnsHandle))
        {
            ZResult.Check(ZObjectGet(handle, out var hObject));
            // A claim holds only if the native side returns the very handle this wrapper already
            // holds.
            if (handle != hObject)
            {
                throw new InvalidOperationException("Handles do not match");
            }
            this._state |= State.OwnsHandle;
        }
    }

    internal override void ReleaseClaimedHandle()
    {
        if (_state.HasFlag(State.OwnsHandle))
        {
            ZResult.Check(ZObjectDispose(handle));
            this._state &= ~State.OwnsHandle;
        }
    }

    /// <summary>
    /// Reports the dispose result as a bool, which ReleaseHandle passes back to SafeHandle.
    /// </summary>
    protected override bool Release() => ZResult.IsSucceeded(ZObjectDispose(handle));
}
