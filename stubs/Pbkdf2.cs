// Stand-in for Medo.Security.Cryptography.Pbkdf2 (Josip Medved's PBKDF2 class), which no registry serves here.
// Written from its callers (EncryptionLayer.SetPassword): PBKDF2 as RFC 2898 defines it, over the HMAC it is
// given, keyed with the password. It derives the key of EC03 containers, so it must be bit-exact.
using System;
using System.Security.Cryptography;

namespace Medo.Security.Cryptography
{
	public class Pbkdf2
	{
		private readonly HMAC m_aHmac;
		private readonly byte[] m_vSalt;
		private readonly int m_nIterations;

		public Pbkdf2(HMAC algorithm, byte[] password, byte[] salt, int iterations)
		{
			m_aHmac = algorithm;
			m_aHmac.Key = password;
			m_vSalt = salt;
			m_nIterations = iterations;
		}

		public byte[] GetBytes(int count)
		{
			int nHashSize = m_aHmac.HashSize / 8;
			byte[] vResult = new byte[count];
			for (int nBlock = 1, nOffset = 0; nOffset < count; nBlock++, nOffset += nHashSize)
			{
				byte[] vIndex = BitConverter.GetBytes(nBlock);
				if (BitConverter.IsLittleEndian)
					Array.Reverse(vIndex);
				byte[] vInput = new byte[m_vSalt.Length + 4];
				Buffer.BlockCopy(m_vSalt, 0, vInput, 0, m_vSalt.Length);
				Buffer.BlockCopy(vIndex, 0, vInput, m_vSalt.Length, 4);
				byte[] vU = m_aHmac.ComputeHash(vInput);
				byte[] vT = (byte[])vU.Clone();
				for (int i = 1; i < m_nIterations; i++)
				{
					vU = m_aHmac.ComputeHash(vU);
					for (int j = 0; j < vT.Length; j++)
						vT[j] ^= vU[j];
				}
				Buffer.BlockCopy(vT, 0, vResult, nOffset, Math.Min(nHashSize, count - nOffset));
			}
			return vResult;
		}
	}
}
