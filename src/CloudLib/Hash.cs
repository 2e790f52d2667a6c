/*
 * Computes a RIPEMD-160 digest incrementally: callers feed bytes through HashCore or HashByte, and
 * HashFinal pads the message and returns the 20-byte result. Incoming bytes are packed
 * little-endian into a sixteen-word buffer. Each time 64 bytes have gathered, _ProcessBuf
 * compresses the buffer and _ClearBuf empties it. The compression runs two independent lines of
 * five rounds, built from step helpers such as FF and JJJ, and folds both lines into the five
 * chaining variables. Nothing resets those variables, so one instance digests one message, and
 * HashFinal is called once, after all data.
 */
using System;
using System.Security.Cryptography;

namespace Galvira.Util
{
	/// <summary>
	/// An implementation of RACE Integrity Primitives Evaluation Message Digest (RIPEMD-160)
	/// algorithm.
	/// </summary>
	public class Hash
	{
		// Digest size in bytes
		private const int DIGESTSIZE = 20;

		// 512 bits per block = 64 bytes
		private const int BLOCKSIZE = 64;

		// Chaining variables of the digest
		private uint m_nMD0;
		private uint m_nMD1;
		private uint m_nMD2;
		private uint m_nMD3;
		private uint m_nMD4;

		// The buffer for input data. Buffer size is decided by ripemd
		private uint[] m_vnBuf = new uint[16];

		// Buffer fill gauge
		private int m_nBufGauge;

		// Total bytes hashed
		private long m_nTotalBytes;

		/// <summary>
		/// Loads the fixed initial chaining values; the buffer, gauge and byte count start at zero
		/// by default.
		/// </summary>
		public Hash()
		{
			// Initialization of variables (as defined by algorithm specs).
			m_nMD0 = 0x67452301;
			m_nMD1 = 0xefcdab89;
			m_nMD2 = 0x98badcfe;
			m_nMD3 = 0x10325476;
			m_nMD4 = 0xc3d2e1f0;
		}

		/// <summary>
		/// Feeds the span through HashByte one byte at a time, so block boundaries need not line up
		/// with the caller's chunks; bounds are not checked up front, and an index past the array
		/// end throws only after the earlier bytes were hashed.
		/// </summary>
		public void HashCore(byte[] vbData, int nOffset, int nLength)
		{
			while (nLength > 0)
			{
				HashByte(vbData[nOffset++]);
				--nLength;
			}
		}

		/// <summary>
		/// Hashes the whole array; a null array throws when its Length is read.
		/// </summary>
		public void HashCore(byte[] vbData)
		{
			HashCore(vbData, 0, vbData.Length);
		}

		public void HashByte(byte b)
		{
			// Places byte number m_nBufGauge into word gauge/4 at bit 8*(gauge%4), so each word
			// fills from its low end; for example gauge 5 goes into word 1, shifted left by 8. The
			// OR relies on the buffer having been zeroed by _ClearBuf.
			m_vnBuf[m_nBufGauge / 4] |= ((uint)b) << (8 * (m_nBufGauge % 4));
			m_nBufGauge++;
			// Counts every byte fed in, including the padding bytes that HashFinal adds, which is
			// why HashFinal reads the total before padding.
			m_nTotalBytes++;
			// A full 64-byte block is compressed at once, so the gauge stays below 64 between
			// calls.
			if (m_nBufGauge == BLOCKSIZE)
			{
				_ProcessBuf();
				_ClearBuf();
			}
		}

