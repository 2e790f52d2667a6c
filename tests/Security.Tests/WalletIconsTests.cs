using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;

using Galvira;
using Galvira.SubFileSystem;
using Galvira.SubWallet.Model;
using Xunit;

namespace Security.Tests
{
	public class WalletIconsTests
	{
		private readonly string m_sInstall = Path.Combine(TestApp.Root, "Install_" + Guid.NewGuid().ToString("N"));
		private readonly string m_sUserIcons = Path.Combine(TestApp.Root, "UserIcons_" + Guid.NewGuid().ToString("N"));
		private readonly byte[] m_vbIcon;

		public WalletIconsTests()
		{
			Directory.CreateDirectory(m_sInstall);
			Directory.CreateDirectory(m_sUserIcons);
			using (MemoryStream aStream = new MemoryStream())
			{
				using (Bitmap aBitmap = new Bitmap(32, 32))
					Icon.FromHandle(aBitmap.GetHicon()).Save(aStream);
				m_vbIcon = aStream.ToArray();
			}
			using (ZipArchive aLibrary = ZipFile.Open(Path.Combine(m_sInstall, "Extra.subicl"), ZipArchiveMode.Create))
			{
				foreach (string sName in new[] { "Lib1.ico", "Lib2.ico" })
				{
					using (Stream aEntry = aLibrary.CreateEntry(sName).Open())
						aEntry.Write(m_vbIcon, 0, m_vbIcon.Length);
				}
			}
			File.WriteAllBytes(Path.Combine(m_sUserIcons, "Mine.ico"), m_vbIcon);
		}

		[Fact]
		public void W9_StockLibraryAndUserIcons_InTheModelAndTheWallet()
		{
			WalletModel aModel = new WalletModel(m_sInstall, TestApp.AppData, null, m_sUserIcons);
			WalletIcons aIcons = aModel.Icons;

			WalletIconInfoList vIcons = aIcons.GetAllIcons(WalletObjectType.Unknown);
			Assert.Equal(new[] { "Wallet.ico", "Folder.ico", "Table.ico", "Record.ico", "Notes.ico", "Note.ico", "Favorites.ico", "History.ico",
				"Search.ico", "Passwords.ico", "Password.ico", "Lib1.ico", "Lib2.ico", "Mine.ico" }, vIcons.Select(a => a.IconName).ToArray());
			Assert.All(vIcons, a => Assert.Equal(32, a.Icon.Width));
			Assert.True(vIcons.Contains("lib2.ICO"));
			Assert.False(vIcons.Contains("Other.ico"));

			Assert.NotNull(aIcons.GetIcon("Lib2.ico", WalletObjectType.Record));
			Assert.NotSame(aIcons.GetDefaultIcon(WalletObjectType.Record), aIcons.GetIcon("Mine.ico", WalletObjectType.Record));
			Assert.Same(aIcons.GetDefaultIcon(WalletObjectType.Table), aIcons.GetIcon("Unknown.ico", WalletObjectType.Table));

			string sImport = Path.Combine(m_sInstall, "Imported.ico");
			File.WriteAllBytes(sImport, m_vbIcon);
			Assert.Equal("Imported.ico", aIcons.ImportIcon(sImport));
			Assert.True(aIcons.RenameIcon("Imported.ico", "Renamed.ico"));
			Assert.True(File.Exists(Path.Combine(m_sUserIcons, "Renamed.ico")));
			Assert.True(aIcons.DeleteIcon("Renamed.ico"));
			Assert.False(File.Exists(Path.Combine(m_sUserIcons, "Renamed.ico")));

			SubFile aFile = new SubFile();
			aFile.Create(Path.Combine(TestApp.Root, Guid.NewGuid().ToString("N") + ".wlt"), 512, "pw", 0, Guid.Empty, 0, SubFileCipher.Rijndael256Sha256);
			Wallet aWallet = Wallet.CreateWallet(aModel, aFile, "Icons");
			aWallet.SaveIcon(aIcons.GetIcon("Lib1.ico", WalletObjectType.Record), "Stored.ico");
			WalletFolder aFolder = aWallet.Folders.Create(new WalletFolderInfo { Name = "Notes", ObjectType = WalletObjectType.TextNotes, ParentOID = 0, IconName = "Stored.ico" });
			WalletObject aNote = aFolder.CreateObject();
			aNote.IconName = "Stored.ico";
			aFolder.Objects.InsertObject(aNote);

			Assert.Same(aWallet.LoadIcon("Stored.ico"), aWallet.GetIcon(aFolder));
			WalletFolder aPlain = aWallet.Folders.Create(new WalletFolderInfo { Name = "Plain", ObjectType = WalletObjectType.Folder, ParentOID = 0 });
			Assert.Same(aIcons.GetDefaultIcon(WalletObjectType.Folder), aWallet.GetIcon(aPlain));
			aWallet.Visit(aNote);
			WalletObject aLink = aWallet.HistoryFolder.GetAllObjects(false).Single();
			Assert.Equal(32, aLink.Icon.Width);
			Assert.Same(aLink.Icon, aLink.Icon);
			Assert.Single(aWallet.GetAllIcons(), a => a.IconName == "Stored.ico");

			// The app's own model has neither an install folder nor a user icon folder.
			TestApp.Start().Settings.SetValue("WalletManager_CloudService", "NONE");
			WalletManager aManager = new WalletManager(fnAction => fnAction());
			aManager.RefreshWalletList();
			WalletInfo aInfo = aManager.CreateWallet("Icons_" + Guid.NewGuid().ToString("N") + ".wlt", "pw");
			WalletFolder aPasswords = Main.Wallet.RootFolder.GetAllSubFolders(true).Single(a => a.Name == "Passwords");
			WalletObject aNew = aPasswords.CreateObject();
			aNew.IconName = "Missing.ico";
			aPasswords.Objects.InsertObject(aNew);
			aInfo.Close(false);
			Assert.Equal(SubFileResult.Ok, aInfo.Open("pw"));
			WalletObject aRecord = Main.Wallet.RootFolder.GetAllSubFolders(true).Single(a => a.Name == "Passwords").GetAllObjects(false).Single();
			Assert.Equal(32, Main.Wallet.RootFolder.Icon.Width);
			Assert.Equal(32, aRecord.Icon.Height);
			aInfo.Close(false);
		}
	}
}
