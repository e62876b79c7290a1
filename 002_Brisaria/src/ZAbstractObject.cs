using System;
using System.ComponentModel;
using Brisaria.Interop;

namespace Brisaria;

/// <summary>
///   Abstract base class for Brisaria disposable objects.
/// </summary>
public abstract class ZAbstractObject : ZAbstractDisposable
{
  /// <summary>
  ///   Initializes a new instance of the <see cref="ZAbstractObject"/> class.
  /// </summary>
  /// <param name="handle">
  ///   The native handle for the object.  The object becomes the owner.
  /// </param>
  /// <exception cref="ArgumentNullException">
  ///   <paramref name="handle"/> is <see langword="null"/>.
  /// </exception>
  /// <exception cref="ArgumentException">
  ///   <paramref name="handle"/> is invalid.
  /// </exception>
  internal ZAbstractObject(HZHandle handle)
  {
    if (handle == null)
    {
      throw new ArgumentNullException(nameof(handle));
    }
    if (handle.IsInvalid)
    {
      throw new ArgumentException("handle is invalid", nameof(handle));
    }

    _handle = handle;
    // The handle points back to this wrapper only weakly, so it never keeps the wrapper from being
    // finalized.
    handle.WeakThis = new(this);
  }

  /// <summary>
  ///   Gets a value indicating whether the disposable object has been disposed.
  /// </summary>
  [Browsable(false)]
  public sealed override bool IsDisposed => base.IsDisposed ||
                                            _handle is not { IsClosed: false, IsInvalid: false };

  internal WeakReference WeakThis => _handle.WeakThis;

  /// <summary>
  ///   Gets a safe handle backing the BrisariaInterop compatible, externally owned resource.
  /// </summary>
  /// <value>
  ///   The <see cref="HZHandle"/> that encapsulates the backing handle.
  /// </value>
  /// <exception cref="ObjectDisposedException">
  ///   The object has been disposed.
  /// </exception>
  protected HZHandle GetHandle()
  {
    // Throws once disposed, including when the handle was closed or made invalid elsewhere,
    // because IsDisposed also checks the handle.
    Check();
    return _handle;
  }

  /// <inheritdoc/>
  protected override void Dispose(bool disposing)
  {
    // A handle already closed elsewhere counts as disposed, so it is not disposed a second time.
    if (!IsDisposed)
    {
      if (disposing)
      {
        // The handle is touched only on the explicit path; from the finalizer it may already have
        // been finalized.
        _handle.Dispose();
      }
    }
  }

  #region Data Members

  private readonly HZHandle _handle;

  #endregion
}
