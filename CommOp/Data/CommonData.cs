/*
 * Turns a byte array into display text, either decoded as ASCII or as upper-case two-digit hex
 * pairs joined by single spaces.
 */
using System.Text;

namespace CommOp.Data
{
    public enum emViewFormat
    {
        Hex,
        ASCII
    }

    public class CommonData
    {
        /// <summary>
        /// The bytes as hex pairs separated by spaces, or as ASCII text.
        /// </summary>
        public static string GetViewString(byte[] data, emViewFormat format)
        {
            if (format == emViewFormat.ASCII)
            {
                return Encoding.ASCII.GetString(data);
            }

            StringBuilder sb = new StringBuilder();
            foreach (byte b in data)
            {
                // A space goes before every pair but the first, so { 0x01, 0xAB } gives "01 AB"
                // with no trailing space, and an empty array gives an empty string.
                if (sb.Length > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