		/// <summary>
		/// Completes hash computation and returns byte array that represents hash code
		/// </summary>
		/// <returns>Byte array value of hash code</returns>
		public byte[] HashFinal()
		{
			// Perform message padding (the procedure is described in the specs):
			// 1. Append bit "1" to the end of the messagess
			// 2. Append "0" until message length == 512*n + 448
			// 3. Lowest 64 bits represent length of original message(mod 2^64). 
			//    Length is appended to the messagess in little-endian order
			long l = m_nTotalBytes * 8;
			// The bit length was taken before this padding byte, because HashByte increments the
			// total; a 3-byte message gives l = 24.
			HashByte(0x80);
			// Words 14 and 15 (bytes 56 to 63) must hold the length, so if the 0x80 byte landed
			// there, that block is compressed first and the length goes into a fresh one. A
			// 56-byte message leaves the gauge at 57 and needs two blocks, while a 55-byte message
			// leaves it at 56 and fits in one. If the 0x80 filled the block, HashByte already
			// compressed and cleared it and the gauge is 0.
			if (m_nBufGauge > 56)
			{
				_ProcessBuf();
				_ClearBuf();
			}
			// The 64-bit bit count is stored low word first, matching the little-endian byte
			// packing.
			m_vnBuf[14] = (uint)(l & 0xffffffff);
			m_vnBuf[15] = (uint)(l >> 32);
			// After this last compression the chaining variables hold the digest, which is emitted
			// lowest byte first for each word, from m_nMD0 to m_nMD4.
			_ProcessBuf();

			// Return RIPEMD-160 digest as an array
			return new byte[]
				{
				(byte)(m_nMD0 & 0x000000ff), (byte)((m_nMD0 & 0x0000ff00) >> 8),
				(byte)((m_nMD0 & 0x00ff0000) >> 16), (byte)((m_nMD0 & 0xff000000) >> 24),
				(byte)(m_nMD1 & 0x000000ff), (byte)((m_nMD1 & 0x0000ff00) >> 8),
				(byte)((m_nMD1 & 0x00ff0000) >> 16), (byte)((m_nMD1 & 0xff000000) >> 24),
				(byte)(m_nMD2 & 0x000000ff), (byte)((m_nMD2 & 0x0000ff00) >> 8),
				(byte)((m_nMD2 & 0x00ff0000) >> 16), (byte)((m_nMD2 & 0xff000000) >> 24),
				(byte)(m_nMD3 & 0x000000ff), (byte)((m_nMD3 & 0x0000ff00) >> 8),
				(byte)((m_nMD3 & 0x00ff0000) >> 16), (byte)((m_nMD3 & 0xff000000) >> 24),
				(byte)(m_nMD4 & 0x000000ff), (byte)((m_nMD4 & 0x0000ff00) >> 8),
				(byte)((m_nMD4 & 0x00ff0000) >> 16), (byte)((m_nMD4 & 0xff000000) >> 24)
			};
		}

		// Clears the buffer
		private void _ClearBuf()
		{
			// Zeroing is required because HashByte ORs bytes into the words rather than assigning
			// them.
			Array.Clear(m_vnBuf, 0, 16);
			m_nBufGauge = 0;
		}

