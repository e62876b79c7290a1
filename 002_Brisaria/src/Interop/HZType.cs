/*
 * Uses the same ownership scheme as HZObject, backed by the ZCardClient type functions. It has no
 * Get helpers, so owned instances come from the constructor or from ClaimHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace Brisaria.Interop;

public sealed class HZType : HZHandle
{
    [DllImport("ZCardClient", EntryPoint = "ZTypeGet")]
    static extern int ZTypeGet(IntPtr hType, out IntPtr hValue);

    [DllImport("ZCardClient", EntryPoint = "ZTypeDispose")]
    static extern int ZTypeDispose(IntPtr hType);

    internal static readonly HZType Empty = new(IntPtr.Zero, ownsHandle: false);

    public HZType(nint handle, bool ownsHandle) : base(handle, ownsHandle)
    {
    }

    /// <summary>
    /// Creates an owned wrapper with a zero handle, which SafeHandle treats as invalid and does not
    /// release.
    /// </summary>
    HZType() : base(IntPtr.Zero, ownsHandle: true)
    {
    }

    internal override void ClaimHandle()
    {
        if (!_state.HasFlag(State.OwnsHandle))
        {
            ZResult.Check(ZTypeGet(this.handle, out var hType));
            if (this.handle != hType)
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
            ZResult.Check(ZTypeDispose(this.handle));
            // Clearing OwnsHandle here stops ReleaseHandle from disposing the same handle a second
            // time.
            this._state &= ~State.OwnsHandle;
        }
    }

    protected override bool Release() => ZResult.IsSucceeded(ZTypeDispose(this.handle));
}
