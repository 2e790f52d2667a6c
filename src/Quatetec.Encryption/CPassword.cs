using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Quatetec.Encryption;

using Galvira.Util;


namespace Quatetec.Encryption
{
    public class CPassword
    {
        protected byte[] m_password = null;
        public byte[] salt { get; set; }
        public int rounds { get; set; }

        public CPassword()
        {
            rounds = EncryptionLayer.ROUNDS;
            // Defaults only. Both are public and may be replaced before Assign, which reads them.
            salt = Encoding.UTF8.GetBytes("_QUATETEC");
        }

        //  Pass the AES checksum password
        public void Assign(byte[] pwbytes)
        {
            //  Convert the UTF-8 bytes to a string
            string pw = Encoding.UTF8.GetString(pwbytes);
            Assign(pw);
        }

        //  Pass the AES key password
        public void Assign(string password)
        {
            // An empty password gives an empty key, without salt or hashing.
            if (password.Length == 0) //sofortrückgabe wenn kein passwort vorhanden
            {
                m_password = Encoding.UTF8.GetBytes("");
                return;
            }
            byte[] pwbytes = Encoding.UTF8.GetBytes(password);

            //to make it harder for a dictionary attack, append the password with a long salt.
            pwbytes = Combine(pwbytes, salt);

            int len = pwbytes.Length;
           
            //v2.0: compute a SHA-256 hash over the concatenated password to deter dictionary attacks
            SHA256 aCrypto =  SHA256Managed.Create(); 

            // With rounds 0, the salted UTF-8 bytes are used unhashed. Otherwise there are rounds
            // SHA-256 passes in total: with rounds 3, one pass over the salted bytes and two over
            // the first KEY_SIZE_BYTES of the previous digest.
            if (rounds != 0)
            {
                pwbytes = aCrypto.ComputeHash(pwbytes, 0, len);

                //  it is important to reduce the verification keys to the same
                //  workload as the actual key.
                for (int i = 1; i < rounds; i++)
                    pwbytes = aCrypto.ComputeHash(pwbytes, 0, EncryptionLayer.KEY_SIZE_BYTES);
            }
      
            m_password = pwbytes;
          
        }

        //  Acquire the (derived) AES password.
        public byte[] GetDerivedPassword()
        {
            return m_password;
        }

        public static byte[] Combine(byte[] first, byte[] second)
        {
            byte[] combined = new byte[first.Length + second.Length];

            Buffer.BlockCopy(first,0, combined,0, first.Length);
            Buffer.BlockCopy(second,0, combined, first.Length, second.Length);

            return combined;
        }
    }
}
