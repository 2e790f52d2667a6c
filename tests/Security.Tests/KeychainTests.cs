using System;
using System.IO;
using System.Linq;
using System.Text;

using Quatetec.Encryption;
using Xunit;

namespace Security.Tests
{
	public class KeychainTests
	{
		private const string APPFOLDER = @"C:\Users\ExampleUser\AppData\Roaming\Quatetec";
		private const string PASSWORD = "ruckedigu!&§%$";

		private static Keychain NewKeychain(string sFolder, string sName, string sPassword)
		{
			Directory.CreateDirectory(sFolder);
			Keychain aKeychain = new Keychain();
			aKeychain.Create();
			aKeychain.Name = sName;
			aKeychain.Path = sFolder;
			aKeychain.SetPassword(sPassword);
			return aKeychain;
		}

		private static void WriteKeychain(string sFolder, string sName, string sPassword)
		{
			Keychain aKeychain = NewKeychain(sFolder, sName, sPassword);
			Keychain.PasswordEntry aEntry = new Keychain.PasswordEntry();
			aKeychain.AttachEntry(aEntry);
			aEntry.Title = "eBay";
			aEntry.SetData("username", "buyer@mail.example");
			aEntry.SetData("Note", "Hier meine eBay Daten.");
			aKeychain.Close();
		}

		[Fact]
		public void K1_CreateKeychain_WritesEncryptedFiles()
		{
			using (TempFolder aTemp = new TempFolder())
			{
				File.WriteAllBytes("test.png", new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });

				string sOutput = ConsoleOutput.Of(KeychainApp.Test_CreateKeychain);

				Assert.Contains("buyer@mail.example", sOutput);
				Assert.True(File.Exists("My new keychain 4.spm"));
				string[] vsFiles = Directory.GetFiles(".", "My new keychain 4_*");
				Assert.Equal(2, vsFiles.Count(s => s.EndsWith(".spe")));
				Assert.Single(vsFiles, s => s.EndsWith(".bin"));
				foreach (string sFile in vsFiles.Append("My new keychain 4.spm"))
				{
					byte[] vbFile = File.ReadAllBytes(sFile);
					Assert.Equal("EC03", Encoding.ASCII.GetString(vbFile, 0, 4));
					Assert.DoesNotContain("mail.example", Encoding.UTF8.GetString(vbFile));
				}

				Keychain aKeychain = NewKeychain(".", "My new keychain 4", PASSWORD);
				Assert.Equal(0, aKeychain.Open(false, false));
				Keychain.GenericEntry aBank = aKeychain.GetEntry("Deutsche Bank");
				Assert.Equal(Keychain.GenericEntry.EntryType.BankAccount, aBank.Type);
				Assert.Equal("CH1234567890123456789012", aBank.GetData("IBAN", ""));
			}
		}

		[Fact]
		public void K2_Main_ListsEntriesOrSaysPasswordWrong()
		{
			using (TempFolder aTemp = new TempFolder())
			{
				Assert.Equal("", ConsoleOutput.Of(() => KeychainApp.Main(new string[0])));

				WriteKeychain(APPFOLDER, "My new keychain 5", PASSWORD);
				string sOutput = ConsoleOutput.Of(() => KeychainApp.Main(new string[0]));
				Assert.Contains("Entry: eBay - Type: Password", sOutput);
				Assert.Contains("\tusername: buyer@mail.example", sOutput);

				Directory.Delete(APPFOLDER, true);
				WriteKeychain(APPFOLDER, "My new keychain 5", "another one");
				Assert.Equal("Password wrong!", ConsoleOutput.Of(() => KeychainApp.Main(new string[0])).Trim());
			}
		}

		[Fact]
		public void K3_OpenKeychainMeta_ReadsEntriesOnDemand()
		{
			using (TempFolder aTemp = new TempFolder())
			{
				WriteKeychain(APPFOLDER, "hund", "123");

				Keychain aKeychain = NewKeychain(APPFOLDER, "hund", "123");
				Assert.Equal(0, aKeychain.Open(true, false));
				Keychain.GenericEntry aEntry = aKeychain.GetEntry("eBay");
				Assert.Empty(aEntry.GetData());
				aEntry.Open(false);
				Assert.Equal("buyer@mail.example", aEntry.GetData("username", ""));

				string sOutput = ConsoleOutput.Of(KeychainApp.Test_OpenKeychainMeta);
				Assert.Contains("Entry: eBay - Type: Password", sOutput);
				Assert.Contains("\tNote: Hier meine eBay Daten.", sOutput);
			}
		}

