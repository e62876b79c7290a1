/*
 * Wraps native handles for SafeHandle disposal and tracks ownership in its own State flags. Cache
 * records an instance in the shared ObjectMap. The sealed ReleaseHandle later unregisters it and
 * calls the subclass Release at most once, and only for an owned, nonzero handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

namespace Brisaria.Interop;

public abstract class HZHandle : SafeHandle
{
    [Flags]
    protected enum State
    {
        None,
        OwnsHandle = 1 << 0,
        NativeAllocated = 1 << 1,
        Registered = 1 << 2,
    }

    /// <summary>
    /// Keyed by raw handle value, so a later Cache for the same handle replaces the earlier weak
    /// reference.
    /// </summary>
    internal static readonly Dictionary<nint, WeakReference> ObjectMap = [];

    internal abstract void ClaimHandle();
    internal abstract void ReleaseClaimedHandle();
    protected abstract bool Release();
    protected HZHandle.State _state;

    /// <summary>
    /// SafeHandle always gets ownsHandle true so that ReleaseHandle runs; the OwnsHandle flag in
    /// _state decides whether Release is called.
    /// </summary>
    internal HZHandle(nint handle, bool ownsHandle) : base(IntPtr.Zero, true)
    {
        SetHandle(handle);
        this._state = HZHandle.State.NativeAllocated | (ownsHandle ? HZHandle.State.OwnsHandle : 0);
    }

    internal HZHandle() : base(IntPtr.Zero, true)
    {
        this._state = HZHandle.State.OwnsHandle | HZHandle.State.NativeAllocated;
    }

    public override bool IsInvalid => handle == IntPtr.Zero;

    internal WeakReference? WeakThis { get; set; }

    internal void Cache()
    {
        ObjectMap[handle] = this.WeakThis;
        this._state |= HZHandle.State.Registered;
    }

    protected sealed override bool ReleaseHandle()
    {
        if (this._state.HasFlag(HZHandle.State.Registered))
        {
            lock (ObjectMap)
            {
                this._state &= ~HZHandle.State.Registered;
                // Removes the entry only if it is still this instance's weak reference, so a newer
                // wrapper cached for the same handle keeps its entry. WeakThis is cleared only
                // afterwards because this comparison needs it.
                if (ObjectMap.TryGetValue(handle, out var weakRef) && weakRef == this.WeakThis)
                    ObjectMap.Remove(handle);
            }
        }

        this.WeakThis = null;
        if (this._state.HasFlag(HZHandle.State.NativeAllocated))
        {
            this._state &= ~HZHandle.State.NativeAllocated;
            if (handle != IntPtr.Zero && this._state.HasFlag(HZHandle.State.OwnsHandle))
                return Release();
        }
        return true;
    }
}
