/*
 * Bridges managed exceptions and the native library's last-error slot. GetLast reads the native
 * error object and turns it into an exception through ZError.Get. SetLast turns an exception into
 * a native error object, stores it and returns its code. Suppress stores the error and then
 * reports that code to the native side. ErrorSuppressed registers handler delegates with the
 * native library through SuppressedCallback.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Brisaria.ComponentModel;
using Brisaria.Interop;

namespace Brisaria;

/// <summary>
///   Provides direct, or helps with providing error handling and logging.
/// </summary>
public static class ZErrors
{
  /// <summary>
  ///   Occurs when an error has been suppressed by <see langword="catch"/> block or error handler.
  /// </summary>
  public static event EventHandler<ZErrorSuppressedEventArgs>? ErrorSuppressed
  {
    add
    {
      using HZObject hCallback =
        ZTypes.CreateCallback(SuppressedCallback, null, value!);
      ZResult.Check(ZErrorsAddErrorSuppressed(hCallback));
    }
    remove
    {
      using HZObject hCallback =
        ZTypes.CreateCallback(SuppressedCallback, null, value!);
      ZResult.Check(ZErrorsRemoveErrorSuppressed(hCallback));
    }
  }


  #region Manage native errors

  [DllImport(ZImports.LibraryName)]
  private static extern int ZErrorsGetLast(uint flags, out HZObject hError);

  [DllImport(ZImports.LibraryName)]
  private static extern int ZErrorsSetLastEx(HZObject hError, uint flags);

  [DllImport(ZImports.LibraryName)]
  private static extern void ZErrorsSuppress(int code);

  [DllImport(ZImports.LibraryName)]
  private static extern int ZErrorsAddErrorSuppressed(HZObject hCallback);

  [DllImport(ZImports.LibraryName)]
  private static extern int ZErrorsRemoveErrorSuppressed(HZObject hCallback);

  internal static Exception? GetLast(int code)
  {
    // The call's result is ignored; if the code succeeded ZError.Get returns null, and a missing
    // handle or mismatched code falls back to the default message.
    ZErrorsGetLast(0, out HZObject hError);
    using (hError)
    {
      return ZError.Get(code, hError);
    }
  }

  private const int FlagSkipOneFrame = 0x1000000;

  [MethodImpl(MethodImplOptions.NoInlining)]

  internal static int SetLast(Exception error) => SetLast(error, FlagSkipOneFrame);

  /// <summary>
  /// NoInlining keeps this method as its own stack frame, so the frame count carried in flags
  /// holds.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]

  private static int SetLast(Exception error, uint flags)
  {
    if (error == null)
    {
      throw new ArgumentNullException(nameof(error));
    }

    // Each managed layer adds one FlagSkipOneFrame, so a call through SetLast(Exception) passes
    // 0x2000000.
    flags += FlagSkipOneFrame;
    using HZObject hError = ZError.Get(error, out int code);
    ZErrorsSetLastEx(hError, flags);
    return code;
  }

  internal static void Suppress(Exception error) => ZErrorsSuppress(SetLast(error));

  #endregion

  #region Event handler methods

  private static readonly ZErrorSuppressedCallback SuppressedCallback = (code, hError, pParam) =>
  {
    try
    {
      // ReSharper disable once UseNegatedPatternMatching
      var parameter = (ZTypes.CallbackParameter)ZTypes.GetObjectFromPointer(pParam);
      // A succeeded code makes ZError.Get return null, so the constructor throws and the catch
      // below reports it.
      ZErrorSuppressedEventArgs e = new(ZError.Get(code, new(hError, false))!);
      ((EventHandler<ZErrorSuppressedEventArgs>)parameter.Delegate)(null, e);
      return ZResult.Ok;
    }
    catch (Exception e)
    {
      // Handler exceptions never cross into native code; they are stored as the last error and
      // their code is returned.
      return ZResult.SetLastError(e);
    }
  };

  private delegate int ZErrorSuppressedCallback(int code, IntPtr hError, IntPtr pParam);

  #endregion

}