		// Main computation is done in this function
		private void _ProcessBuf()
		{
			// The left line a to e and the parallel line aa to ee start from the same chaining
			// values and read the same sixteen words, but in different orders, with different
			// round functions and shift amounts.
			uint a = m_nMD0;
			uint b = m_nMD1;
			uint c = m_nMD2;
			uint d = m_nMD3;
			uint e = m_nMD4;
			uint aa = m_nMD0;
			uint bb = m_nMD1;
			uint cc = m_nMD2;
			uint dd = m_nMD3;
			uint ee = m_nMD4;

			/* Round 1 */
			FF(ref a, b, ref c, d, e, m_vnBuf[0], 11);
			// Each step updates one variable and rotates the variable two places after it by 10.
			// The roles shift by one variable per step, so the call pattern repeats every five
			// steps.
			FF(ref e, a, ref b, c, d, m_vnBuf[1], 14);
			FF(ref d, e, ref a, b, c, m_vnBuf[2], 15);
			FF(ref c, d, ref e, a, b, m_vnBuf[3], 12);
			FF(ref b, c, ref d, e, a, m_vnBuf[4], 5);
			FF(ref a, b, ref c, d, e, m_vnBuf[5], 8);
			FF(ref e, a, ref b, c, d, m_vnBuf[6], 7);
			FF(ref d, e, ref a, b, c, m_vnBuf[7], 9);
			FF(ref c, d, ref e, a, b, m_vnBuf[8], 11);
			FF(ref b, c, ref d, e, a, m_vnBuf[9], 13);
			FF(ref a, b, ref c, d, e, m_vnBuf[10], 14);
			FF(ref e, a, ref b, c, d, m_vnBuf[11], 15);
			FF(ref d, e, ref a, b, c, m_vnBuf[12], 6);
			FF(ref c, d, ref e, a, b, m_vnBuf[13], 7);
			FF(ref b, c, ref d, e, a, m_vnBuf[14], 9);
			FF(ref a, b, ref c, d, e, m_vnBuf[15], 8);

			/* Round 2 */
			GG(ref e, a, ref b, c, d, m_vnBuf[7], 7);
			// Words are read in a permuted order here; every round in both lines reads each of the
			// sixteen words exactly once.
			GG(ref d, e, ref a, b, c, m_vnBuf[4], 6);
			GG(ref c, d, ref e, a, b, m_vnBuf[13], 8);
			GG(ref b, c, ref d, e, a, m_vnBuf[1], 13);
			GG(ref a, b, ref c, d, e, m_vnBuf[10], 11);
			GG(ref e, a, ref b, c, d, m_vnBuf[6], 9);
			GG(ref d, e, ref a, b, c, m_vnBuf[15], 7);
			GG(ref c, d, ref e, a, b, m_vnBuf[3], 15);
			GG(ref b, c, ref d, e, a, m_vnBuf[12], 7);
			GG(ref a, b, ref c, d, e, m_vnBuf[0], 12);
			GG(ref e, a, ref b, c, d, m_vnBuf[9], 15);
			GG(ref d, e, ref a, b, c, m_vnBuf[5], 9);
			GG(ref c, d, ref e, a, b, m_vnBuf[2], 11);
			GG(ref b, c, ref d, e, a, m_vnBuf[14], 7);
			GG(ref a, b, ref c, d, e, m_vnBuf[11], 13);
			GG(ref e, a, ref b, c, d, m_vnBuf[8], 12);

			/* Round 3 */
			HH(ref d, e, ref a, b, c, m_vnBuf[3], 11);
			HH(ref c, d, ref e, a, b, m_vnBuf[10], 13);
			HH(ref b, c, ref d, e, a, m_vnBuf[14], 6);
			HH(ref a, b, ref c, d, e, m_vnBuf[4], 7);
			HH(ref e, a, ref b, c, d, m_vnBuf[9], 14);
			HH(ref d, e, ref a, b, c, m_vnBuf[15], 9);
			HH(ref c, d, ref e, a, b, m_vnBuf[8], 13);
			HH(ref b, c, ref d, e, a, m_vnBuf[1], 15);
			HH(ref a, b, ref c, d, e, m_vnBuf[2], 14);
			HH(ref e, a, ref b, c, d, m_vnBuf[7], 8);
			HH(ref d, e, ref a, b, c, m_vnBuf[0], 13);
			HH(ref c, d, ref e, a, b, m_vnBuf[6], 6);
			HH(ref b, c, ref d, e, a, m_vnBuf[13], 5);
			HH(ref a, b, ref c, d, e, m_vnBuf[11], 12);
			HH(ref e, a, ref b, c, d, m_vnBuf[5], 7);
			HH(ref d, e, ref a, b, c, m_vnBuf[12], 5);

			/* Round 4 */
			II(ref c, d, ref e, a, b, m_vnBuf[1], 11);
			II(ref b, c, ref d, e, a, m_vnBuf[9], 12);
			II(ref a, b, ref c, d, e, m_vnBuf[11], 14);
			II(ref e, a, ref b, c, d, m_vnBuf[10], 15);
			II(ref d, e, ref a, b, c, m_vnBuf[0], 14);
			II(ref c, d, ref e, a, b, m_vnBuf[8], 15);
			II(ref b, c, ref d, e, a, m_vnBuf[12], 9);
			II(ref a, b, ref c, d, e, m_vnBuf[4], 8);
			II(ref e, a, ref b, c, d, m_vnBuf[13], 9);
			II(ref d, e, ref a, b, c, m_vnBuf[3], 14);
			II(ref c, d, ref e, a, b, m_vnBuf[7], 5);
			II(ref b, c, ref d, e, a, m_vnBuf[15], 6);
			II(ref a, b, ref c, d, e, m_vnBuf[14], 8);
			II(ref e, a, ref b, c, d, m_vnBuf[5], 6);
			II(ref d, e, ref a, b, c, m_vnBuf[6], 5);
			II(ref c, d, ref e, a, b, m_vnBuf[2], 12);

			/* Round 5 */
			JJ(ref b, c, ref d, e, a, m_vnBuf[4], 9);
			JJ(ref a, b, ref c, d, e, m_vnBuf[0], 15);
			JJ(ref e, a, ref b, c, d, m_vnBuf[5], 5);
			JJ(ref d, e, ref a, b, c, m_vnBuf[9], 11);
			JJ(ref c, d, ref e, a, b, m_vnBuf[7], 6);
			JJ(ref b, c, ref d, e, a, m_vnBuf[12], 8);
			JJ(ref a, b, ref c, d, e, m_vnBuf[2], 13);
			JJ(ref e, a, ref b, c, d, m_vnBuf[10], 12);
			JJ(ref d, e, ref a, b, c, m_vnBuf[14], 5);
			JJ(ref c, d, ref e, a, b, m_vnBuf[1], 12);
			JJ(ref b, c, ref d, e, a, m_vnBuf[3], 13);
			JJ(ref a, b, ref c, d, e, m_vnBuf[8], 14);
			JJ(ref e, a, ref b, c, d, m_vnBuf[11], 11);
			JJ(ref d, e, ref a, b, c, m_vnBuf[6], 8);
			JJ(ref c, d, ref e, a, b, m_vnBuf[15], 5);
			JJ(ref b, c, ref d, e, a, m_vnBuf[13], 6);

			/* Parallel round 1 */
			JJJ(ref aa, bb, ref cc, dd, ee, m_vnBuf[5], 8);
			// The parallel line applies the round functions in reverse order, J first and F last,
			// each with its own additive constant.
			JJJ(ref ee, aa, ref bb, cc, dd, m_vnBuf[14], 9);
			JJJ(ref dd, ee, ref aa, bb, cc, m_vnBuf[7], 9);
			JJJ(ref cc, dd, ref ee, aa, bb, m_vnBuf[0], 11);
			JJJ(ref bb, cc, ref dd, ee, aa, m_vnBuf[9], 13);
			JJJ(ref aa, bb, ref cc, dd, ee, m_vnBuf[2], 15);
			JJJ(ref ee, aa, ref bb, cc, dd, m_vnBuf[11], 15);
			JJJ(ref dd, ee, ref aa, bb, cc, m_vnBuf[4], 5);
			JJJ(ref cc, dd, ref ee, aa, bb, m_vnBuf[13], 7);
			JJJ(ref bb, cc, ref dd, ee, aa, m_vnBuf[6], 7);
			JJJ(ref aa, bb, ref cc, dd, ee, m_vnBuf[15], 8);
			JJJ(ref ee, aa, ref bb, cc, dd, m_vnBuf[8], 11);
			JJJ(ref dd, ee, ref aa, bb, cc, m_vnBuf[1], 14);
			JJJ(ref cc, dd, ref ee, aa, bb, m_vnBuf[10], 14);
			JJJ(ref bb, cc, ref dd, ee, aa, m_vnBuf[3], 12);
			JJJ(ref aa, bb, ref cc, dd, ee, m_vnBuf[12], 6);

			/* Parallel round 2 */
			III(ref ee, aa, ref bb, cc, dd, m_vnBuf[6], 9);
			III(ref dd, ee, ref aa, bb, cc, m_vnBuf[11], 13);
			III(ref cc, dd, ref ee, aa, bb, m_vnBuf[3], 15);
			III(ref bb, cc, ref dd, ee, aa, m_vnBuf[7], 7);
			III(ref aa, bb, ref cc, dd, ee, m_vnBuf[0], 12);
			III(ref ee, aa, ref bb, cc, dd, m_vnBuf[13], 8);
			III(ref dd, ee, ref aa, bb, cc, m_vnBuf[5], 9);
			III(ref cc, dd, ref ee, aa, bb, m_vnBuf[10], 11);
			III(ref bb, cc, ref dd, ee, aa, m_vnBuf[14], 7);
			III(ref aa, bb, ref cc, dd, ee, m_vnBuf[15], 7);
			III(ref ee, aa, ref bb, cc, dd, m_vnBuf[8], 12);
			III(ref dd, ee, ref aa, bb, cc, m_vnBuf[12], 7);
			III(ref cc, dd, ref ee, aa, bb, m_vnBuf[4], 6);
			III(ref bb, cc, ref dd, ee, aa, m_vnBuf[9], 15);
			III(ref aa, bb, ref cc, dd, ee, m_vnBuf[1], 13);
			III(ref ee, aa, ref bb, cc, dd, m_vnBuf[2], 11);

			/* Parallel round 3 */
			HHH(ref dd, ee, ref aa, bb, cc, m_vnBuf[15], 9);
			HHH(ref cc, dd, ref ee, aa, bb, m_vnBuf[5], 7);
			HHH(ref bb, cc, ref dd, ee, aa, m_vnBuf[1], 15);
			HHH(ref aa, bb, ref cc, dd, ee, m_vnBuf[3], 11);
			HHH(ref ee, aa, ref bb, cc, dd, m_vnBuf[7], 8);
			HHH(ref dd, ee, ref aa, bb, cc, m_vnBuf[14], 6);
			HHH(ref cc, dd, ref ee, aa, bb, m_vnBuf[6], 6);
			HHH(ref bb, cc, ref dd, ee, aa, m_vnBuf[9], 14);
			HHH(ref aa, bb, ref cc, dd, ee, m_vnBuf[11], 12);
			HHH(ref ee, aa, ref bb, cc, dd, m_vnBuf[8], 13);
			HHH(ref dd, ee, ref aa, bb, cc, m_vnBuf[12], 5);
			HHH(ref cc, dd, ref ee, aa, bb, m_vnBuf[2], 14);
			HHH(ref bb, cc, ref dd, ee, aa, m_vnBuf[10], 13);
			HHH(ref aa, bb, ref cc, dd, ee, m_vnBuf[0], 13);
			HHH(ref ee, aa, ref bb, cc, dd, m_vnBuf[4], 7);
			HHH(ref dd, ee, ref aa, bb, cc, m_vnBuf[13], 5);

			/* Parallel round 4 */
			GGG(ref cc, dd, ref ee, aa, bb, m_vnBuf[8], 15);
			GGG(ref bb, cc, ref dd, ee, aa, m_vnBuf[6], 5);
			GGG(ref aa, bb, ref cc, dd, ee, m_vnBuf[4], 8);
			GGG(ref ee, aa, ref bb, cc, dd, m_vnBuf[1], 11);
			GGG(ref dd, ee, ref aa, bb, cc, m_vnBuf[3], 14);
			GGG(ref cc, dd, ref ee, aa, bb, m_vnBuf[11], 14);
			GGG(ref bb, cc, ref dd, ee, aa, m_vnBuf[15], 6);
			GGG(ref aa, bb, ref cc, dd, ee, m_vnBuf[0], 14);
			GGG(ref ee, aa, ref bb, cc, dd, m_vnBuf[5], 6);
			GGG(ref dd, ee, ref aa, bb, cc, m_vnBuf[12], 9);
			GGG(ref cc, dd, ref ee, aa, bb, m_vnBuf[2], 12);
			GGG(ref bb, cc, ref dd, ee, aa, m_vnBuf[13], 9);
			GGG(ref aa, bb, ref cc, dd, ee, m_vnBuf[9], 12);
			GGG(ref ee, aa, ref bb, cc, dd, m_vnBuf[7], 5);
			GGG(ref dd, ee, ref aa, bb, cc, m_vnBuf[10], 15);
			GGG(ref cc, dd, ref ee, aa, bb, m_vnBuf[14], 8);

			/* Parallel round 5 */
			FFF(ref bb, cc, ref dd, ee, aa, m_vnBuf[12], 8);
			FFF(ref aa, bb, ref cc, dd, ee, m_vnBuf[15], 5);
			FFF(ref ee, aa, ref bb, cc, dd, m_vnBuf[10], 12);
			FFF(ref dd, ee, ref aa, bb, cc, m_vnBuf[4], 9);
			FFF(ref cc, dd, ref ee, aa, bb, m_vnBuf[1], 12);
			FFF(ref bb, cc, ref dd, ee, aa, m_vnBuf[5], 5);
			FFF(ref aa, bb, ref cc, dd, ee, m_vnBuf[8], 14);
			FFF(ref ee, aa, ref bb, cc, dd, m_vnBuf[7], 6);
			FFF(ref dd, ee, ref aa, bb, cc, m_vnBuf[6], 8);
			FFF(ref cc, dd, ref ee, aa, bb, m_vnBuf[2], 13);
			FFF(ref bb, cc, ref dd, ee, aa, m_vnBuf[13], 6);
			FFF(ref aa, bb, ref cc, dd, ee, m_vnBuf[14], 5);
			FFF(ref ee, aa, ref bb, cc, dd, m_vnBuf[0], 15);
			FFF(ref dd, ee, ref aa, bb, cc, m_vnBuf[3], 13);
			FFF(ref cc, dd, ref ee, aa, bb, m_vnBuf[9], 11);
			FFF(ref bb, cc, ref dd, ee, aa, m_vnBuf[11], 11);

			// Combine both lines into the chaining variables
			dd += c + m_nMD1;
			// The sum for the new m_nMD0 was built in dd above because it needs the old m_nMD1,
			// which is overwritten here; m_nMD0 itself is assigned last because the m_nMD4 line
			// still reads its old value.
			m_nMD1 = m_nMD2 + d + ee;
			m_nMD2 = m_nMD3 + e + aa;
			m_nMD3 = m_nMD4 + a + bb;
			m_nMD4 = m_nMD0 + b + cc;
			m_nMD0 = dd;
		}

