/*
 * Names each family of failure by the ZResult error constant it stands for, so code that raises or
 * classifies errors can pick a code by exception kind rather than by ZResult name.
 */
namespace Brisaria.ComponentModel;

/// <summary>
/// Error codes by the exception family they stand for; the values are those of ZResult.
/// </summary>
internal static class Codes
{
  /// <summary>
  /// Unexpected takes the plain failure code, not one of the specific ones below.
  /// </summary>
  public const int Unexpected = ZResult.ErrorFailed;
  public const int Argument = ZResult.ErrorArgument;
  public const int ArgumentNull = ZResult.ErrorArgumentNull;
  public const int ArgumentOutOfRange = ZResult.ErrorArgumentOutOfRange;
  public const int InvalidEnumArgument = ZResult.ErrorInvalidEnumArgument;
  public const int IndexOutOfRange = ZResult.ErrorIndexOutOfRange;
  public const int Format = ZResult.ErrorFormat;
  public const int InsufficientMemory = ZResult.ErrorMemory;
  public const int OutOfMemory = ZResult.ErrorOutOfMemory;
  public const int Arithmetic = ZResult.ErrorArithmetic;
  public const int Overflow = ZResult.ErrorOverflow;
  public const int Operation = ZResult.ErrorOperation;
  public const int NotSupported = ZResult.ErrorNotSupported;
  public const int NotImplemented = ZResult.ErrorNotImplemented;
  public const int InvalidOperation = ZResult.ErrorInvalidOperation;
  public const int OperationCanceled = ZResult.ErrorOperationCanceled;
  public const int Timeout = ZResult.ErrorTimeout;
  public const int Security = ZResult.ErrorSecurity;
  public const int IO = ZResult.ErrorIO;
  /// <summary>
  /// External and the six constants after it each name a source outside the managed code, each with
  /// its own ZResult code.
  /// </summary>
  public const int External = ZResult.ErrorExternal;
  public const int Sys = ZResult.ErrorExternalSys;
  public const int Win32 = ZResult.ErrorExternalWin32;
  public const int COM = ZResult.ErrorExternalCom;
  public const int VirtualMachine = ZResult.ErrorExternalJvm;
  public const int DotNet = ZResult.ErrorExternalClr;
  public const int Objective_C = ZResult.ErrorExternalNs;
}