		[Fact]
		public void K4_CheckKeychainPassword()
		{
			using (TempFolder aTemp = new TempFolder())
			{
				Assert.Contains("CheckPassword(): False", ConsoleOutput.Of(KeychainApp.Test_CheckKeychainPassword));
				WriteKeychain(APPFOLDER, "hund", "12345");
				Assert.Contains("CheckPassword(): False", ConsoleOutput.Of(KeychainApp.Test_CheckKeychainPassword));
				Directory.Delete(APPFOLDER, true);
				WriteKeychain(APPFOLDER, "hund", "123");
				Assert.Contains("CheckPassword(): True", ConsoleOutput.Of(KeychainApp.Test_CheckKeychainPassword));
			}
		}

		[Fact]
		public void K5_ChangeKeychainPassword_ReencryptsEverything()
		{
			using (TempFolder aTemp = new TempFolder())
			{
				Directory.CreateDirectory(APPFOLDER);
				string sOutput = ConsoleOutput.Of(KeychainApp.Test_ChangeKeychainPassword);
				Assert.Contains("Check keychain password result: True", sOutput);
				Assert.Contains("Change keychain password result: 0", sOutput);
				Assert.DoesNotContain("failed", sOutput);

				Assert.Equal(3, NewKeychain(APPFOLDER, "My new keychain 5", PASSWORD).Open(false, false));
				Keychain aKeychain = NewKeychain(APPFOLDER, "My new keychain 5", "123");
				Assert.Equal(0, aKeychain.Open(false, false));
				Assert.Equal("versteigerer", aKeychain.GetEntry("eBay").GetData("password", ""));
			}
		}

