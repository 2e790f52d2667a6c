using System;
using System.Security.Cryptography;

namespace Galvira.Crypto
{
	/// <summary>
	/// SHA-1, with the same shape as Galvira.Util.Hash: HashCore any number of times, then HashFinal.
	/// </summary>
	public class CrySHA1
	{
		private SHA1 m_aSha1 = SHA1.Create();

		public void HashCore(byte[] vbData, int nOffset, int nLength)
		{
			m_aSha1.TransformBlock(vbData, nOffset, nLength, null, 0);
		}

		public byte[] HashFinal()
		{
			m_aSha1.TransformFinalBlock(new byte[0], 0, 0);
			return m_aSha1.Hash;
		}
	}
}
