using System;

namespace Quatetec.Encryption
{
	/// <summary>
	/// only for reading unencrypted container data
	/// </summary>
	public struct ENCRYPTED_CONTAINER_HEADER
	{
		public byte[] magic;
		public Int32 flags;
		public Int32 headersize;
		public Int32 realdatasize;
		public Int32 rounds;
		public byte[] salt;
		public byte[] iv;
		public byte[] verifier;
		public byte[] keydeviceguid;
	}
}
