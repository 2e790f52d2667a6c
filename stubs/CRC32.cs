// Stand-in for gfoidl.HashFunktionen.CRC32 (Günther Foidl's CRC-32 class), which no registry serves here.
// CRC-32 of a string's UTF-8 bytes, handed on to System.IO.Hashing.Crc32. GetHash gives it as an int
// (keychain record OIDs), CRC32OfString as 8 hex digits.
using System;
using System.IO.Hashing;
using System.Text;

namespace gfoidl.HashFunktionen
{
	public class CRC32
	{
		public static int GetHash(string s)
		{
			return (int)Crc32.HashToUInt32(Encoding.UTF8.GetBytes(s));
		}

		public static string CRC32OfString(string s)
		{
			return ((uint)GetHash(s)).ToString("X8");
		}
	}
}
