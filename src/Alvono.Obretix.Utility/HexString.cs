using System.Text;

namespace Alvono.Obretix.Utility
{
    /// <summary>
    /// Encodes and decodes strings as hexadecimal
    /// </summary>
    public class HexString
    {
        /// <summary>
        /// Encodes the provided byte array
        /// </summary>
        public static string Encode(byte[] buffer)
        {
            StringBuilder output = new StringBuilder();
            for (int i = 0; i < buffer.Length; i++)
            {
                // "x2" writes each byte as exactly two lowercase digits, so 10 becomes "0a" and
                // Decode can read the text back in fixed pairs.
                output.Append(buffer[i].ToString("x2"));
            }
            return output.ToString();
        }

        /// <summary>
        /// Decodes the provided string into a byte array
        /// </summary>
        public static byte[] Decode(string text)
        {
            // Each output byte takes two characters, so "0aff" yields two bytes. An odd-length
            // string makes the last Substring throw. Non-hex characters make byte.Parse throw.
            byte[] output = new byte[text.Length / 2];
            int j = 0;
            for (int i = 0; i < text.Length; i += 2)
            {
                output[j] = byte.Parse(text.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
                j++;
            }
            return output;
        }
    }
}
