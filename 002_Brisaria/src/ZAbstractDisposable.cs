using System;

namespace Brisaria;

/// <summary>
///   Abstract base class for types implementing <see cref="IDisposable"/>.
/// </summary>
public abstract class ZAbstractDisposable : IDisposable
{  
  [NonSerialized]
  private bool _needsDispose;
  
  internal ZAbstractDisposable()
  {
    _needsDispose = true;
  }

  /// <summary>
  ///   Disposes the internal state of the disposable object.
  /// </summary>
  /// <param name="disposing">
  ///   If <see langword="true"/>, dispose both managed and unmanaged resources; otherwise, dispose only unmanaged
  ///   resources.
  /// </param>
  /// <remarks>
  ///   <para>
  ///     <paramref name="disposing"/> indicates whether the method is invoked by a call to the
  ///     <see cref="Dispose()"/> method or by the destructor of the object.
  ///   </para>
  ///   <para>
  ///     When <paramref name="disposing"/> is <see langword="true"/>, the method has been called directly or
  ///     indirectly by a user's code or by a compiler-generated code.
  ///   </para>
  ///   <para>
  ///     When <paramref name="disposing"/> is <see langword="false"/>, the method has been called by the object's
  ///     destructor.
  ///   </para>
  ///   <para>
  ///     We can only handle the clean up of unmanaged resources when the method is invoked by a <see
  ///     cref="Dispose()"/> method, a derived dispose method, or a finalizer.
  ///   </para>
  ///   <para>
  ///     Overrides of this method may handle the clean up of any managed resources, referenced by either a property
  ///     or a field related to the disposable object, only when the method is invoked by one of the <see
  ///     cref="Dispose()"/> methods.
  ///   </para>
  /// </remarks>
  protected abstract void Dispose(bool disposing);

  /// <summary>
  ///   Checks whether the disposable instance has been disposed.
  /// </summary>
  /// <exception cref="ObjectDisposedException">
  ///   The disposable instance has been disposed.
  /// </exception>
#if NETFX
  [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA1816:Dispose methods should call SuppressFinalize",
                                                   Justification = "Shared implementation with derived classes.")]
#endif
  protected void Check()
  {
    if (IsDisposed)
    {
      throw new ObjectDisposedException(null);
    }
  }

  /// <summary>
  ///   Gets a value indicating whether the disposable object has been disposed.
  /// </summary>
  public virtual bool IsDisposed => !_needsDispose;

  /// <summary>
  ///   Implementation of the <see cref="IDisposable"/> pattern.
  /// </summary>
  public virtual void Dispose()
  {
    if (!IsDisposed)
    {
      Dispose(true);
      _needsDispose = false;
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  ///   Finalizes an instance of this class.
  /// </summary>  
  ~ZAbstractDisposable()
  {
    if (_needsDispose)
    {
      Dispose(false);
      _needsDispose = false;
    }
  }
}
