/*
 * Defines the integer result codes shared with the native library and turns failing codes into
 * exceptions. Negative values are failures and the rest are successes, so a single int can carry
 * either an error or a size or count. Check is the usual gate after each native call, while
 * SetLastError does the reverse for managed callbacks that must report an error back to native
 * code.
 */
using System;

namespace Brisaria
{
    public static class ZResult
    {
        public const int Ok = 0;
        /// <summary>
        /// Codes are grouped by hundreds: the round value names a family (-200 argument) and the
        /// values after it name specific cases (-201 argument null).
        /// </summary>
        public const int ErrorFailed = -100;
        public const int ErrorArgument = -200;
        public const int ErrorArgumentNull = -201;
        public const int ErrorArgumentOutOfRange = -202;
        public const int ErrorInvalidEnumArgument = -203;
        public const int ErrorIndexOutOfRange = -204;
        public const int ErrorFormat = -300;
        public const int ErrorMemory = -400;
        public const int ErrorOutOfMemory = -401;
        public const int ErrorArithmetic = -500;
        public const int ErrorOverflow = -501;
        public const int ErrorOperation = -600;
        public const int ErrorNotSupported = -601;
        public const int ErrorNotImplemented = -602;
        public const int ErrorInvalidOperation = -603;
        public const int ErrorOperationCanceled = -604;
        public const int ErrorTimeout = -605;
        public const int ErrorSecurity = -606;
        public const int ErrorIO = -700;
        public const int ErrorExternal = -800;
        public const int ErrorExternalSys = -801;
        public const int ErrorExternalWin32 = -802;
        public const int ErrorExternalCom = -803;
        public const int ErrorExternalJvm = -804;
        public const int ErrorExternalClr = -805;
        public const int ErrorExternalNs = -806;

        public static bool IsSucceeded(int result)
        {
            // Zero and every positive value count as success, which lets native getters return
            // lengths and counts through the result.
            return result >= 0;
        }

        public static bool IsFailed(int result)
        {
            return !IsSucceeded(result);
        }

        /// <summary>
        /// The result comes back unchanged on success, so a caller can write size = Check(call());
        /// a negative result never returns from this method.
        /// </summary>
        public static int Check(int result)
        {
            if (IsFailed(result))
                RaiseError(result);

            return result;
        }

        public static int SetLastError(System.Exception error)
        {
            // Records a managed exception for the native side and returns the code to hand back,
            // as the property-changed callback in ZObject does.
            return ZErrors.SetLast(error);
        }

        public static void SuppressError(Exception error)
        {
            if (error == null)
                throw new ArgumentNullException(nameof(error));

            ZErrors.Suppress(error);
        }

        public static void RaiseError(int error)
        {
            // Only negative codes are accepted; which exception is thrown for a code is decided by
            // ZErrors.GetLast.
            if (error >= 0)
                throw new ArgumentOutOfRangeException(nameof(error), "error is greater than or equal to zero");

            throw ZErrors.GetLast(error);
        }
    }
}
