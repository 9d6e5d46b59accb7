/*
 * Turns a string into scrambled bytes and back, with hex-text wrappers for keeping the result as a
 * string. Encrypt writes a length byte and a key byte, then the characters reversed and XORed with
 * a random key, with a random run of filler bytes placed either before or after them. Decrypt
 * reads the two header bytes to learn the length, the key and which side the filler is on.
 */
using System;
using System.Collections;

namespace Alvono.Obretix
{
	public class Encryption
	{
		public Encryption()
		{
		}

		public static byte[] Encrypt(string text)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder(text);
			ArrayList al = new ArrayList();
			Random rd = new Random();
			int nRandomCount = rd.Next(sb.Length + 5);
			byte bEncKey = (byte)rd.Next(256);
			int nLengthXor = sb.Length;
			bool bRandomAtStart = rd.Next(100) < 50;
			if (bRandomAtStart)
				nLengthXor |= 0x80;
			// Bit 7 of the length records whether the filler comes first; e.g. length 2 with
			// filler first gives 0x82, stored as 0x28.
			al.Add((byte)(nLengthXor ^ 0xAA));
			al.Add((byte)(~bEncKey));
			if (bRandomAtStart)
				for (int i = 0; i < nRandomCount; i++)
					al.Add((byte)rd.Next(256));
			for (int i = sb.Length - 1; i >= 0; i--)
				al.Add((byte)(sb[i] ^ bEncKey));
			if (!bRandomAtStart)
				for (int i = 0; i < nRandomCount; i++)
					al.Add((byte)rd.Next(256));
			byte[] ba = new byte[al.Count];
			al.CopyTo(ba);
			return ba;
		}
		public static string Decrypt(byte[] source)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			if (source.Length < 2)
				return "";
			byte bLength = (byte)(source[0] ^ 0xAA);
			int nStart;
			bool bRandomAtStart = ((bLength & 0x80) != 0);
			bLength = (byte)(bLength & 0x7F);
			byte bEncKey = (byte)~source[1];
			if (bRandomAtStart)
				nStart = source.Length - 1;
			else
				nStart = bLength + 1;
			for (int i = nStart; i > 0 && sb.Length < bLength; i--)
				sb.Append(System.Convert.ToChar(source[i] ^ bEncKey));
			return sb.ToString();
		}

		public static string DecryptHex(string Text)
		{
			return Decrypt(Obretix.Utility.HexString.Decode(Text));
		}
		public static string EncryptHex(string text)
		{
			return Obretix.Utility.HexString.Encode(Encrypt(text));
		}
	}
}