		[Fact]
		public void K5_ChangePassword_AttachmentsStillDecrypt()
		{
			using (TempFolder aTemp = new TempFolder())
			{
				File.WriteAllBytes("a.bin", new byte[] { 1, 2, 3, 4, 5 });
				Keychain aKeychain = NewKeychain(".", "k", "old");
				Keychain.PasswordEntry aEntry = new Keychain.PasswordEntry();
				aKeychain.AttachEntry(aEntry);
				aEntry.AttachFile("a.bin");
				aKeychain.Close();

				Assert.Equal(0, aKeychain.ChangePassword("new"));

				string sAttachment = Path.Combine(".", "k_" + aEntry.GetGuid() + ".bin");
				byte[] vbData;
				Assert.Equal(3, Keychain.ReadFile(sAttachment, Keychain.DeriveKey("old"), out vbData));
				Assert.Equal(0, Keychain.ReadFile(sAttachment, Keychain.DeriveKey("new"), out vbData));
				Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, vbData);
			}
		}

		[Fact]
		public void K6_ModifyKeychain_SavesTheChangedNote()
		{
			using (TempFolder aTemp = new TempFolder())
			{
				WriteKeychain(".", "My new keychain 3", PASSWORD);

				KeychainApp.Test_ModifyKeychain();

				Keychain aKeychain = NewKeychain(".", "My new keychain 3", PASSWORD);
				aKeychain.Open(false, false);
				Assert.Equal("Hier meine eBay Daten. - Und einige Ergänzungen", aKeychain.GetEntry("eBay").Note);
			}
		}

		[Fact]
		public void K7_Json_PrintsTheEntry_InMemoryKeychainsWriteNothing()
		{
			using (TempFolder aTemp = new TempFolder())
			{
				string sJson = ConsoleOutput.Of(KeychainApp.Test_JSON);
				Assert.Contains("\"title\":\"Amazon\"", sJson);
				Assert.Contains("\"type\":\"Password\"", sJson);
				Assert.Contains("\"username\":\"user@mail.example\"", sJson);
				Assert.Contains("\"userdata\":{\"SomeKey\":\"SomeValue\"}", sJson);

				KeychainApp.Test_JSON2();
				Assert.Contains("buyer@mail.example: geldbesitzer", ConsoleOutput.Of(KeychainApp.Test_JSON3));
				Assert.Empty(Directory.GetFileSystemEntries("."));
			}
		}

		[Fact]
		public void K8_EncryptedContainer_RoundTrips()
		{
			using (TempFolder aTemp = new TempFolder())
			{
				Assert.Equal(1, KeychainApp.Test_Encrypt_Decrypt_File());

				byte[] vbLarge = new byte[300000];
				new Random(7).NextBytes(vbLarge);
				File.WriteAllBytes("test_img2", vbLarge);
				KeychainApp.EncryptFile("test_img2", PASSWORD);
				KeychainApp.DecryptFile("test_img2.enc", PASSWORD);
				KeychainApp.Test_Decrypt_Encrypt_Large_File("decrypted");
				Assert.Equal(vbLarge, File.ReadAllBytes("decrypted"));

				File.WriteAllText("test_cpp", "Encrypted elsewhere.");
				KeychainApp.EncryptFile("test_cpp", "ruckedigu");
				Assert.Equal(0, KeychainApp.Test_Decrypt_CPP_Encrypted_File());
			}
		}

		private static EncryptedContainer OpenContainer(string sPath, string sPassword)
		{
			EncryptedContainer ec = new EncryptedContainer();
			ec.Create();
			ec.Path = sPath;
			ec.Prefetch();
			ec.SetPassword(Encoding.UTF8.GetBytes(sPassword), false);
			Assert.Equal(0, ec.Open());
			return ec;
		}

		[Fact]
		public void K8_OpenedContainer_SavesAgain_LegacyContainer_ChangesPassword()
		{
			using (TempFolder aTemp = new TempFolder())
			{
				File.WriteAllText("plain", "Some data.");
				KeychainApp.EncryptFile("plain", "pw");
				OpenContainer("plain.enc", "pw").Close();
				Assert.Equal("Some data.", Encoding.UTF8.GetString(OpenContainer("plain.enc", "pw").GetData()));

				// An EC02 container: its key is derived with SHA-1.
				byte[] vbData = Encoding.UTF8.GetBytes("Legacy data.");
				EncryptionLayer el = new EncryptionLayer();
				el.Init();
				el.UseSha1();
				el.SetPassword(Encoding.UTF8.GetBytes("old"));
				byte[] vbSalt = el.GetSalt();
				byte[] vbIV = el.GetIV();
				byte[] vbCrypt = el.Encrypt(vbData, vbData.Length);
				using (BinaryWriter aWriter = new BinaryWriter(File.Create("legacy.enc")))
				{
					aWriter.Write(Encoding.ASCII.GetBytes("EC02"));
					foreach (int n in new[] { 0, 132, vbData.Length, 1000 })
						aWriter.Write(n);
					aWriter.Write(vbSalt);
					aWriter.Write(vbIV);
					aWriter.Write(System.Security.Cryptography.SHA256.Create().ComputeHash(vbData));
					aWriter.Write(new byte[16]);
					aWriter.Write(vbCrypt);
				}
				EncryptedContainer aLegacy = OpenContainer("legacy.enc", "old");
				Assert.Equal(0, aLegacy.ChangePassword(Encoding.UTF8.GetBytes("new")));
				Assert.Equal("Legacy data.", Encoding.UTF8.GetString(OpenContainer("legacy.enc", "new").GetData()));
			}
		}

		[Fact]
		public void K8_WrongPassword_Gives3_MissingFile_Gives2()
		{
			using (TempFolder aTemp = new TempFolder())
			{
				Assert.Equal(2, NewKeychain(".", "none", "pw").Open(false, false));

				File.WriteAllText("plain", "Some data.");
				KeychainApp.EncryptFile("plain", "right");
				EncryptedContainer ec = new EncryptedContainer();
				ec.Create();
				ec.Path = "plain.enc";
				ec.Prefetch();
				ec.SetPassword(Encoding.UTF8.GetBytes("wrong"), false);
				Assert.False(ec.CheckPassword());
				Assert.Equal(3, ec.Open());
			}
		}

		[Fact]
		public void K9_CPassword_PrintsTheDerivedPassword()
		{
			Assert.Equal("Derived password: A722C31D876EFA42E9C6A47C0C94F3003A50A95DA50661BF8456CDCA6012D25F",
				ConsoleOutput.Of(KeychainApp.Test_CPassword).Trim());
		}
	}
}
