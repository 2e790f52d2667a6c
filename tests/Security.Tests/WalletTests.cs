using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Galvira;
using Galvira.Csv;
using Galvira.SubFileSystem;
using Galvira.SubWallet.Model;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The wallet model as the program joins it: WalletManager -> WalletInfo -> Main -> Wallet.
	/// </summary>
	public class WalletTests : IDisposable
	{
		private readonly WalletManager m_aManager;
		private readonly string m_sFileName = "Test_" + Guid.NewGuid().ToString("N") + ".wlt";
		private WalletInfo m_aInfo;

		public WalletTests()
		{
			TestApp.Start().Settings.SetValue("WalletManager_CloudService", "NONE");
			m_aManager = new WalletManager(fnAction => fnAction());
			m_aManager.RefreshWalletList();
			m_aInfo = m_aManager.CreateWallet(m_sFileName, "pw");
		}

		public void Dispose()
		{
			m_aInfo.Close(false);
		}

		private Wallet Reopen(string sPassword = "pw")
		{
			m_aInfo.Close(false);
			Assert.Equal(SubFileResult.Ok, m_aInfo.Open(sPassword));
			return Main.Wallet;
		}

		private static WalletFolder Folder(Wallet aWallet, string sName)
		{
			return aWallet.RootFolder.GetAllSubFolders(true).Single(a => a.Name == sName);
		}

		private static WalletRecordFolder NewRecordFolder(Wallet aWallet, string sName)
		{
			WalletSchema aSchema = aWallet.Model.Schemas.GetSchemas().Single(a => a.RawName == "BankAccount");
			WalletFolderInfo aInfo = aSchema.GetFolderInfo();
			aInfo.Name = sName;
			aInfo.ParentOID = 0;
			return (WalletRecordFolder)aWallet.Folders.Create(aInfo);
		}

		private static WalletObject NewRecord(WalletFolder aFolder, string sName, string sIban)
		{
			WalletObject aRecord = aFolder.CreateObject();
			aRecord.Name = sName;
			aRecord["IBAN"] = sIban;
			aFolder.Objects.InsertObject(aRecord);
			return aRecord;
		}

		[Fact]
		public void W1_CreateWallet_WritesAnEncryptedFileWithTheDefaultContent()
		{
			string sPath = Path.Combine(TestApp.Keychains, m_sFileName);
			Assert.Equal(new[] { "Bank Accounts", "Credit Cards", "Passwords", "Personal Identities", "Private Favorites", "Text Notes" },
				Main.Wallet.RootFolder.GetAllSubFolders(true).Select(a => a.Name).ToArray());
			m_aInfo.Close(false);

			Assert.True(File.Exists(sPath));
			Assert.DoesNotContain("Text Notes", Encoding.UTF8.GetString(File.ReadAllBytes(sPath)));
			SubFile aFile = new SubFile();
			aFile.Select(sPath);
			Assert.Equal(SubFileResult.Ok, aFile.Open("pw"));
			Assert.Contains("Text Notes", new StreamReader(aFile.RootDir.GetEntry("_Folders").OpenRead()).ReadToEnd());
		}

		[Fact]
		public void W2_Open_Check_ChangePassword_Close()
		{
			m_aInfo.Close(false);
			Assert.Equal(SubFileResult.PasswordIncorrect, m_aInfo.Open("wrong"));
			Assert.Equal(SubFileResult.Ok, m_aInfo.Check());
			Assert.NotEqual(Guid.Empty, m_aInfo.FileGuid);

			Assert.Equal(SubFileResult.Ok, m_aInfo.Open("pw"));
			Assert.NotNull(Main.Wallet);
			DateTime tBefore = m_aInfo.ModifiedTime;
			Assert.True(m_aInfo.ChangePassword("new"));
			System.Threading.Thread.Sleep(20);
			m_aInfo.Close(false);
			Assert.True(m_aInfo.ModifiedTime > tBefore);

			Assert.Equal(SubFileResult.PasswordIncorrect, m_aInfo.Open("pw"));
			Assert.Equal(SubFileResult.Ok, m_aInfo.Open("new"));

			// A folder db that can't be read is an error, and closing writes nothing over it.
			m_aInfo.Close(false);
			SubFile aFile = new SubFile();
			aFile.Select(m_aInfo.FilePath);
			aFile.Open("new");
			using (StreamWriter aWriter = new StreamWriter(aFile.RootDir.GetEntry("_Folders").OpenWrite()))
				aWriter.Write("zero\x1F-1\x1FRoot\x1F\x1F" + (int)WalletObjectType.Folder + "\x1E");
			aFile.Close();
			byte[] vbFile = File.ReadAllBytes(m_aInfo.FilePath);
			Assert.Throws<InvalidDataException>(() => m_aInfo.Open("new"));
			m_aInfo.Close(false);
			Assert.Equal(vbFile, File.ReadAllBytes(m_aInfo.FilePath));
		}

		[Fact]
		public void W3_Folders_CreateRenameMoveCopyDelete()
		{
			Wallet aWallet = Main.Wallet;
			WalletFolderInfo aInfo = new WalletFolderInfo { Name = "Plain", ObjectType = WalletObjectType.Folder, ParentOID = 0 };
			WalletFolder aPlain = aWallet.Folders.Create(aInfo);
			WalletRecordFolder aBanks = NewRecordFolder(aWallet, "Banks");
			WalletObject aRecord = NewRecord(aBanks, "Savings", "CH12");
			aBanks.Name = "My Banks";

			Assert.True(aPlain.MoveHere(aBanks));
			Assert.Equal(aPlain.OID, aBanks.ParentOID);
			WalletFolder aCopy = (WalletFolder)aWallet.RootFolder.CopyHere(aBanks);
			Assert.Equal("My Banks", aCopy.Name);
			Assert.Equal("CH12", aCopy.GetAllObjects(false).Single()["IBAN"]);
			WalletFolder aOld = NewRecordFolder(aWallet, "Old");
			NewRecord(aOld, "Closed", "FR56");
			aWallet.RootFolder.DeleteObject(aOld.OID);

			aWallet = Reopen();
			WalletFolder aPlainAgain = Folder(aWallet, "Plain");
			WalletFolder aBanksAgain = aPlainAgain.GetAllSubFolders(false).Single();
			Assert.Equal("My Banks", aBanksAgain.Name);
			Assert.Equal("Savings", aBanksAgain.GetAllObjects(false).Single().Name);
			Assert.Equal("CH12", Folder(aWallet, "My Banks").GetAllObjects(false).Single()["IBAN"]);
			Assert.DoesNotContain(aWallet.RootFolder.GetAllSubFolders(false), a => a.Name == "Old");
		}

		[Fact]
		public void CanMoveHere_RefusesMetaFoldersAndDescendants()
		{
			Wallet aWallet = Main.Wallet;
			WalletFolder aOuter = aWallet.Folders.Create(new WalletFolderInfo { Name = "Outer", ObjectType = WalletObjectType.Folder, ParentOID = 0 });
			WalletFolder aInner = aWallet.Folders.Create(new WalletFolderInfo { Name = "Inner", ObjectType = WalletObjectType.Folder, ParentOID = aOuter.OID });
			WalletObject aRecord = NewRecord(NewRecordFolder(aWallet, "Banks"), "Savings", "CH12");

			Assert.False(aInner.CanMoveHere(aOuter));
			Assert.False(aInner.CanCopyHere(aOuter));
			Assert.False(aWallet.SearchFolder.CanMoveHere(aRecord));
			Assert.False(aWallet.HistoryFolder.CanCopyHere(aRecord));
			Assert.True(aOuter.CanMoveHere(Folder(aWallet, "Banks")));
		}

		[Fact]
		public void W4_RecordsAndNotes_FieldsAndPreview_SavedInTheFile()
		{
			Wallet aWallet = Main.Wallet;
			NewRecord(NewRecordFolder(aWallet, "Banks"), "Savings", "CH12");
			WalletFolder aNotes = Folder(aWallet, "Text Notes");
			WalletObject aNote = aNotes.CreateObject();
			aNote.Notes = "Line 1\nLine 2, \"quoted\"";
			aNotes.Objects.InsertObject(aNote);

			aWallet = Reopen();
			WalletObject aRecord = Folder(aWallet, "Banks").GetAllObjects(false).Single();
			Assert.Equal("CH12", aRecord["IBAN"]);
			WalletPreviewItem aIban = aRecord.GetPreviewItems().Single(a => a.Id == "IBAN");
			Assert.Equal("IBAN", aIban.Label);
			Assert.Equal("CH12", aIban.Value);
			Assert.Equal("Line 1\nLine 2, \"quoted\"", Folder(aWallet, "Text Notes").GetAllObjects(false).Single().Notes);
		}

		[Fact]
		public void W5_W6_W7_Search_History_ExportHTML()
		{
			Wallet aWallet = Main.Wallet;
			WalletRecordFolder aBanks = NewRecordFolder(aWallet, "Banks");
			WalletObject aSavings = NewRecord(aBanks, "Savings", "CH12");
			NewRecord(aBanks, "Current", "DE34");

			WalletLinkFolder aFound = aWallet.Search("savings");
			WalletObject aLink = aFound.GetAllObjects(false).Single();
			Assert.Equal(aSavings.OID, ((WalletLinkObject)aLink).TargetOID);
			Assert.Equal("Savings", aLink.Name);

			for (int i = 0; i < 22; i++)
				aWallet.Visit(NewRecord(aBanks, "Visited " + i, ""));
			aWallet.Visit(aSavings);
			Assert.Equal(20, aWallet.HistoryFolder.Objects.Count);
			Assert.Single(Directory.GetFiles(TestApp.AppData, aWallet.SubFile.FileGuid + ".history"));
			Assert.Equal("Savings", aWallet.HistoryFolder.GetAllObjects(false).Single(a => ((WalletLinkObject)a).TargetOID == aSavings.OID).Name);

			SubFile aFile = new SubFile();
			aFile.Create(Path.Combine(TestApp.Root, Guid.NewGuid().ToString("N") + ".wlt"), 512, "pw", 0, Guid.Empty, 0, SubFileCipher.Rijndael256Sha256);
			Wallet aNoHistory = Wallet.CreateWallet(new WalletModel(null, null, null, null), aFile, "No history");
			aNoHistory.Visit(NewRecord(NewRecordFolder(aNoHistory, "Banks"), "Savings", "CH12"));
			Assert.Null(aNoHistory.HistoryFolder);

			string sHtml = Path.Combine(TestApp.Root, m_sFileName + ".html");
			aWallet.ExportHTML(sHtml, aWallet.RootFolder);
			string sPage = File.ReadAllText(sHtml);
			Assert.Contains("Banks", sPage);
			Assert.Contains("Savings", sPage);
		}

		[Fact]
		public void W8_UserSchemas_And_MigrateFolders()
		{
			string sUserSchemas = Path.Combine(TestApp.Root, "Schemas_" + Guid.NewGuid().ToString("N"));
			WalletModel aModel = new WalletModel(null, TestApp.AppData, sUserSchemas, null);
			Wallet aWallet = Main.Wallet;
			WalletRecordFolder aBanks = NewRecordFolder(aWallet, "Banks");
			NewRecord(aBanks, "Savings", "CH12");
			WalletSchema aOld = aWallet.GetSchema(aBanks.SchemaGUID);

			WalletSchema aUser = new WalletSchema();
			aUser.Name = "Account";
			WalletSchemaField aField = new WalletSchemaField(aUser);
			aField.ColName = "IBAN";
			aField.Caption = "Account number";
			aUser.Fields.Add(aField);
			aUser.Fields.Add(new WalletSchemaField(aUser) { ColName = "PIN", Caption = "PIN", Type = WalletFieldType.Token, MaxLength = 6 });
			Assert.True(aModel.Schemas.AddUserSchema(aUser));
			WalletSchema aRead = new WalletModel(null, null, sUserSchemas, null).Schemas.GetSchema(aUser.SchemaGUID);
			Assert.Equal(6, aRead.Fields.Cast<WalletSchemaField>().Single(a => a.ColName == "PIN").MaxLength);
			Assert.True(Main.Model.Schemas.AddUserSchema(aUser) == false);

			aWallet.SaveSchema(aUser);
			aWallet.MigrateFolders(aOld, aUser);
			Assert.Equal(aUser.SchemaGUID, aBanks.SchemaGUID);
			Assert.Equal("CH12", Reopen().GetFolder(aBanks.OID).GetAllObjects(false).Single()["IBAN"]);

			aModel.Schemas.DeleteUserSchema(aUser);
			Assert.Null(new WalletModel(null, null, sUserSchemas, null).Schemas.GetSchema(aUser.SchemaGUID));
		}

		[Fact]
		public void RecordsLoadedAsNew_TwiceIntoOneFolder_GetTheirOwnOids()
		{
			WalletRecordFolder aBanks = NewRecordFolder(Main.Wallet, "Banks");
			NewRecord(aBanks, "Savings", "CH12");
			MemoryStream aTable = new MemoryStream();
			aBanks.SaveTable(aTable);

			WalletRecordFolder aCopies = NewRecordFolder(Main.Wallet, "Copies");
			aCopies.LoadTable(new MemoryStream(aTable.ToArray()), true);
			aCopies.LoadTable(new MemoryStream(aTable.ToArray()), true);
			Assert.Equal(2, aCopies.GetAllObjects(false).Select(a => a.OID).Distinct().Count());
		}

		[Fact]
		public void W11_WalletList_Find_Rename_Delete()
		{
			string sKeychain = "Listed_" + Guid.NewGuid().ToString("N");
			Quatetec.Encryption.Keychain aKeychain = new Quatetec.Encryption.Keychain();
			aKeychain.Create();
			aKeychain.Name = sKeychain;
			aKeychain.Path = TestApp.Keychains;
			aKeychain.SetPassword("pw");
			aKeychain.Close();
			m_aInfo.Close(false);

			m_aManager.RefreshWalletList();
			Assert.IsType<KeychainInfo>(m_aManager.FindWallet(sKeychain.ToUpper() + ".SPM"));
			Assert.Equal(sKeychain, m_aManager.FindWalletByName(sKeychain, true).WalletName);
			Assert.Contains(m_aManager.GetKeychainList(false), a => a.WalletName == sKeychain);
			m_aManager.RenameWallet(m_aManager.FindWalletByName(sKeychain), "Other.spm");
			Assert.True(File.Exists(Path.Combine(TestApp.Keychains, sKeychain + ".spm")));

			string sRenamed = "Renamed_" + m_sFileName;
			m_aManager.RenameWallet(m_aInfo, sRenamed);
			Assert.Equal(Path.Combine(TestApp.Keychains, sRenamed), m_aInfo.FilePath);
			Assert.True(File.Exists(m_aInfo.FilePath));

			m_aManager.DeleteWallet(m_aInfo, false);
			Assert.False(File.Exists(m_aInfo.FilePath));
			m_aManager.DeleteWallet(m_aManager.FindWalletByName(sKeychain), false);
			Assert.Null(m_aManager.FindWalletByName(sKeychain));
			Assert.Empty(Directory.GetFiles(TestApp.Keychains, sKeychain + "*"));
		}

		[Fact]
		public void AsvTable_RoundTripsAnyText_AndOverwritesAReusedRecord()
		{
			CsvFile aFile = new CsvFile { Asv = true };
			MemoryStream aStream = new MemoryStream();
			StreamWriter aWriter = new StreamWriter(aStream, Encoding.UTF8);
			CsvWriter aCsvWriter = new CsvWriter(aFile, aWriter);
			CsvRecord aLong = new CsvRecord(3);
			aLong[0] = "a, \"b\"\nc";
			aLong[1] = "";
			aLong[2] = "z";
			aCsvWriter.WriteRecord(aLong);
			CsvRecord aShort = new CsvRecord(1);
			aShort[0] = "only";
			aCsvWriter.WriteRecord(aShort);
			aCsvWriter.Flush();

			aStream.Position = 0;
			CsvReader aReader = new CsvReader(aFile, new StreamReader(aStream, Encoding.UTF8));
			CsvRecord aRecord = new CsvRecord(7);
			Assert.Equal(3, aReader.ReadRecord(aRecord));
			Assert.Equal("a, \"b\"\nc", aRecord[0]);
			Assert.Equal("z", aRecord[2]);
			Assert.Equal(1, aReader.ReadRecord(aRecord));
			Assert.Equal("only", aRecord[0]);
			Assert.Null(aRecord[2]);
			Assert.Equal(0, aReader.ReadRecord(aRecord));
		}

		[Fact]
		public void SubFile_RefusesAWrongPassword_KeepsPlainAndEncryptedStreams()
		{
			string sPath = Path.Combine(TestApp.Root, Guid.NewGuid().ToString("N") + ".sub");
			SubFile aFile = new SubFile();
			aFile.Create(sPath, 512, "pw", 0, Guid.Empty, 0, SubFileCipher.Rijndael256Sha256);
			using (StreamWriter aWriter = new StreamWriter(aFile.RootDir.CreateEntry("secret", SubDirEntryFlags.Encrypted).OpenWrite()))
				aWriter.Write("hidden text");
			using (StreamWriter aWriter = new StreamWriter(aFile.RootDir.CreateEntry("plain", SubDirEntryFlags.None).OpenWrite()))
				aWriter.Write("open text");
			Assert.Equal(SubFileCloseResult.Dirty, aFile.Close());
			Assert.DoesNotContain("hidden text", File.ReadAllText(sPath));

			SubFile aWrong = new SubFile();
			Assert.Equal(SubFileResult.Ok, aWrong.Select(sPath));
			Assert.Equal(SubFileResult.PasswordIncorrect, aWrong.Open("PW"));

			SubFile aRight = new SubFile();
			aRight.Select(sPath);
			Assert.Equal(SubFileResult.Ok, aRight.Open("pw"));
			Assert.Equal("hidden text", new StreamReader(aRight.RootDir.GetEntry("secret").OpenRead()).ReadToEnd());
			Assert.Null(aRight.RootDir.GetEntry("missing"));
			Assert.Throws<FileNotFoundException>(() => aRight.RootDir.DeleteEntry("missing"));
			Assert.Equal(SubFileCloseResult.Clean, aRight.Close());
		}
	}
}
