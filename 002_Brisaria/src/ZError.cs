using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Brisaria.ComponentModel;
using Brisaria.Interop;
using Brisaria.IO;
using Brisaria.Runtime.InteropServices;
using Brisaria.Security;

namespace Brisaria;

/// <summary>
///   Provides directly, or helps with providing native error handling.
/// </summary>
static class ZError
{
  internal static Exception? Get(int code, HZObject? hError)
  {
    if (ZResult.IsSucceeded(code))
    {
      return null;
    }

    return hError == null || hError.IsInvalid || (GetCode(hError) != code) ?
      Get(code, GetDefaultMessage(code), 0, null, null) :
      Get(hError);
  }

  internal static Exception? Get(HZObject? hError)
  {
    if (hError == null || hError.IsInvalid)
    {
      return null;
    }

    int innerErrorCount = GetInnerErrorCount(hError);
    List<Exception>? innerExceptions = innerErrorCount == 0 ? null : new(innerErrorCount);
    for (int x = 0; x < innerErrorCount; x++)
    {
      using HZObject hInnerError = GetInnerErrorAt(hError, x);
      if (!hInnerError.IsInvalid)
      {
        innerExceptions?.Add(Get(hInnerError)!);
      }
    }

    return Get(GetCode(hError), GetMessage(hError), GetExternalErrorCode(hError), GetCallStack(hError),
               innerExceptions);
  }

  internal static HZObject Get(Exception error, out int code)
  {
    if (error == null)
    {
      throw new ArgumentNullException(nameof(error));
    }

    code = GetCode(error, out int externalErrorCode);
    string message = error.Message;
    IList<Exception>? innerExceptions = error.InnerException == null ? null : new[] { error.InnerException };
    string? callStack = error.StackTrace;

    if (code == Codes.DotNet)
    {
      Type type = error.GetType();
      message = message.Length == 0 ? type.ToString() : $"{type}: {message}";
    }

    return Create(code, message, externalErrorCode, callStack, innerExceptions);
  }

  internal static string GetDefaultMessage(int code)
  {
    if (ZResult.IsFailed(ZErrorsGetDefaultMessage(code, IntPtr.Zero, 0)))
    {
      return string.Empty;
    }

    return ZObject.GetString((ptr, size) => ZErrorsGetDefaultMessage(code, ptr, size));
  }

  internal static string ToString(Exception e, string? additionalCode)
  {
    string? message = e.Message;
    string result = e.GetType().ToString();
    if (additionalCode != null)
    {
      result += " (" + additionalCode + ")";
    }

    if (!string.IsNullOrEmpty(message))
    {
      result += ": " + message;
    }

    Exception? innerException = e.InnerException;
    if (innerException != null)
    {
#if NET7_0_OR_GREATER
      result = $"{result} ---> {innerException}";
#else
      result = string.Format("{0} ---> {1}", result, innerException);
#endif
    }

    string? stackTrace = e.StackTrace;
    if (stackTrace != null)
    {
      result += Environment.NewLine + stackTrace;
    }

    return result;
  }

  #region Native methods        

  [DllImport(ZImports.LibraryName, CharSet = CharSet.Auto)]
  private static extern int ZErrorsGetDefaultMessage(int code, IntPtr value, int valueSize);

  [DllImport(ZImports.LibraryName, CharSet = CharSet.Auto)]
  private static extern int ZErrorCreate(int code, string message, int externalErrorCode, string? externalCallStack,
                                         IntPtr hInnerErrors, int innerErrorCount, out HZObject hError);

  [DllImport(ZImports.LibraryName)]
  private static extern int ZErrorGetCode(HZObject hError, out int value);

  [DllImport(ZImports.LibraryName)]
  private static extern int ZErrorGetExternalErrorCode(HZObject hError, out int value);

  [DllImport(ZImports.LibraryName, CharSet = CharSet.Auto)]
  private static extern int ZErrorGetMessage(HZObject hError, IntPtr value, int valueSize);

  [DllImport(ZImports.LibraryName, CharSet = CharSet.Auto)]
  private static extern int ZErrorGetCallStack(HZObject hError, IntPtr value, int valueSize);

  [DllImport(ZImports.LibraryName)]
  private static extern int ZErrorGetInnerErrorCount(HZObject hError, out int value);

  [DllImport(ZImports.LibraryName)]
  private static extern int ZErrorGetInnerErrorAt(HZObject hError, int index, out HZObject hValue);

  #endregion

  #region Auxiliary methods

  private static int GetCode(HZObject hError) =>
    ZResult.IsFailed(ZErrorGetCode(hError, out int code)) ? 0 : code;

