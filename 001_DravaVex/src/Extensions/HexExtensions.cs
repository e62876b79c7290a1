using System;
using System.Linq;

namespace DravaVex.Extensions
{
    /// <summary>
    /// Hex text of bytes, upper-case and without separators, as ZAtr and ZCplc print them.
    /// </summary>
    public static class HexExtensions
    {
        #region Public Methods

        public static string ByteArrayToHexString(this byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Takes either case; anything else than pairs of hex digits throws FormatException.
        /// </summary>
        public static byte[] HexStringToByteArray(this string hex)
        {
            if (hex.Length % 2 != 0 || !hex.All(Uri.IsHexDigit))
                throw new FormatException($"'{hex}' is not a hex value");

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        #endregion
    }
}
