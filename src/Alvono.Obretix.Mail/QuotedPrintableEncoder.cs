/*
 * Converts characters to quoted-printable bytes as a System.Text.Encoder. An '=' or any code of
 * 128 or more becomes an equals sign plus two hex digits, and everything else passes through as
 * one byte. GetByteCount predicts exactly what GetBytes writes, and neither keeps state between
 * calls, so flush has no effect.
 */
using System.Text;

namespace Alvono.Obretix.Mail {

	public class QuotedPrintableEncoder : System.Text.Encoder {
		#region Constructor

		public QuotedPrintableEncoder() {
		}

		#endregion

		#region Functions

		protected bool NeedsEncoding(byte code) {
			return (code == System.Convert.ToByte('=')) || (code >= 128);
		}

		public override int GetByteCount(char[] chars, int startCharIndex, int count, bool flush) {
			int charIndex = startCharIndex;
			int len = 0;
			for (int i = 0; i < count; i++) {
				// Convert.ToByte throws OverflowException for a char above 255, so only input in
				// the one-byte range is accepted.
				byte code = System.Convert.ToByte(chars[charIndex]);
				if (NeedsEncoding(code)) {
					len = len + 3;
				}
				else {
					len = len + 1;
				}
				charIndex = charIndex + 1;
			}
			return len;
		}

		public override int GetBytes(char[] chars, int startCharIndex, int count, byte[] bytes, int startByteIndex, bool flush) {
			int charIndex = startCharIndex;
			int byteIndex = startByteIndex;
			int len = 0;
			StringBuilder encoded = new StringBuilder(3);

			for (int i = 0; i < count; i++) {
				byte code = System.Convert.ToByte(chars[charIndex]);
				if (NeedsEncoding(code)) {
					encoded.Length = 0;
					// Hex digits come out uppercase and always number two, because only 61 and 128
					// to 255 reach here: '=' becomes "=3D" and 233 becomes "=E9".
					encoded.AppendFormat("={0}", System.Convert.ToString(code, 16).ToUpper());
					for (int j = 0; j < encoded.Length; j++) {
						bytes[byteIndex] = (byte)encoded[j];
						byteIndex = byteIndex + 1;
						len = len + 1;
					}
				}
				else {
					bytes[byteIndex] = code;
					byteIndex = byteIndex + 1;
					len = len + 1;
				}
				charIndex = charIndex + 1;
			}
			return len;
		}

		#endregion
	}
}