		/// <summary>
		/// Rotates x left by n bits; every caller passes n from 5 to 15, so both shift counts stay
		/// within 1 to 31.
		/// </summary>
		private static uint ROL(uint x, int n)
		{
			return (((x) << (n)) 
				| ((x) >> (32 - (n))));
		}

		/*
		  The following functions are described in details in RIPEMD (RACE
		  Integrity Primitives Evaluation) Message Digest specifications.

		  The following round functions are in a direct correspondence:
		  f1 - F
		  f2 - G
		  f3 - H
		  f4 - I
		  f5 - J
		*/
		#region RIPEMD-160 functions

		private static uint F(uint x, uint y, uint z)
		{
			// Bitwise XOR of all three inputs, used in the first left round and the last parallel
			// round.
			return x ^ y ^ z;
		}

		private static uint G(uint x, uint y, uint z)
		{
			// Takes y's bits where x is 1 and z's bits where x is 0.
			return (x & y) | (~x & z);
		}

		private static uint H(uint x, uint y, uint z)
		{
			return (x | ~y) ^ z;
		}

		private static uint I(uint x, uint y, uint z)
		{
			// Takes x's bits where z is 1 and y's bits where z is 0.
			return (x & z) | (y & ~z);
		}

		private static uint J(uint x, uint y, uint z)
		{
			return x ^ (y | ~z);
		}

