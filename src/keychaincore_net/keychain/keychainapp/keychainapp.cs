/*
 * Runs scripted console scenarios against the keychain and encrypted-container classes. Each
 * static method builds its own Keychain, EncryptedContainer or CPassword and prints the results.
 * Keychain scenarios follow a set order: Create, then Name and Path, then SetPassword, then
 * AttachEntry and field writes, with CloseEntry or Close last. Container readers call Create, set
 * Path, then Prefetch before SetPassword, Open and GetData; writers skip Prefetch and end with
 * Close. The static Keychain.LanguageCode is the only class-level setting the scenarios touch;
 * nothing else carries over between methods.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Quatetec.Encryption;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace Quatetec.Encryption
{
    /// <summary>
    /// Holds only static scenario methods and the entry point, and keeps no fields of its own.
    /// </summary>
    public class KeychainApp
    {
        /// <summary>
        /// Builds an entry that is never attached to a keychain and prints the JSON that
        /// JsonConvert.SerializeObject produces for it, including its standard and custom fields.
        /// </summary>
        public static void Test_JSON()
        {
            Keychain.GenericEntry entry = new Keychain.GenericEntry(Keychain.GenericEntry.EntryType.Password)
            {
                Title = "Amazon",
            };

            entry.SetData("username", "user@mail.example");
            entry.SetData("password", "123abc098");
            entry.SetData("url", "https://www.amazon.de/");
            entry.SetUserData("SomeKey", "SomeValue");

            string json = JsonConvert.SerializeObject(entry);
            Console.WriteLine(json);
        }

        public static void Test_JSON2()
        {
            Keychain keychain = new Keychain();

            // LanguageCode is static, so setting it changes the value seen by every Keychain in
            // the process, not just this instance.
            Keychain.LanguageCode = "de";
            keychain.Create();
            keychain.Name = "My new Keychain";
            keychain.SetPassword("hotzplotz");

            Keychain.PasswordEntry entry = new Keychain.PasswordEntry();
            entry.Title = "eBay";
            // The entry is attached before its fields are filled, so SetData, SetUserData and
            // Close all run on an entry that already belongs to the keychain.
            keychain.AttachEntry(entry);
            entry.SetData("username", "buyer@mail.example");
            entry.SetData("password", "geldbesitzer");
            entry.SetData("Note", "Hier meine eBay Daten.");
            entry.SetData("url", "https://www.ebay.com/");
            entry.SetUserData("Irgendein Key", "My custom value");
            entry.Close();

            // entry2 gets no title and no data; it is attached and opened with false, and whatever
            // GetData returns for "password" is printed.
            Keychain.PasswordEntry entry2 = new Keychain.PasswordEntry();
            keychain.AttachEntry(entry2);
            entry2.Open(false);
            Console.WriteLine(entry2.GetData("password", ""));
        }

        /// <summary>
        /// Uses the same setup as Test_JSON2, but fills the attached entry without closing it and
        /// reads both values straight back from the still-open entry.
        /// </summary>
        public static void Test_JSON3()
        {
            Keychain keychain = new Keychain();

            Keychain.LanguageCode = "de";
            keychain.Create();
            keychain.Name = "My new keychain";
            keychain.SetPassword("hotzplotz");

            Keychain.PasswordEntry entry2 = new Keychain.PasswordEntry();
            keychain.AttachEntry(entry2);
            entry2.Title = "eBay";
            entry2.SetData("username", "buyer@mail.example");
            entry2.SetData("password", "geldbesitzer");
            Console.WriteLine(entry2.GetData("username", "") + ": " + entry2.GetData("password", ""));
        }

        /// <summary>
        /// Feeds a fixed salt, encoded as UTF-8 bytes, and a round count of 1000 into CPassword.
        /// Assign and GetDerivedPassword are then called, and the derived bytes are printed.
        /// </summary>
        public static void Test_CPassword()
        {

            CPassword pwd = new CPassword();

            string salt = "57364n05";
            pwd.salt = Encoding.UTF8.GetBytes(salt);
            pwd.rounds = 1000;

            string spwd = "ruckedigu!&§%$";
            pwd.Assign(spwd);

            // BitConverter.ToString yields dash-separated uppercase pairs, so bytes {0x0A, 0xFF}
            // become "0A-FF", and removing the dashes prints "0AFF".
            string derived = BitConverter.ToString(pwd.GetDerivedPassword()).Replace("-", string.Empty);
            Console.WriteLine("Derived password: " + derived);
        }

        /// <summary>
        /// Sets name, folder and password on a fresh keychain without calling Open, then prints the
        /// bool returned by CheckPassword.
        /// </summary>
        public static void Test_CheckKeychainPassword()
        {

            Keychain keychain = new Keychain();
            
            keychain.Create();
            keychain.Name = "hund";
            keychain.Path = @"C:\Users\ExampleUser\AppData\Roaming\Quatetec";
            keychain.SetPassword("123");

            Console.WriteLine("CheckPassword(): " + keychain.CheckPassword().ToString());
        }

        public static void Test_OpenKeychain()
        {
            Keychain keychain = new Keychain();

            keychain.Create();
            keychain.Name = "My new keychain 5";
            keychain.Path = @"C:\Users\ExampleUser\AppData\Roaming\Quatetec";
            keychain.SetPassword("ruckedigu!&§%$");

            // The result is compared with ErrorCodes.RESULT_PASSWORD_WRONG cast to int. In that
            // case only a message is printed, and the entry listing below runs either way.
            var result = keychain.Open(false, false);
            if (result == (int)ErrorCodes.RESULT_PASSWORD_WRONG)
            {
                Console.WriteLine("Password wrong!");
            }

            // Each dictionary value supplies the Title and Type printed here, and its GetData()
            // result gives the key/value pairs listed by the inner loop.
            Dictionary<string, Keychain.GenericEntry> entries = keychain.GetEntries();
            foreach (var entry in entries)
            { 
                Console.WriteLine("\nEntry: " + entry.Value.Title + " - Type: " + entry.Value.Type);

                Dictionary<string, string> keyvalues = entry.Value.GetData();
                foreach (var keyvalue in keyvalues)
                {
                    // Log the keys and values of the file.
                    Console.WriteLine("\t" + keyvalue.Key + ": " + keyvalue.Value);
                }
            }
        }

        /// <summary>
        /// Differs from Test_OpenKeychain in passing true as Open's first argument and in calling
        /// Open(false) on each entry before its title, type and data are read.
        /// </summary>
        public static void Test_OpenKeychainMeta()
        {

            Keychain keychain = new Keychain();

            keychain.Create();
            keychain.Name = "hund";
            keychain.Path = @"C:\Users\ExampleUser\AppData\Roaming\Quatetec";
            keychain.SetPassword("123");

            var result = keychain.Open(true, false);
            if (result == (int)ErrorCodes.RESULT_PASSWORD_WRONG)
            {
                Console.WriteLine("Password wrong!");
            }

            Dictionary<string, Keychain.GenericEntry> entries = keychain.GetEntries();
            foreach (var entry in entries)
            {
                entry.Value.Open(false);
                Console.WriteLine("\nEntry: " + entry.Value.Title + " - Type: " + entry.Value.Type);

                Dictionary<string, string> keyvalues = entry.Value.GetData();
                foreach (var keyvalue in keyvalues)
                {
                    // Log the keys and values of the file.
                    Console.WriteLine("\t" + keyvalue.Key + ": " + keyvalue.Value);
                }
            }
        }

        /// <summary>
        /// Builds a keychain in the current directory with two entries of different types. Each
        /// entry is attached, filled and handed to CloseEntry, and the keychain's Close comes last.
        /// </summary>
        public static void Test_CreateKeychain()
        {

            Keychain keychain = new Keychain();

            keychain.Create();
            keychain.Name = "My new keychain 4";
            keychain.Path = ".";
            
            keychain.SetPassword("ruckedigu!&§%$");

            Keychain.PasswordEntry entry = new Keychain.PasswordEntry();
            keychain.AttachEntry(entry);
            entry.Title = "eBay";
            entry.SetData("username", "buyer@mail.example");
            entry.SetData("password", "versteigerer");
            entry.SetData("Note", "Hier meine eBay Daten.");
            entry.SetData("url", "https://www.ebay.com/");
            entry.SetUserData("Irgendein Key", "My custom value");
            // The file name is relative, like Path ".", and is passed to AttachFile before
            // CloseEntry.
            entry.AttachFile("test.png");
            keychain.CloseEntry(entry);

            Keychain.BankAccountEntry bankentry = new Keychain.BankAccountEntry();
            keychain.AttachEntry(bankentry);
            bankentry.Title = "Deutsche Bank";
            bankentry.SetData("username", "account@mail.example");
            bankentry.SetData("password", "geldbesitzer");
            bankentry.SetData("PIN", "1111");
            bankentry.SetData("IBAN", "CH1234567890123456789012");
            bankentry.SetData("BIC", "CHUBSSECRET");
            bankentry.SetData("Note", "Alle meine Münzen");
            bankentry.SetData("url", "https://www.deutsche-bank.de/");
            bankentry.SetUserData("Supergeheime TAN 1", "123456");
            bankentry.SetUserData("Supergeheime TAN 2", "654321");
            keychain.CloseEntry(bankentry);

            keychain.Close();
            // Reads from entry after keychain.Close() has run, and prints the "username" field on
            // both sides of the colon.
            Console.WriteLine(entry.GetData("username", "") + ": " + entry.GetData("username", ""));
        }

        /// <summary>
        /// Writes a keychain with one entry and closes it, checks the password, and reopens it. It
        /// then changes the password to "123" and prints a failure message if the follow-up
        /// CheckPassword returns false.
        /// </summary>
        public static void Test_ChangeKeychainPassword()
        {
            Keychain keychain = new Keychain();

            keychain.Create();
            keychain.Name = "My new keychain 5";

            keychain.Path = @"C:\Users\ExampleUser\AppData\Roaming\Quatetec";
            keychain.SetPassword("ruckedigu!&§%$");

            Keychain.PasswordEntry entry = new Keychain.PasswordEntry();
            keychain.AttachEntry(entry);
            entry.Title = "eBay";
            entry.SetData("username", "buyer@mail.example");
            entry.SetData("password", "versteigerer");
            entry.SetData("note", "Hier meine eBay Daten.");
            entry.SetData("url", "https://www.ebay.com/");
            entry.SetUserData("Irgendein Key", "My custom value");
            keychain.CloseEntry(entry);
            keychain.Close();

            Console.WriteLine("Check keychain password result: " + keychain.CheckPassword().ToString());
            // The result of this Open is not checked before ChangePassword is called.
            keychain.Open(false, false);
            Console.WriteLine("Change keychain password result: " + keychain.ChangePassword("123").ToString());
            if (keychain.CheckPassword() == false)
            {
                Console.WriteLine("Change keychain password failed.");
            }
        }

        /// <summary>
        /// Opens a keychain by name, path and password and fetches an entry by title with GetEntry.
        /// It appends text to the entry's Note field and closes the entry before the keychain.
        /// </summary>
        public static void Test_ModifyKeychain()
        {
            Keychain keychain = new Keychain();

            keychain.Create();
            keychain.Path = ".";
            keychain.Name = "My new keychain 3";
            keychain.SetPassword("ruckedigu!&§%$");
            keychain.Open(false, false);
            Keychain.GenericEntry entry = keychain.GetEntry("eBay");
            entry.SetData("Note", entry.GetData("Note", "") + " - Und einige Ergänzungen");
            entry.Close();
            keychain.Close();
        }

        /// <summary>
        /// Round-trips a UTF-8 string through a container file and returns 1 when the decoded text
        /// equals the original, 0 otherwise.
        /// </summary>
        public static int Test_Encrypt_Decrypt_File()
        {
            // Original String for comparison
            string originalData = "Test_Encrypt_Decrypt_File: We will encrypt all the things!";

            EncryptedContainer ec = new EncryptedContainer();
            ec.Create();

            ec.Path = "test_sharp.enc";
            ec.SetPassword("ruckedigu");

            byte[] originalBytesData = Encoding.UTF8.GetBytes(originalData);
            ec.SetData(originalBytesData, originalBytesData.Length);
            ec.Close();
            // Reset lets the same object serve the read pass; Path and password are set again
            // after it, and Prefetch precedes SetPassword as in the other readers.
            ec.Reset();

            ec.Path = "test_sharp.enc";
            ec.Prefetch();
            ec.SetPassword("ruckedigu");
            ec.Open();
            byte[] outputBytesData = ec.GetData();
            string decryptedData = Encoding.UTF8.GetString(outputBytesData);

            if (originalData == decryptedData)
                return 1;

            return 0;
        }

        /// <summary>
        /// Reads a container file with the standard read order and decodes its bytes as UTF-8.
        /// </summary>
        public static int Test_Decrypt_CPP_Encrypted_File()
        {
            EncryptedContainer ec = new EncryptedContainer();
            ec.Create();

            ec.Path = "test_cpp.enc";
            ec.Prefetch();
            ec.SetPassword("ruckedigu");
            ec.Open();
            byte[] plainData = ec.GetData();
            String decryptedData = Encoding.UTF8.GetString(plainData);
            // Trims the decoded string to GetRealDataSize() characters; Substring throws
            // ArgumentOutOfRangeException if that number exceeds the string's length.
            decryptedData = decryptedData.Substring(0, ec.GetRealDataSize());
            return 0;
        }

        /// <summary>
        /// Reads from the fixed file "test_img2.enc"; the path argument is only where the decrypted
        /// bytes are written.
        /// </summary>
        public static int Test_Decrypt_Encrypt_Large_File(String path)
        {
            EncryptedContainer ec = new EncryptedContainer();
            ec.Create();
            ec.Path = "test_img2.enc";
            ec.Prefetch();
            byte[] bpwd = Encoding.UTF8.GetBytes("ruckedigu!&§%$");
            // Uses the byte-array SetPassword overload with false, not the string overload; the
            // password bytes are its UTF-8 encoding.
            ec.SetPassword(bpwd, false);
            ec.Open();
            byte[] plainData = ec.GetData();

            // File.WriteAllBytes creates the file at path or overwrites an existing one.
            File.WriteAllBytes(path, plainData);
            return 0;
        }

        /// <summary>
        /// Loads the whole file into memory and writes it to a container named after the source
        /// plus ".enc". For example, notes.txt becomes notes.txt.enc, and the source file is not
        /// deleted here.
        /// </summary>
        public static void EncryptFile(String path, String spassword)
        {
            // File.ReadAllBytes throws if the file is missing, before any container is created.
            byte[] data = File.ReadAllBytes(path);

            EncryptedContainer ec = new EncryptedContainer();
            ec.Create();
            ec.Path = path + ".enc";
            byte[] bpwd = Encoding.UTF8.GetBytes(spassword);
            ec.SetPassword(bpwd, false);
            // Passing data.Length hands over every byte read; Close is the last call on the
            // container.
            ec.SetData(data, data.Length);
            ec.Close();
        }

        /// <summary>
        /// Follows the read order Create, Path, Prefetch, SetPassword, Open, GetData. The decrypted
        /// bytes are kept only in a local variable and are not written out.
        /// </summary>
        public static void DecryptFile(String path, String spassword)
        {
            EncryptedContainer ec = new EncryptedContainer();
            ec.Create();

            ec.Path = path;
            ec.Prefetch();
            byte[] bpwd = Encoding.UTF8.GetBytes(spassword);
            ec.SetPassword(bpwd, false);
            ec.Open();
            byte[] plainData = ec.GetData();
        }

        /// <summary>
        /// Runs only Test_OpenKeychain; the finally block ensures Log.Write runs even when that
        /// scenario throws.
        /// </summary>
        public static void Main(string[] args)
        {
            try
            {
                Test_OpenKeychain();
            }
            finally
            {
                Log.Write();
            }
        }
    }
}
