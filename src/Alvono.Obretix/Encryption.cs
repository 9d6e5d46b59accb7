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
			byte key1 = (byte)(source[0] ^ 0xAA);
			int totalstart;
			bool bok = ((key1 & 0x80) != 0);
			key1 = (byte)(key1 & 0x7F);
			byte key2 = (byte)~source[1];
			if (bok)
				totalstart = source.Length - 1;
			else
				totalstart = key1 + 1;
			for (int i = totalstart; i > 0 && sb.Length < key1; i--)
				sb.Append(System.Convert.ToChar(source[i] ^ key2));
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