  private static string GetMessage(HZObject hError) =>
    ZResult.IsFailed(ZErrorGetMessage(hError, IntPtr.Zero, 0)) ?
      string.Empty :
      ZObject.GetString((ptr, valueSize) => ZErrorGetMessage(hError, ptr, valueSize));

  private static string? GetCallStack(HZObject hError)
  {
    if (ZResult.IsFailed(ZErrorGetCallStack(hError, IntPtr.Zero, 0)))
    {
      return string.Empty;
    }

    string result = ZObject.GetString((ptr, valueSize) => ZErrorGetCallStack(hError, ptr, valueSize));
    return string.IsNullOrEmpty(result) ? result : $"{result}   --- End of unmanaged stack trace ---{Environment.NewLine}";
  }

  private static int GetExternalErrorCode(HZObject hError) =>
    ZResult.IsFailed(ZErrorGetExternalErrorCode(hError, out int code)) ? 0 : code;

  private static int GetInnerErrorCount(HZObject hError) =>
    ZResult.IsFailed(ZErrorGetInnerErrorCount(hError, out int value)) ? 0 : value;

  private static HZObject GetInnerErrorAt(HZObject hError, int index) =>
    ZResult.IsFailed(ZErrorGetInnerErrorAt(hError, index, out HZObject value)) ? null! : value;