		/// <summary>
		/// All ten step helpers share this shape: add the round function of b, c and d plus the
		/// message word to a, rotate by s, add e, then rotate c left by 10. Only a and c are passed
		/// by ref because only they change. FF and FFF add no constant, and each of the others adds
		/// its own.
		/// </summary>
		private static void FF(ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s)
		{
			a += F(b, c, d) + x;
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}

		private static void GG(ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s)
		{
			a += G(b, c, d) + x + 0x5a827999U;
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}

		private static void HH(ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s)
		{
			a += H(b, c, d) + x + 0x6ed9eba1U;
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}

		private static void II(ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s)
		{
			a += I(b, c, d) + x + 0x8f1bbcdcU;
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}

		private static void JJ(ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s)
		{
			a += J(b, c, d) + x + 0xa953fd4eU;
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}

		private static void FFF(ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s)
		{
			a += F(b, c, d) + x;
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}

		private static void GGG(ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s)
		{
			a += G(b, c, d) + x + 0x7a6d76e9U;
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}

		private static void HHH(ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s)
		{
			a += H(b, c, d) + x + 0x6d703ef3U;
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}

		private static void III(ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s)
		{
			a += I(b, c, d) + x + 0x5c4dd124U;
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}

		private static void JJJ(ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s)
		{
			a += J(b, c, d) + x + 0x50a28be6U;
			a = ROL(a, s) + e;
			c = ROL(c, 10);
		}
			#endregion
	}
}
