using System;
using System.IO;
using System.Linq;
using System.Text;

using Galvira.Csv;
using Galvira.SubWallet.Model;

using static Quatetec.Encryption.Keychain;

namespace Quatetec
{
	/// <summary>
	/// KeychainWalletFolders - the folders of a keychain seen as a wallet: the root folder (OID 0)
	/// and a record folder for each entry type that has entries, with that type's keychain schema.
	/// </summary>
	public class KeychainWalletFolders : WalletFolders
	{
		private const int FIRSTTYPEOID = 4;

		private WalletModel m_aModel;

		public KeychainWalletFolders(WalletModel aModel, KeychainWallet aWallet) : base(aModel, aWallet)
		{
			m_aModel = aModel;
		}

		/// <summary>
		/// Builds the folder table from the keychain and reads it through WalletFolderFactory.
		/// </summary>
		public void Read(KeychainEx aKeychain)
		{
			MemoryStream aStream = new MemoryStream();
			StreamWriter aWriter = new StreamWriter(aStream, Encoding.UTF8);
			CsvWriter aCsvWriter = new CsvWriter(new CsvFile() { Asv = true }, aWriter);

			aCsvWriter.WriteRecord(_FolderRecord(WalletModel.ROOTFOLDEROID, WalletModel.INVALIDOID, aKeychain.Name, null, WalletObjectType.ROOT, null));
			foreach (GenericEntry.EntryType nType in Enum.GetValues(typeof(GenericEntry.EntryType)))
			{
				WalletSchema aSchema = m_aModel.Schemas.GetSchemas().FirstOrDefault(a => a.IsKeychainSchema && a.RawName == nType.ToString());
				if (aSchema != null && aKeychain.Entries.Values.Any(aEntry => aEntry.Type == nType))
					aCsvWriter.WriteRecord(_FolderRecord(FIRSTTYPEOID + (int)nType, WalletModel.ROOTFOLDEROID, aSchema.PresetName, aSchema.TableIconName, WalletObjectType.Table, aSchema.SchemaGUID));
			}
			aCsvWriter.Flush();

			aStream.Position = 0;
			Read(aStream);
		}

		private static CsvRecord _FolderRecord(int nOID, int nParentOID, string sName, string sIconName, WalletObjectType nType, string sSchemaGUID)
		{
			CsvRecord aRecord = new CsvRecord(WalletFolder.WALLETFOLDER_COUNT_VALUES);
			aRecord[WalletFolder.WALLETFOLDER_INDEX_FOLDEROID] = nOID.ToString();
			aRecord[WalletFolder.WALLETFOLDER_INDEX_PARENTFOLDEROID] = nParentOID.ToString();
			aRecord[WalletFolder.WALLETFOLDER_INDEX_NAME] = sName;
			aRecord[WalletFolder.WALLETFOLDER_INDEX_ICONNAME] = sIconName;
			aRecord[WalletFolder.WALLETFOLDER_INDEX_OBJECTTYPE] = ((int)nType).ToString();
			aRecord[WalletFolder.WALLETFOLDER_INDEX_SCHEMAGUID] = sSchemaGUID;
			aRecord[WalletFolder.WALLETFOLDER_INDEX_TABLEGUID] = "";
			return aRecord;
		}
	}

	/// <summary>
	/// KeychainWalletFolder - a plain folder (the root) of a keychain wallet.
	/// </summary>
	public class KeychainWalletFolder : WalletFolder
	{
		internal KeychainWalletFolder(Wallet aWallet, CsvRecord aFolderRecord) : base(aWallet, aFolderRecord)
		{
		}
	}

	/// <summary>
	/// KeychainWalletRecordFolder - the entries of one type; its objects come from the keychain,
	/// each saves its own entry file.
	/// </summary>
	public class KeychainWalletRecordFolder : WalletRecordFolder
	{
		internal KeychainWalletRecordFolder(Wallet aWallet, CsvRecord aFolderRecord) : base(aWallet, aFolderRecord)
		{
		}

		public GenericEntry.EntryType EntryType
		{
			get { return (GenericEntry.EntryType)Enum.Parse(typeof(GenericEntry.EntryType), GetSchema().RawName); }
		}

		protected override bool LoadTable()
		{
			foreach (GenericEntry aEntry in ((KeychainWallet)m_aWallet).Keychain.Entries.Values)
			{
				if (aEntry.Type == EntryType)
					Objects.InternalInsertObject(new KeychainWalletRecordObject(this, aEntry));
			}
			return true;
		}

		public override void SaveTable()
		{
			foreach (KeychainWalletRecordObject aObject in Objects)
			{
				if (aObject.Dirty)
					aObject.Save();
			}
		}
	}
}