  [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types",
                                                   Justification = "Prevent fail during memory deallocation.")]
  private static HZObject Create(int code, string message, int externalErrorCode, string? externalCallStack,
                                 IList<Exception>? innerException)
  {
    IntPtr hInnerErrors = innerException == null || innerException.Count == 0 ?
      IntPtr.Zero : Marshal.AllocHGlobal(IntPtr.Size * innerException.Count);
    IList<HZObject>? hInnerError = innerException == null ? null : new List<HZObject>(innerException.Count);
    int innerErrorCount = 0;
    try
    {
      if (innerException != null)
      {     
        for (int x = 0; x < innerException.Count; x++)
        {                    
          using HZObject handle = Get(innerException[x], out _);
          if (!handle.IsInvalid)
          {
            hInnerError!.Add(handle.Get());
            Marshal.WriteIntPtr(hInnerErrors, innerErrorCount * IntPtr.Size, handle.DangerousGetHandle());
            innerErrorCount++;
          }
        }
      }
      ZErrorCreate(code, message, externalErrorCode, externalCallStack, hInnerErrors, innerErrorCount, out HZObject result);
      return result ?? HZObject.Empty;
    }
    finally
    {
      if (hInnerError != null)
      {        
        foreach (HZObject hError in hInnerError)
        {
          hError.Dispose();
        }
      }

      if (hInnerErrors != IntPtr.Zero)
      {
        Marshal.FreeHGlobal(hInnerErrors);
      }
    }
  }

  [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1062:Validate arguments of public methods",
                                                   Justification = "No Need.")]
  private static int GetCode(Exception error, out int externalErrorCode)
  {
    int code = 0;
    externalErrorCode = 0;
    Type type = error.GetType();

    // ReSharper disable PossibleNullReferenceException
    if (typeof(Exception) == type || typeof(SystemException) == type)
    {
      code = Codes.Unexpected;
    }
    else if (ZTypeMap.Is<ArgumentException>(type))
    {
      if (ZTypeMap.Is<ArgumentNullException>(type))
      {
        code = Codes.ArgumentNull;
      }
      else if (ZTypeMap.Is<ArgumentOutOfRangeException>(type))
      {
        code = Codes.ArgumentOutOfRange;
      }
      else if (ZTypeMap.Is<InvalidEnumArgumentException>(type))
      {
        code = Codes.InvalidEnumArgument;
      }
      else
      {
        code = Codes.Argument;
      }
    }
    else if (ZTypeMap.Is<IndexOutOfRangeException>(type))
    {
      code = Codes.IndexOutOfRange;
    }
    else if (ZTypeMap.Is<FormatException>(type))
    {
      code = Codes.Format;
    }
    else if (ZTypeMap.Is<OutOfMemoryException>(type))
    {
      code = ZTypeMap.Is<InsufficientMemoryException>(type) ? Codes.InsufficientMemory : Codes.OutOfMemory;
    }
    else if (ZTypeMap.Is<ArithmeticException>(type))
    {
      code = ZTypeMap.Is<OverflowException>(type) ? Codes.Overflow : Codes.Arithmetic;
    }
    else if (ZTypeMap.Is<NotSupportedException>(type))
    {
      code = Codes.NotSupported;
    }
    else if (ZTypeMap.Is<NotImplementedException>(type))
    {
      code = Codes.NotImplemented;
    }
    else if (ZTypeMap.Is<InvalidOperationException>(type))
    {
      code = Codes.InvalidOperation;
    }
    else if (ZTypeMap.Is<OperationCanceledException>(type))
    {
      code = Codes.OperationCanceled;
    }
    else if (ZTypeMap.Is<TimeoutException>(type))
    {
      code = Codes.Timeout;
    }
    else if (ZTypeMap.Is<System.Security.SecurityException>(type))
    {
      code = Codes.Security;
    }
    else if (ZTypeMap.Is<System.IO.IOException>(type))
    {
      code = Codes.IO;
    }
    else if (ZTypeMap.Is<ExternalException>(type))
    {
      externalErrorCode = ((ExternalException)error).ErrorCode;
      if (ZTypeMap.Is<COMException>(type))
      {
        code = Codes.COM;
      }
      else if (ZTypeMap.Is<Win32Exception>(type))
      {
        code = Codes.Win32;
        int errorCode = ((Win32Exception)error).NativeErrorCode;
        if (errorCode != 0)
        {
          externalErrorCode = errorCode;
        }
      }
      else
      {
        code = Codes.External;
      }
    }
    // ReSharper restore PossibleNullReferenceException

    if (ZTypeMap.Is<IBrisariaException>(type))
    {
      code = ((IBrisariaException)error).Code;
      if (ZTypeMap.Is<BrisariaExternalException>(type))
      {
        externalErrorCode = ((BrisariaExternalException)error).ErrorCode;
      }
    }
    else if (code == 0)
    {
      code = Codes.DotNet;
      externalErrorCode = Marshal.GetHRForException(error);
    }

    return code;
  }

  private static Exception Get(int code, string message, int externalErrorCode, string? callStack,
                               IList<Exception>? innerExceptions)
  {
    Exception? innerException = innerExceptions is null or { Count: 0 } ? null : innerExceptions[0];

    return code switch
    {
      Codes.VirtualMachine =>
        new JvmException(message, callStack, innerException),
      Codes.DotNet =>
        new ClrException(message, externalErrorCode, callStack, innerException),
      Codes.External =>
        new ZExternalException(message, externalErrorCode, callStack, innerException),
      Codes.Sys =>
        new SysException(message, externalErrorCode, callStack, innerException),
      Codes.Win32 =>
        innerException != null ?
          new ZWin32Exception(message, externalErrorCode, callStack, innerException) :
          new ZWin32Exception(message, externalErrorCode, callStack),
      Codes.COM =>
        new ZComException(message, externalErrorCode, callStack, innerException),
      Codes.Objective_C =>
        new NsException(message, externalErrorCode, callStack, innerException),
      Codes.Unexpected =>
        new ZException(message, callStack, innerException),
      Codes.Argument =>
        new ZArgumentException(message, callStack, innerException),
      Codes.ArgumentNull =>
        new ZArgumentNullException(message, callStack, innerException),
      Codes.ArgumentOutOfRange =>
        new ZArgumentOutOfRangeException(message, callStack, innerException),
      Codes.InvalidEnumArgument =>
        new ZInvalidEnumArgumentException(message, callStack, innerException),
      Codes.IndexOutOfRange =>
        new ZIndexOutOfRangeException(message, callStack, innerException),
      Codes.Format =>
        new ZFormatException(message, callStack, innerException),
      Codes.OutOfMemory =>
        new ZOutOfMemoryException(message, callStack, innerException),
      Codes.InsufficientMemory =>
        new ZMemoryException(message, callStack, innerException),
      Codes.Arithmetic =>
        new ZArithmeticException(message, callStack, innerException),
      Codes.Overflow =>
        new ZOverflowException(message, callStack, innerException),
      Codes.Operation =>
        new ZOperationException(message, callStack, innerException),
      Codes.NotSupported =>
        new ZNotSupportedException(message, callStack, innerException),
      Codes.NotImplemented =>
        new ZNotImplementedException(message, callStack, innerException),
      Codes.InvalidOperation =>
        new ZInvalidOperationException(message, callStack, innerException),
      Codes.OperationCanceled =>
        new ZOperationCanceledException(message, callStack, innerException),
      Codes.Timeout =>
        new ZTimeoutException(message, callStack, innerException),
      Codes.Security =>
        new ZSecurityException(message, callStack, innerException),
      Codes.IO =>
        new ZIOException(message, callStack, innerException),
      _ =>
        new BrisariaException(code, message, callStack, innerException)
    };
  }

  #endregion
}
