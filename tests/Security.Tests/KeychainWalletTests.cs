using System;
using System.IO;
using System.Linq;

using Galvira;
using Galvira.SubFileSystem;
using Galvira.SubWallet.Model;
using Quatetec;
using Quatetec.Encryption;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// A keychain seen as a wallet, as the program joins it: KeychainInfo -> Main -> KeychainWallet.
	/// </summary>
	public class KeychainWalletTests : IDisposable
	{
		private readonly string m_sName = "Wallet_" + Guid.NewGuid().ToString("N");
		private readonly WalletManager m_aManager;
		private readonly KeychainInfo m_aInfo;

		public KeychainWalletTests()
		{
			TestApp.Start().Settings.SetValue("WalletManager_CloudService", "NONE");
			Keychain aKeychain = new Keychain();
			aKeychain.Create();
			aKeychain.Name = m_sName;
			aKeychain.Path = TestApp.Keychains;
			aKeychain.SetPassword("pw");
			AddEntry(aKeychain, new Keychain.PasswordEntry(), "eBay", "username", "buyer@mail.example", "Shopping");
			AddEntry(aKeychain, new Keychain.PasswordEntry(), "Amazon", "username", "user@mail.example", "Shopping");
			AddEntry(aKeychain, new Keychain.BankAccountEntry(), "Deutsche Bank", "IBAN", "CH1234", "Money");
			aKeychain.Close();

			m_aManager = new WalletManager(fnAction => fnAction());
			m_aManager.RefreshWalletList();
			m_aInfo = (KeychainInfo)m_aManager.FindWallet(m_sName + ".spm");
		}

		public void Dispose()
		{
			m_aInfo.Close(false);
		}

		private static void AddEntry(Keychain aKeychain, Keychain.GenericEntry aEntry, string sTitle, string sKey, string sValue, string sCategory)
		{
			aKeychain.AttachEntry(aEntry);
			aEntry.Title = sTitle;
			aEntry.SetData(sKey, sValue);
			aEntry.SetData("category", sCategory);
		}

		private static WalletFolder Folder(Wallet aWallet, string sName)
		{
			return aWallet.RootFolder.GetAllSubFolders(true).Single(a => a.Name == sName);
		}

		[Fact]
		public void W10_KeychainAsWallet_FoldersCategoriesSearchSave()
		{
			Assert.Equal(SubFileResult.PasswordIncorrect, m_aInfo.Open("wrong"));
			Assert.False(Main.IsKeychainOpen());

			Assert.Equal(SubFileResult.Ok, m_aInfo.Open("pw"));
			Assert.True(Main.IsKeychainOpen());
			KeychainWallet aWallet = Assert.IsType<KeychainWallet>(Main.Wallet);
			Assert.Equal(new[] { "Bank Accounts", "Passwords" }, aWallet.RootFolder.GetAllSubFolders(true).Select(a => a.Name).ToArray());

			WalletObject[] vPasswords = Folder(aWallet, "Passwords").GetAllObjects(true);
			Assert.Equal(new[] { "Amazon", "eBay" }, vPasswords.Select(a => a.Name).ToArray());
			WalletPreviewItem aUser = vPasswords[1].GetPreviewItems().Single(a => a.Id == "username");
			Assert.Equal("User name", aUser.Label);
			Assert.Equal("buyer@mail.example", aUser.Value);
			Assert.Equal("CH1234", Folder(aWallet, "Bank Accounts").GetAllObjects(true).Single()["IBAN"]);

			WalletFolder[] vCategories = aWallet.CategoriesFolder.GetAllSubFolders(true);
			Assert.Equal(new[] { "Money", "Shopping" }, vCategories.Select(a => a.Name).ToArray());
			Assert.Equal(new[] { "Amazon", "eBay" }, vCategories[1].GetAllObjects(true).Select(a => a.Name).ToArray());

			WalletLinkObject aLink = aWallet.Search("BUYER@mail").GetAllObjects(false).Cast<WalletLinkObject>().Single();
			WalletObject aFound = aLink.LinkTarget as WalletObject;
			Assert.Equal("eBay", aFound.Name);
			Assert.Equal("eBay", aLink.Name);

			KeychainWalletRecordObject aRecord = (KeychainWalletRecordObject)aFound;
			aRecord["password"] = "changed";
			aRecord.Save();
			Assert.NotEqual(DateTime.MinValue, m_aManager.ModifiedTimes[aRecord.KeychainEntry.FilePath]);

			m_aInfo.Close(false);
			Assert.False(Main.IsKeychainOpen());
			Assert.Equal(SubFileResult.Ok, m_aInfo.Open("pw"));
			Assert.Equal("changed", Folder(Main.Wallet, "Passwords").GetAllObjects(true).Single(a => a.Name == "eBay")["password"]);
		}

		[Fact]
		public void RecordOids_AreTheCrcOfTheGuid_StableAcrossOpens()
		{
			m_aInfo.Open("pw");
			WalletObject aFirst = Folder(Main.Wallet, "Bank Accounts").GetAllObjects(false).Single();
			string sGuid = ((KeychainWalletRecordObject)aFirst).Guid;
			m_aInfo.Close(false);
			m_aInfo.Open("pw");

			Assert.Equal(aFirst.OID, Folder(Main.Wallet, "Bank Accounts").GetAllObjects(false).Single().OID);
			Assert.Equal((int)System.IO.Hashing.Crc32.HashToUInt32(System.Text.Encoding.UTF8.GetBytes(sGuid)), aFirst.OID);
		}
	}
}
