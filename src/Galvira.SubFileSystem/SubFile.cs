using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Medo.Security.Cryptography;

namespace Galvira.SubFileSystem
{
	public enum SubFileResult
	{
		Ok,
		PasswordIncorrect,
		FileNotFound,
		InvalidFile,
		NotOpen,
	}

	public enum SubFileCloseResult
	{
		Clean,
		Dirty,
	}

	[Flags]
	public enum SubFileSecurityFlags
	{
		None = 0,
		Password = 0x01,
	}

	public enum SubFileCipher
	{
		Rijndael256Sha256 = 1,
	}

	[Flags]
	public enum SubDirEntryFlags
	{
		None = 0,
		Encrypted = 0x01,
	}

	/// <summary>
	/// SubFile - one file holding named streams. Encrypted streams use AES-256 with a key derived
	/// from the password by PBKDF2-HMAC-SHA256 over a random salt; a verifier tells a wrong password.
	/// Streams live in memory from Open() until Close() writes the file back.
	/// </summary>
	public class SubFile
	{
		private static readonly byte[] MAGIC = Encoding.ASCII.GetBytes("SUBF");
		private const int VERSION = 1;
		private const int ITERATIONS = 10000;

		private string m_sFilePath;
		private Guid m_tFileGuid;
		private Guid m_tTypeGuid;
		private SubFileSecurityFlags m_nSecurityFlags;
		private SubFileCipher m_nCipher;
		private byte[] m_vbSalt;
		private byte[] m_vbVerifier;
		private byte[] m_vbKey;
		private List<byte[]> m_vRawEntries;
		private SubDir m_aRootDir;
		internal bool m_fDirty;

		public Guid FileGuid
		{
			get { return m_tFileGuid; }
		}

		public string Filename
		{
			get { return m_sFilePath; }
		}

		public SubFileSecurityFlags SecurityFlags
		{
			get { return m_nSecurityFlags; }
		}

		public SubDir RootDir
		{
			get { return m_aRootDir; }
		}

		/// <summary>
		/// Reads the file's header; no password needed.
		/// </summary>
		public SubFileResult Select(string sFilePath)
		{
			if (!File.Exists(sFilePath))
				return SubFileResult.FileNotFound;

			m_sFilePath = sFilePath;
			try
			{
				using (BinaryReader aReader = new BinaryReader(File.OpenRead(sFilePath)))
				{
					if (!aReader.ReadBytes(MAGIC.Length).SequenceEqual(MAGIC) || aReader.ReadInt32() != VERSION)
						return SubFileResult.InvalidFile;
					m_tFileGuid = new Guid(aReader.ReadBytes(16));
					m_tTypeGuid = new Guid(aReader.ReadBytes(16));
					m_nSecurityFlags = (SubFileSecurityFlags)aReader.ReadInt32();
					m_nCipher = (SubFileCipher)aReader.ReadInt32();
					m_vbSalt = aReader.ReadBytes(32);
					m_vbVerifier = aReader.ReadBytes(32);
					int nCount = aReader.ReadInt32();
					m_vRawEntries = new List<byte[]>();
					for (int i = 0; i < nCount; i++)
						m_vRawEntries.Add(aReader.ReadBytes(aReader.ReadInt32()));
				}
			}
			catch (EndOfStreamException)
			{
				return SubFileResult.InvalidFile;
			}
			return SubFileResult.Ok;
		}

		/// <summary>
		/// Checks the password and reads every stream.
		/// </summary>
		public SubFileResult Open(string sPassword)
		{
			byte[] vbKey = _DeriveKey(sPassword, m_vbSalt);
			if (!_Verifier(vbKey).SequenceEqual(m_vbVerifier))
				return SubFileResult.PasswordIncorrect;

			m_vbKey = vbKey;
			m_aRootDir = new SubDir(this);
			foreach (byte[] vbRaw in m_vRawEntries)
			{
				using (BinaryReader aReader = new BinaryReader(new MemoryStream(vbRaw)))
				{
					string sName = aReader.ReadString();
					SubDirEntryFlags nFlags = (SubDirEntryFlags)aReader.ReadInt32();
					byte[] vbData = aReader.ReadBytes(aReader.ReadInt32());
					SubDirEntry aEntry = m_aRootDir.CreateEntry(sName, nFlags);
					aEntry.m_vbData = (nFlags & SubDirEntryFlags.Encrypted) != 0 ? _Crypt(vbData, false) : vbData;
				}
			}
			m_fDirty = false;
			return SubFileResult.Ok;
		}

		public SubFileResult Create(string sFilePath, int nBlockSize, string sPassword, int nFlags, Guid tTypeGuid, int nReserved, SubFileCipher nCipher)
		{
			m_sFilePath = sFilePath;
			m_tFileGuid = Guid.NewGuid();
			m_tTypeGuid = tTypeGuid;
			m_nCipher = nCipher;
			m_aRootDir = new SubDir(this);
			_SetPassword(sPassword);
			_Write();
			return SubFileResult.Ok;
		}

		public SubFileResult ChangePassword(string sNewPassword, int nFlags, int nReserved)
		{
			if (m_aRootDir == null)
				return SubFileResult.NotOpen;

			_SetPassword(sNewPassword);
			m_fDirty = true;
			return SubFileResult.Ok;
		}

		/// <summary>
		/// Writes the file back when a stream or the password changed.
		/// </summary>
		public SubFileCloseResult Close()
		{
			bool fDirty = m_aRootDir != null && m_fDirty;
			if (fDirty)
				_Write();
			m_aRootDir = null;
			m_vbKey = null;
			return fDirty ? SubFileCloseResult.Dirty : SubFileCloseResult.Clean;
		}

