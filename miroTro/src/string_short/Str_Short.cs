using System;
using System.Text;

namespace string_short
{
    /// <summary>
    /// Conversions between text, bytes and the sbyte arrays that char records hold. Text is UTF-8
    /// with no terminating NUL, so the element count can differ from the string's length.
    /// </summary>
    public class Str_Short
    {
        public static sbyte[] StringToSByte(string str)
        {
            return ByteToSByte(Encoding.UTF8.GetBytes(str));
        }

        /// <summary>
        /// Keeps every element, NULs included.
        /// </summary>
        public static string SByteToString(sbyte[] sbytes)
        {
            return Encoding.UTF8.GetString(SByteToByte(sbytes));
        }

        public static byte[] SByteToByte(sbyte[] sbytes)
        {
            byte[] bytes = new byte[sbytes.Length];
            Buffer.BlockCopy(sbytes, 0, bytes, 0, sbytes.Length);
            return bytes;
        }

        public static sbyte[] ByteToSByte(byte[] bytes)
        {
            sbyte[] sbytes = new sbyte[bytes.Length];
            Buffer.BlockCopy(bytes, 0, sbytes, 0, bytes.Length);
            return sbytes;
        }

        /// <summary>
        /// Each byte as two upper-case hex digits, joined by separator: {0x0A, 0xFF} gives "0A;FF".
        /// </summary>
        public static string BytesToHexString(byte[] bytes, string separator)
        {
            string[] parts = new string[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
                parts[i] = bytes[i].ToString("X2");
            return string.Join(separator, parts);
        }
    }
}
