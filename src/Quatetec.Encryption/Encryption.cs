/*
 * Keeps a byte array in a password-protected file made of a 132-byte header followed by data
 * encrypted with 256-bit-block Rijndael, under a key derived by PBKDF2 from a password, salt and
 * round count. EncryptionLayer holds the cipher, IV, salt, round count and hash choice, and turns
 * a password into a key. EncryptedContainer owns one layer, fills the header, and reads and writes
 * the file at Path. Create must run before anything that touches the layer; then SetPassword, and
 * either SetData plus Save or Open. Encrypt and Decrypt clear the cipher after each call, so the
 * container derives the key again before every use.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using Medo.Security.Cryptography;

namespace Quatetec.Encryption
{
    /// <summary>
    /// Fields are read and written in this order, taking 4+4+4+4+4+32+32+32+16 = 132 bytes on disk;
    /// EC01 files stop before keydeviceguid, at 116 bytes.
    /// </summary>
    public struct ENCRYPTED_CONTAINER_HEADER
    {
        public byte[]	magic;
        public int		flags;
        public int		headersize;
        /// <summary>
        /// Unpadded plaintext length; the ciphertext on disk is this rounded up to a multiple of
        /// 32.
        /// </summary>
        public int		realdatasize;
        public int		rounds;
        public byte[]	salt;
        public byte[]	iv;
        /// <summary>
        /// SHA-256 of the first min(realdatasize, 256) plaintext bytes, so a password can be
        /// checked without decrypting the whole file.
        /// </summary>
        public byte[]	verifier;
        public byte[]	keydeviceguid;
    };

    public class EncryptionLayer
    {
		/// <summary>
		/// Round count put into new headers; existing files carry their own count, which ReadHeader
		/// applies.
		/// </summary>
		public static int ROUNDS = 1000;
		public static int ROUNDS_ENTRY = 50;
        // Block size=Initialization Vector size
        public static int BLOCK_SIZE = 256;
        /// <summary>
        /// 256 bits is 32 bytes, the same as KEY_SIZE_BYTES and the length of the IV and salt.
        /// </summary>
        public static int KEY_SIZE = 256;
        public static int KEY_SIZE_BYTES = 32;

        byte[] m_iv;
        byte[] m_salt;
		int m_rounds;
		/// <summary>
		/// Shared by SetPassword (key), GenerateIV/SetIV (IV), Encrypt and Decrypt.
		/// </summary>
		RijndaelManaged m_enc;
		bool m_bUseSha256;

        public EncryptionLayer()
        {
			m_rounds = ROUNDS;
            m_enc = new RijndaelManaged();
            m_enc.BlockSize = BLOCK_SIZE;
            m_enc.KeySize = KEY_SIZE;
            // Zero padding is not removed on decryption, so the true length has to be kept apart
            // (realdatasize) and passed to Decrypt.
            m_enc.Padding = PaddingMode.Zeros;
            // Use SHA256 as default.
            m_bUseSha256 = true;
        }

        /// <summary>
        /// Also resets the hash to SHA-256 and draws a fresh random IV and salt, so the key must be
        /// derived again with the salt that is wanted.
        /// </summary>
        public void Init()
        {
            m_enc.BlockSize = BLOCK_SIZE;
            m_enc.KeySize = KEY_SIZE;
            m_enc.Padding = PaddingMode.Zeros;
            m_bUseSha256 = true;
            GenerateIV();
            GenerateSalt();
        }

        public void Reset()
        {
            Init();
        }

        public void ResetEncryption()
        {
            m_enc.Clear();
        }

        public void GenerateSalt()
        {
            RNGCryptoServiceProvider rr = new RNGCryptoServiceProvider();
            m_salt = new byte[32];
            rr.GetBytes(m_salt);
        }
        
        public void GenerateIV()
        {
            RNGCryptoServiceProvider rr = new RNGCryptoServiceProvider();
            // 32 bytes because the block size is 256 bits; the cipher rejects an IV of another
            // length.
            m_iv = new byte[32];
            rr.GetBytes(m_iv);
            m_enc.IV = m_iv;
        }

        /// <summary>
        /// Takes effect only at the next SetPassword.
        /// </summary>
        public void SetSalt(byte[] salt)
        {
            m_salt = salt;
        }
        public byte[] GetSalt()
        {
            return m_salt;
        }
        public void SetIV(byte[] iv)
        {
            m_iv = iv;
            m_enc.IV = m_iv;
        }
        public byte[] GetIV()
        {
            return m_iv;
        }
        public void SetRounds(int rounds)
        {
            m_rounds = rounds;
        }
        public int GetRounds()
        {
            return m_rounds;
        }

        /// <summary>
        /// Rfc2898DeriveBytes uses HMAC-SHA1; the choice holds until Init runs again.
        /// </summary>
        public void UseSha1()
        {
            m_bUseSha256 = false;
        }
		/// <summary>
		/// Set the password to use for encryption.
		/// </summary>
		/// <param name="password">The string password to convert to the hash.</param>
		public void SetPassword(String password)
		{
			// Both branches give a 32-byte key, but from the same password, salt and rounds they
			// give different keys, so a file must be read with the hash it was written with.
			if (m_bUseSha256)
			{
				// UTF-8 here matches the Rfc2898DeriveBytes string constructor, so a string and
				// its UTF-8 bytes yield the same key in both overloads.
				byte[] PasswordBuffer = UTF8Encoding.UTF8.GetBytes(password);

				using (HMACSHA256 hmac = new HMACSHA256())
				{
					Pbkdf2 pdb = new Pbkdf2(hmac, PasswordBuffer, m_salt, m_rounds);
					m_enc.Key = pdb.GetBytes(KEY_SIZE_BYTES);
				}
			}
			else
			{
				Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(password, m_salt, m_rounds);
				m_enc.Key = pdb.GetBytes(m_enc.KeySize / 8);
			}
		}
		/// <summary>
		/// password as bytes
		/// </summary>
		public void SetPassword(byte[] password)
		{
            if (m_bUseSha256)
            {
				using (HMACSHA256 hmac = new HMACSHA256())
				{
					Pbkdf2 pdb = new Pbkdf2(hmac, password, m_salt, m_rounds);
					m_enc.Key = pdb.GetBytes(KEY_SIZE_BYTES);
				}
            }
            else
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(password, m_salt, m_rounds);
                m_enc.Key = pdb.GetBytes(m_enc.KeySize / 8);
            }
		}

		/// <summary>
		/// Output length is len rounded up to a multiple of 32; for example len 40 gives 64 bytes.
		/// </summary>
		public byte[] Encrypt(byte[] data, int len)
        {
            byte[] encrypted = null;

			try{
				ICryptoTransform encryptor = m_enc.CreateEncryptor(m_enc.Key, m_enc.IV);
                using (MemoryStream ms = new MemoryStream())
                {
				using (CryptoStream cryptoStream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
				{
					using (BinaryWriter bw = new BinaryWriter(cryptoStream))
					{
						bw.Write(data,0, len);
					}
					// Read after the writer is disposed, which flushes the final padded block;
					// MemoryStream.ToArray still works on a closed stream.
					encrypted = ms.ToArray();
				}
                }
			}			
			finally
			{
				// Runs even when encryption throws, so every call leaves the cipher without a
				// usable key and IV until SetPassword and SetIV are called again.
				if (m_enc != null)
					m_enc.Clear();
			}

            return encrypted;
        }

       /// <summary>
       /// Padding past size is dropped; for example 64 bytes of ciphertext with size 40 give 40
       /// bytes.
       /// </summary>
       public byte[] Decrypt(byte[] crypt, int size)
        {
            byte[] plain = new byte[size];
            try{
                using (MemoryStream ms = new MemoryStream(crypt))
                {
                ICryptoTransform decryptor = m_enc.CreateDecryptor(m_enc.Key, m_enc.IV);
                using (CryptoStream cryptoStream = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                {
                    using (BinaryReader br = new BinaryReader(cryptoStream))
                    {
                        // ReadBytes replaces the array made above and returns fewer bytes if the
                        // stream ends early.
                        plain = br.ReadBytes(size);
                    }
                }
                }
            }
			finally
			{
				if (m_enc != null)
					m_enc.Clear();
			}

            return plain;
        }
	}

    /// <summary>
    /// Holds one file's header, plaintext, ciphertext and password, with the header's IV and salt
    /// as the source that is copied into the layer before each key derivation.
    /// </summary>
    public class EncryptedContainer
    {
        EncryptionLayer m_el;
        ENCRYPTED_CONTAINER_HEADER m_header;
        byte[] m_data;
        byte[] m_crypt;
        byte[] m_chunk;
        /// <summary>
        /// Kept in memory so the key can be derived again after each Encrypt or Decrypt clears it.
        /// </summary>
        byte[] m_password;
        string m_path;
        int m_paddedsize;

        /// <summary>
        /// The layer is not made here; Create or Test_Cipher must run before the Rounds setter,
        /// ReadHeader or SetPassword.
        /// </summary>
        public EncryptedContainer()
        {
            m_header = new ENCRYPTED_CONTAINER_HEADER();

            m_header.magic = Encoding.UTF8.GetBytes("EC03");

            m_header.rounds = EncryptionLayer.ROUNDS;
        }

        public int Create()
        {
            m_el = new EncryptionLayer();
            m_el.Init();

            m_header.magic = Encoding.UTF8.GetBytes("EC03");

            m_header.flags = 0;
			// 132 is the full header size that WriteHeader writes.
			m_header.headersize = 132;
			m_header.rounds = EncryptionLayer.ROUNDS;
			m_header.iv = m_el.GetIV();
            m_header.salt = m_el.GetSalt();
            // Both start as zeros; SetData computes the real verifier.
            m_header.verifier = new byte[32];
            m_header.keydeviceguid = new byte[16];

            m_header.realdatasize = 0;
            m_paddedsize = 0;

            return 0;
        }

        /// <summary>
        /// The layer gets a new random IV and salt, but the header keeps its old ones; SetPassword
        /// copies the header values back.
        /// </summary>
        public void Reset()
        {
            if (m_data != null && m_data.Length != 0) Array.Clear(m_data, 0, m_data.Length);
            if (m_crypt != null && m_crypt.Length != 0) Array.Clear(m_crypt, 0, m_crypt.Length);
            if (m_chunk != null && m_chunk.Length != 0) Array.Clear(m_chunk, 0, m_chunk.Length);

			m_header.realdatasize = 0;
            m_paddedsize = 0;
            m_el.Reset();
        }

        public int FixSize(int originalsize)
        {
            // Rounds up to the 32-byte block: 0 gives 0, 1 gives 32, 32 gives 32 and 33 gives 64.
            return ((originalsize + 31) / 32) * 32;
        }

		public int Rounds
		{
			get
			{
				return m_header.rounds;
			}

			set
			{
				m_header.rounds = value;
				// The new count is used at the next SetPassword.
				m_el.SetRounds(m_header.rounds);
			}
		}

		public byte[] Salt
        {
            get
            {
                return m_header.salt;
            }

            // Changes only the header; the layer takes it up at the next container SetPassword.
            set
            {
                m_header.salt = value;
            }
        }

        /// <summary>
        /// Reads the fields in the order WriteHeader writes them and throws on any short read.
        /// Rounds, salt and IV go into the layer as they arrive, and if a password is stored the
        /// key is derived again at the end, so a following Decrypt works.
        /// </summary>
        public int ReadHeader(Stream s)
        {
            // Read header
			byte[] magicBytes = new byte[4];
			if (s.Read (magicBytes, 0, magicBytes.Length) != magicBytes.Length) {
				throw new SystemException ("Stream did not contain properly formatted byte array");
			}
			m_header.magic = magicBytes;
			byte[] flagBytes = new byte[4];
			if (s.Read (flagBytes, 0, flagBytes.Length) != flagBytes.Length) {
				throw new SystemException ("Stream did not contain properly formatted byte array");
			}
			m_header.flags = BitConverter.ToInt32 (flagBytes, 0);
			byte[] headerBytes = new byte[4];
			if (s.Read (headerBytes, 0, headerBytes.Length) != headerBytes.Length) {
				throw new SystemException ("Stream did not contain properly formatted byte array");
			}
			m_header.headersize = BitConverter.ToInt32 (headerBytes, 0);
			byte[] realBytes = new byte[4];
			if (s.Read (realBytes, 0, realBytes.Length) != realBytes.Length) {
				throw new SystemException ("Stream did not contain properly formatted byte array");
			}
			m_header.realdatasize = BitConverter.ToInt32 (realBytes, 0);
			byte[] roundsBytes = new byte[4];
			if (s.Read (roundsBytes, 0, roundsBytes.Length) != roundsBytes.Length) {
				throw new SystemException ("Stream did not contain properly formatted byte array");
			}
			m_header.rounds = BitConverter.ToInt32 (roundsBytes, 0);
			m_el.SetRounds (m_header.rounds);
			byte[] saltBytes = new byte[32];
			if (s.Read (saltBytes, 0, saltBytes.Length) != saltBytes.Length) {
				throw new SystemException ("Did not read byte array properly");
			}
			m_header.salt = saltBytes;
			m_el.SetSalt (saltBytes);
			byte[] ivBytes = new byte[32];
			if (s.Read (ivBytes, 0, ivBytes.Length) != ivBytes.Length) {
				throw new SystemException ("Did not read byte array properly");
			}
			m_header.iv = ivBytes;
			m_el.SetIV (ivBytes);
			byte[] verifierBytes = new byte[32];
			if (s.Read (verifierBytes, 0, verifierBytes.Length) != verifierBytes.Length) {
				throw new SystemException ("Did not read header properly");
			}
			m_header.verifier = verifierBytes;
			
			// EC01 headers have no GUID; they are relabelled EC02 with a 132-byte size, so they
			// get SHA-1 below and a full header when saved.
			if (m_header.magic.SequenceEqual(Encoding.UTF8.GetBytes("EC01")))
            {
                m_header.magic = Encoding.UTF8.GetBytes("EC02");
                m_header.headersize = 132;
            }
            else
            {
				byte[] keydeviceBytes = new byte[16];
				if (s.Read (keydeviceBytes, 0, keydeviceBytes.Length) != keydeviceBytes.Length) {
					throw new SystemException ("Did not read header properly");
				}
				m_header.keydeviceguid = keydeviceBytes;
            }

            // Use SHA1 by default if it is legacy container type.
            if (m_header.magic.SequenceEqual(Encoding.UTF8.GetBytes("EC02")))
            {
                m_el.UseSha1();
            }
            
			// Needed by ReadVerifierChunk, which checks its read count against it.
			m_paddedsize = FixSize(m_header.realdatasize);

			if (m_password != null && m_password.Length != 0)
			{
				m_el.SetPassword(m_password);
			}

			return 0;
        }

        /// <summary>
        /// Expects the stream to be just past the header, so it must follow ReadHeader on the same
        /// stream.
        /// </summary>
        public int ReadData(Stream s)
        {
            // Read data
            m_paddedsize = FixSize(m_header.realdatasize);
            m_crypt = new byte[m_paddedsize];
            if (s.Read(m_crypt, 0, m_crypt.Length) != m_paddedsize)
            {
                throw new SystemException("Did not read data array properly");
            }

            return 0;
        }

        private int ReadVerifierChunk(Stream s)
        {
            m_chunk = new byte[256];
			// 256 bytes are eight 32-byte blocks. For realdatasize 100 the padded size is 128, so
			// exactly 128 bytes must be read and the rest of the buffer stays zero; any other
			// count throws.
			if (s.Read(m_chunk, 0, m_chunk.Length) != Math.Min(m_paddedsize, 256))
            {
                throw new SystemException("Did not read validator chunk properly");
            }

            return 0;
        }

        /// <summary>
        /// Writes exactly 132 bytes; salt, IV and verifier must hold at least 32 bytes and the GUID
        /// 16, or Write throws.
        /// </summary>
        public int WriteHeader(Stream s)
        {
            // Write header
            s.Write(m_header.magic, 0, 4);
            s.Write(BitConverter.GetBytes(m_header.flags), 0, 4);
            s.Write(BitConverter.GetBytes(m_header.headersize), 0, 4);
            s.Write(BitConverter.GetBytes(m_header.realdatasize), 0, 4);
			s.Write(BitConverter.GetBytes(m_header.rounds), 0, 4);
            s.Write(m_header.salt, 0, 32);
            s.Write(m_header.iv, 0, 32);
            s.Write(m_header.verifier, 0, 32);
            s.Write(m_header.keydeviceguid, 0, 16);
            return 0;
        }

        public int WriteData(Stream s)
        {
			// Write data
			s.Write(m_crypt, 0, m_paddedsize);
            return 0;
        }

        /// <summary>
        /// Zeros the plaintext and the verifier chunk in place; m_crypt and m_password are left as
        /// they are.
        /// </summary>
        public void Clear()
        {
            // Clear crap
            if (m_data != null && m_data.Length != 0)
            {
                for (int i = 0; i < m_data.Length; i++)
                    m_data[i] = 0;
            }

            if (m_chunk != null && m_chunk.Length != 0)
            {
                for (int i = 0; i < m_chunk.Length; i++)
                    m_chunk[i] = 0;
            }
        }

        public string Path
        {
            get
            {
                return m_path;
            }
            set
            {
                m_path = value;
            }
        }
        public int GetPasswordType()
        {
            // Keeps the two lowest flag bits, giving 0 to 3; for example flags 6 gives 2.
            return (m_header.flags & (0x1 | 0x2));
        }
        public void SetPassword(string password)
        {
            // IV and salt come from the header first because the key is derived with the layer's
            // salt.
            m_el.SetIV(m_header.iv);
            m_el.SetSalt(m_header.salt);
            m_el.SetPassword(password);
            // Stored as UTF-8 bytes, which give the same key when Save derives it again through
            // the byte overload.
            m_password = Encoding.UTF8.GetBytes(password);
        }
        public void SetPassword(byte[] password, bool use_cpassword = false)
        {
            m_el.SetIV(m_header.iv);
            m_el.SetSalt(m_header.salt);
			m_el.SetPassword(password);
			m_password = password;
        }

        public void SetData(byte[] data, int len)
        {
            // Keeps a reference to the caller's array. Save later encrypts all of m_data, so
            // realdatasize becomes its full length even when len was smaller.
            m_data = data;
			SHA256 sha256 = SHA256.Create ();
			m_header.verifier = sha256.ComputeHash (m_data, 0,  Math.Min(len, 256));
           
            m_header.realdatasize = len;
            m_paddedsize = FixSize(len);
        }

        public byte[] GetData()
        {
            return m_data;
        }

        public int GetRealDataSize()
        {
            return m_header.realdatasize;
        }

        /// <summary>
        /// Reads only the header, so Rounds, Salt, GetPasswordType and GetRealDataSize show the
        /// file's values before Open; a missing file returns 0 without reading.
        /// </summary>
        public int Prefetch()
        {
            if (File.Exists(m_path))
            {
                using (FileStream fs = new FileStream(m_path, FileMode.Open))
                {
                    ReadHeader(fs);
                }
            }
            return 0;
        }

        public int ChangePassword(byte[] newpassword)
        {
            // If data is already loaded, restore the old password
            if (m_data != null)
            {
                // Puts back the old key, since earlier Encrypt or Decrypt calls left the cipher
                // cleared.
                m_el.Reset();
                m_el.SetIV(m_header.iv);
                m_el.SetSalt(m_header.salt);
                m_el.SetPassword(m_password);
            }

			// Verify old password is correct, otherwise fail
			if (!CheckPassword())
			{
				// Returned when the old password does not match the stored verifier.
				return 711;
			}
			
			// Load the data
			if ((m_data == null) || (m_header.realdatasize == 0))
			{
				Open();
			}
			
			// Reset the content after verification and so on
			m_el.Reset();
			m_header.magic = Encoding.UTF8.GetBytes("EC03");	// Reset derives the new key with SHA256, as EC03 does
			
			// Write new password and resave
			m_header.iv = m_el.GetIV();
			m_el.SetSalt(m_header.salt);
			// Derives the new key with SHA-256, as Reset chose, and replaces m_password, which
			// Save uses.
			SetPassword(newpassword);
			SHA256 sha256 = SHA256.Create ();
			// The plaintext is unchanged but the verifier is computed again; Save then encrypts
			// everything under the new key and IV.
			m_header.verifier = sha256.ComputeHash (m_data, 0, Math.Min(m_data.Length, 256));

			Save();
			return 0;
        }

        /// <summary>
        /// ReadHeader derives the key with the stored password, the first chunk is decrypted to
        /// min(realdatasize, 256) bytes, and their hash is compared with the verifier.
        /// </summary>
        public bool CheckPassword()
        {
            // Decrypt validator square from file header
            byte[] crypt;
            byte[] chunk_hash;
            bool ret = false;
            
            // FileMode.Open throws if the file is missing; Open checks for this before calling.
            using (FileStream fs = new FileStream(m_path, FileMode.Open))
            {
                ReadHeader(fs);
                ReadVerifierChunk(fs);
                crypt = m_el.Decrypt(m_chunk, Math.Min(m_header.realdatasize,256));
            }

            chunk_hash = SHA256CryptoServiceProvider.Create().ComputeHash(crypt);
            if (m_header.verifier.SequenceEqual(chunk_hash))
            {
                ret = true;
            }

            // Recover
            m_el.Reset();
            m_el.SetIV(m_header.iv);
            m_el.SetSalt(m_header.salt);
            m_el.SetPassword(m_password);

            return ret;
        }

        /// <summary>
        /// Reads the file twice: once to check the password, once for header and data.
        /// </summary>
        public int Open()
        {
            if (!File.Exists(m_path))
                return (int)ErrorCodes.RESULT_FILE_NOT_FOUND;
            
            if (!CheckPassword())
            {
                return (int)ErrorCodes.RESULT_PASSWORD_WRONG;
            }

            using (FileStream fs = new FileStream(m_path, FileMode.Open))
            {
                ReadHeader(fs);
                ReadData(fs);
                // Decrypting to realdatasize drops the zero padding.
                m_data = m_el.Decrypt(m_crypt, m_header.realdatasize);
            }

            return 0;
        }

        public int Save()
        {
            // FileMode.Create truncates an existing file before the new header and data are
            // written.
            using (FileStream fs = new FileStream(m_path, FileMode.Create))
            {
                m_header.realdatasize = m_data.Length;
				m_paddedsize = FixSize(m_header.realdatasize);
                SetPassword(m_password);	// Encrypt and Decrypt clear the key and IV after each use
                m_crypt = m_el.Encrypt(m_data, m_data.Length);

                WriteHeader(fs);
				WriteData(fs);
            }

            return 0;
        }

        public int Close()
        {
            // Clear runs only after Save returns; if Save throws, the plaintext is not zeroed.
            int ret = Save();

            Clear();

            return ret;
        }

        /// <summary>
        /// Crypto testing crap
        /// </summary>
        public string Test_Cipher(string text)
        {
            // Replaces the container's layer with a new one under a fixed password.
            m_el = new EncryptionLayer();
            m_el.Init();
            m_el.SetPassword("ruckedigu");

            // Kept so that, after Encrypt clears the cipher, setting them again and deriving the
            // key again reproduces the same key and IV for Decrypt.
            byte[] S_save = m_el.GetSalt();
            byte[] IV_save = m_el.GetIV();

            byte[] plainText = UTF8Encoding.UTF8.GetBytes(text);

            int size = plainText.Length;
            
			byte[] cryptographicText = m_el.Encrypt(plainText, size);

            m_el.SetSalt(S_save);
            m_el.SetIV(IV_save);
            m_el.SetPassword("ruckedigu");

            // The original length drops the zero padding, so the text decodes as it went in.
            byte[] decryptedText = m_el.Decrypt(cryptographicText, size);

            return UTF8Encoding.UTF8.GetString(decryptedText);
		}

    }
}