		private void _SetPassword(string sPassword)
		{
			m_vbSalt = new byte[32];
			using (RandomNumberGenerator aRandom = RandomNumberGenerator.Create())
				aRandom.GetBytes(m_vbSalt);
			m_vbKey = _DeriveKey(sPassword, m_vbSalt);
			m_vbVerifier = _Verifier(m_vbKey);
			m_nSecurityFlags = SubFileSecurityFlags.Password;
		}

		private static byte[] _DeriveKey(string sPassword, byte[] vbSalt)
		{
			using (HMACSHA256 aHmac = new HMACSHA256())
				return new Pbkdf2(aHmac, Encoding.UTF8.GetBytes(sPassword), vbSalt, ITERATIONS).GetBytes(32);
		}

		private static byte[] _Verifier(byte[] vbKey)
		{
			using (HMACSHA256 aHmac = new HMACSHA256(vbKey))
				return aHmac.ComputeHash(MAGIC);
		}

		private byte[] _Crypt(byte[] vbData, bool fEncrypt)
		{
			using (Aes aAes = Aes.Create())
			{
				aAes.Key = m_vbKey;
				if (fEncrypt)
				{
					aAes.GenerateIV();
					using (ICryptoTransform aTransform = aAes.CreateEncryptor())
						return aAes.IV.Concat(aTransform.TransformFinalBlock(vbData, 0, vbData.Length)).ToArray();
				}
				aAes.IV = vbData.Take(16).ToArray();
				using (ICryptoTransform aTransform = aAes.CreateDecryptor())
					return aTransform.TransformFinalBlock(vbData, 16, vbData.Length - 16);
			}
		}

		private void _Write()
		{
			using (BinaryWriter aWriter = new BinaryWriter(File.Create(m_sFilePath)))
			{
				aWriter.Write(MAGIC);
				aWriter.Write(VERSION);
				aWriter.Write(m_tFileGuid.ToByteArray());
				aWriter.Write(m_tTypeGuid.ToByteArray());
				aWriter.Write((int)m_nSecurityFlags);
				aWriter.Write((int)m_nCipher);
				aWriter.Write(m_vbSalt);
				aWriter.Write(m_vbVerifier);
				aWriter.Write(m_aRootDir.Entries.Count);
				foreach (SubDirEntry aEntry in m_aRootDir.Entries.Values)
				{
					MemoryStream aRaw = new MemoryStream();
					using (BinaryWriter aEntryWriter = new BinaryWriter(aRaw))
					{
						byte[] vbData = (aEntry.Flags & SubDirEntryFlags.Encrypted) != 0 ? _Crypt(aEntry.m_vbData, true) : aEntry.m_vbData;
						aEntryWriter.Write(aEntry.Name);
						aEntryWriter.Write((int)aEntry.Flags);
						aEntryWriter.Write(vbData.Length);
						aEntryWriter.Write(vbData);
					}
					byte[] vbRaw = aRaw.ToArray();
					aWriter.Write(vbRaw.Length);
					aWriter.Write(vbRaw);
				}
			}
			m_fDirty = false;
		}
	}

	/// <summary>
	/// SubDir - the named streams of a SubFile.
	/// </summary>
	public class SubDir
	{
		private SubFile m_aFile;
		internal Dictionary<string, SubDirEntry> Entries = new Dictionary<string, SubDirEntry>();

		internal SubDir(SubFile aFile)
		{
			m_aFile = aFile;
		}

		/// <summary>
		/// The stream sName, null when there is none.
		/// </summary>
		public SubDirEntry GetEntry(string sName)
		{
			SubDirEntry aEntry;
			return Entries.TryGetValue(sName, out aEntry) ? aEntry : null;
		}

		public SubDirEntry CreateEntry(string sName, SubDirEntryFlags nFlags)
		{
			SubDirEntry aEntry = new SubDirEntry(m_aFile, sName, nFlags);
			Entries[sName] = aEntry;
			m_aFile.m_fDirty = true;
			return aEntry;
		}

		/// <summary>
		/// Deletes the stream sName; throws when there is none.
		/// </summary>
		public void DeleteEntry(string sName)
		{
			if (!Entries.Remove(sName))
				throw new FileNotFoundException("No such stream.", sName);
			m_aFile.m_fDirty = true;
		}
	}

	/// <summary>
	/// SubDirEntry - one named stream.
	/// </summary>
	public class SubDirEntry
	{
		private SubFile m_aFile;
		internal byte[] m_vbData = new byte[0];

		internal SubDirEntry(SubFile aFile, string sName, SubDirEntryFlags nFlags)
		{
			m_aFile = aFile;
			Name = sName;
			Flags = nFlags;
		}

		public string Name { get; private set; }

		public SubDirEntryFlags Flags { get; private set; }

		public Stream OpenRead()
		{
			return new MemoryStream(m_vbData, false);
		}

		/// <summary>
		/// A stream that replaces the content when it is closed.
		/// </summary>
		public Stream OpenWrite()
		{
			return new EntryWriteStream(this);
		}

		private class EntryWriteStream : MemoryStream
		{
			private SubDirEntry m_aEntry;

			public EntryWriteStream(SubDirEntry aEntry)
			{
				m_aEntry = aEntry;
			}

			protected override void Dispose(bool fDisposing)
			{
				if (m_aEntry != null)
				{
					m_aEntry.m_vbData = ToArray();
					m_aEntry.m_aFile.m_fDirty = true;
					m_aEntry = null;
				}
				base.Dispose(fDisposing);
			}
		}
	}
}
