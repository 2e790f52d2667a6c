using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;

using Galvira;
using Galvira.Util;
using Galvira.AppBase;
using Galvira.Crypto;

using Galvira.SubWallet.Model;

using static Quatetec.Encryption.Keychain;

namespace Quatetec
{
	/// <summary>
	/// KeychainWalletRecordObject - Galvira wallet object for wallet and keychain records
	///
	/// </summary>
    public class KeychainWalletRecordObject : WalletRecordObject
    {
        private GenericEntry m_entry = null;
        private string m_sIconName = "record.png";

        /// <summary>
		/// Constructor.
		/// </summary>
        public KeychainWalletRecordObject(KeychainWalletRecordFolder aFolder, GenericEntry entry) : base(aFolder)
        {
            // Must be assigned before the OID line below, which reads the GUID through this field.
            m_entry = entry;
            // Our "object ID" is simply a 32-bit CRC of the GUID.
            m_nOID = gfoidl.HashFunktionen.CRC32.GetHash(m_entry.GetGuid());
        }

        /// <summary>
        /// Icon name accessor implementation.
        /// </summary>
        public override string IconName
        {
            get {
                // Entry types not in this map fall back to the default icon below.
                var typesToIcons = new Dictionary<GenericEntry.EntryType, string>
                {
                    { GenericEntry.EntryType.Password, "record.png" },
                    { GenericEntry.EntryType.BankAccount, "record__bankaccount.png" },
                    { GenericEntry.EntryType.CreditCard, "record__creditcard.png" },
                    { GenericEntry.EntryType.PersonalIdentity, "record__personal_identity.png" },
                    { GenericEntry.EntryType.PrivateFavorite, "record__private_favorite.png" }
                };
                if (typesToIcons.ContainsKey(m_entry.Type))
                    return typesToIcons[m_entry.Type];

                return "record.png";
            }
            set { m_sIconName = value; }
        }

        /// <summary>
        /// Name accessor implementation.
        /// </summary>
        public override string Name
        {
            get { return m_entry.Title; }
            set { m_entry.Title = value; }
        }

        /// <summary>
        /// Notes accessor implementation.
        /// </summary>
        public override string Notes
        {
            get { return m_entry.Note; }
            set { m_entry.Note = value; }
        }

        /// <summary>
        /// ObjectType accesor implementation.
        /// </summary>
        public override WalletObjectType ObjectType
        {
            get { return WalletObjectType.Record; }
        }

        /// <summary>
        /// OID accesor implementation.
        /// </summary>
        public override int OID
        {
            get { return m_nOID; }
        }

        /// <summary>
        /// UpdateStamp accessor implementation.
        /// </summary>
        public override int UpdateStamp
        {
            get { return (int)m_entry.LastModified; }
        }

        /// <summary>
        /// URL accessor implementatio.
        /// </summary>
        public override string URL
        {
            // Reads the "url" column through the indexer, so a missing column reaches PrepareUrl
            // as an empty string.
            get { return PrepareUrl(this["url"]); }
        }

        //  Our object-specific properties.

        /// <summary>
        /// Filename accessor.
        /// </summary>
        public string FileName
        {
            get { return m_entry.FileName; }
        }

        /// <summary>
        /// Guid accessor.
        /// </summary>
        public string Guid
        {
            get { return m_entry.GetGuid(); }
        }

        /// <summary>
        /// Keychain entry.
        /// </summary>
        public GenericEntry KeychainEntry
        {
            get { return m_entry; }
        }


        //  Our object-specific operations.

        /// <summary>
        /// Implementation of the object method.
        /// </summary>
        public override void ExportHTML(TextWriter aWriter)
        {
        }


        /// <summary>
        /// Instance method that retrieves preview items.
        /// </summary>
        public override WalletPreviewItem[] GetPreviewItems()
        {
            WalletSchema aSchema = Folder.GetSchema();

            // A missing schema yields null rather than an empty array, so callers must check for
            // it.
            if (aSchema == null)
                return null;

            ArrayList aList = new ArrayList(aSchema.Fields.Count);

            // The entry is opened before the indexer reads below and is closed once all fields
            // have been read.
            m_entry.Open(false);

            foreach (WalletSchemaField aField in aSchema.Fields) {
                string s = null;

                // Fields without a column name are skipped entirely and never produce a preview
                // item.
                if (aField.ColName != null && aField.ColName != "") {
                    s = this[aField.ColName];

                    //  For date fields, translate yyyy-MM-dd to local format.

                    if (aField.Type == WalletFieldType.Date) {
                        try {
                            DateTime dt;

                            // Only the first ten characters, the length of yyyy-MM-dd, are parsed,
                            // so a trailing time part is ignored. A shorter value makes Substring
                            // throw; that exception, like a failed parse, leaves s as stored.
                            if (DateTime.TryParseExact(s.Substring(0, 10), "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.AssumeLocal, out dt))
                                s = dt.ToShortDateString();
                        }
                        catch (Exception) {
                        }
                    }

                    // Hidden fields are still read and converted, but only visible ones are
                    // listed.
                    if (aField.Visible) {
                        WalletPreviewItem aItem = new WalletPreviewItem();

                        aItem.Label = aField.Caption;
                        aItem.Value = s;
                        aItem.Type = aField.Type;
                        aItem.Id = aField.ColName;

                        aList.Add(aItem);
                    }
                }
            }

            m_entry.Close();

            // When no field qualifies, the result is an empty array, not null.
            return (WalletPreviewItem[])aList.ToArray(typeof(WalletPreviewItem));
        }




        /// <summary>
		/// Data accesor implementation.
		/// </summary>
		/// <remarks>
		/// This indexed accessor allows us to fetch data items from the underlying object by
		/// name, in such a way that operations such as export and printing can reference the
		/// data by name.
		/// </remarks>
		public override string this[string sColName]
		{
			get {
				// A missing column reads as an empty string, so callers never see null for an
				// absent key.
				if (!m_entry.DataContainsKey(sColName))
					return ("");
				else
					return (m_entry.GetData(sColName,""));
			}

			set {
				// Writes go straight to the entry, with no _Update call; storing them is left to
				// Save.
				m_entry.SetData(sColName, value);
			}
		}


        public void Save()
        {
            // Only a successful save is reported to the wallet manager.
            if (m_entry.Save(false))
                Main.WalletManager.OnKeychainEntrySaved(m_entry.FilePath);
        }

		public bool Dirty { get { return m_entry.Dirty; } }

        internal override bool OnMatchSearchPattern(string sSearchPattern)
        {
            WalletSchema aSchema = Folder.GetSchema();

            if (aSchema == null)
                return false;

            foreach (WalletSchemaField aField in aSchema.Fields) {
                if (aField.Visible) {
                    // The entry is not opened here, and values are matched as stored, without the
                    // local date format used for previews.
                    string s = m_entry.GetData(aField.ColName,"");

                    if (s == "")
                        continue;

                    if (WalletModel.MatchSearchPattern(s, sSearchPattern))
                        return true;
                }
            }

            return false;
        }
	}		//  KeychainWalletRecordObject


    /// <summary>
	/// KeychainWalletObject - Galvira wallet object implementation
	///
	/// </summary>
    public class KeychainWalletObject : WalletObject
    {
        private GenericEntry m_entry = null;
        private string m_sIconName = "record.png";

        /// <summary>
		/// Constructor.
		/// </summary>
        public KeychainWalletObject(WalletFolder aFolder, KeychainWallet wallet, GenericEntry entry)
        {
            // Must be assigned before the OID line below, which reads the GUID through this field.
            m_entry = entry;
            // Our "object ID" is simply a 32-bit CRC of the GUID.
            m_nOID = gfoidl.HashFunktionen.CRC32.GetHash(m_entry.GetGuid());
            // The folder is not passed to a base constructor, so the folder and the object type
            // are set directly here.
            m_aFolder = aFolder;
            m_nObjectType = WalletObjectType.Record;
        }

        /// <summary>
        /// Icon name accessor implementation.
        /// </summary>
        public override string IconName
        {
            get { return m_sIconName; }
            set { m_sIconName = value; }
        }

        /// <summary>
        /// Name accessor implementation.
        /// </summary>
        public override string Name
        {
            get { return m_entry.Title; }
            set { m_entry.Title = value; }
        }

        /// <summary>
        /// Notes accessor implementation.
        /// </summary>
        public override string Notes
        {
            get { return m_entry.Note; }
            set { m_entry.Note = value; }
        }

        /// <summary>
        /// ObjectType accesor implementation.
        /// </summary>
        public override WalletObjectType ObjectType
        {
            get { return WalletObjectType.Record; }
        }

        /// <summary>
        /// OID accesor implementation.
        /// </summary>
        public override int OID
        {
            get { return m_nOID; }
        }

        /// <summary>
        /// UpdateStamp accessor implementation.
        /// </summary>
        public override int UpdateStamp
        {
            get { return (int)m_entry.LastModified; }
        }

        //  Our object-specific properties.

        /// <summary>
        /// Guid accessor.
        /// </summary>
        public string Guid
        {
            get { return m_entry.GetGuid(); }
        }

        //  Our object-specific operations.

        /// <summary>
        /// Implementation of the object method.
        /// </summary>
        public override void ExportHTML(TextWriter aWriter)
        {
        }


        /// <summary>
        /// Instance method that retrieves preview items.
        /// </summary>
        public override WalletPreviewItem[] GetPreviewItems()
        {
            WalletSchema aSchema = Folder.GetSchema();

            if (aSchema == null)
                return null;

            ArrayList aList = new ArrayList(aSchema.Fields.Count);

            m_entry.Open(false);

            foreach (WalletSchemaField aField in aSchema.Fields) {
                string s = null;

                if (aField.ColName != null && aField.ColName != "") {
                    s = this[aField.ColName];

                    //  For date fields, translate yyyy-MM-dd to local format.

                    if (aField.Type == WalletFieldType.Date) {
                        try {
                            DateTime dt;

                            if (DateTime.TryParseExact(s.Substring(0, 10), "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.AssumeLocal, out dt))
                                s = dt.ToShortDateString();
                        }
                        catch (Exception) {
                        }
                    }

                    // These four columns are always left out of the preview, and the field's
                    // Visible flag is not consulted here.
                    if (aField.ColName != "UsernameId" && aField.ColName != "PasswordId" && aField.ColName != "Autofill" && aField.ColName != "AutofillEnabled")
                    {
                        WalletPreviewItem aItem = new WalletPreviewItem();

                        aItem.Label = aField.Caption;
                        aItem.Value = s;
                        aItem.Type = aField.Type;
                        aItem.Id = aField.ColName;

                        aList.Add(aItem);
                    }
                }
            }

            m_entry.Close();

            return (WalletPreviewItem[])aList.ToArray(typeof(WalletPreviewItem));
        }




        /// <summary>
		/// Data accesor implementation.
		/// </summary>
		/// <remarks>
		/// This indexed accessor allows us to fetch data items from the underlying object by
		/// name, in such a way that operations such as export and printing can reference the
		/// data by name.
		/// </remarks>
		public override string this[string sColName]
		{
			get {
				if (!m_entry.DataContainsKey(sColName))
					return ("");
				else
					return (m_entry.GetData(sColName, ""));
			}

			set {
				m_entry.SetData(sColName, value);
                // Unlike the record object's setter, every write here is followed by _Update.
                _Update();
			}
		}
	}		//  KeychainWalletObject





	/// <summary>
	/// KeychainWallet - Quatetec Keychain encrypted file 
	/// </summary>
	/// <remarks>
	/// This class is a Galvira wallet that integrates into the Quatetec Keychain environment.
	/// </remarks>
	public class KeychainWallet : Wallet
	{
		private KeychainEx m_aKeychain = null;

		public KeychainEx Keychain
		{
			get { return m_aKeychain; }
		}


        /// <summary>
        /// Private. Use OpenWallet, which also loads the folders.
        /// </summary>
        private KeychainWallet(WalletModel aModel, KeychainEx aKeychain)
        {
            m_aModel = aModel;
            m_aKeychain = aKeychain;

            m_vaIcons = new Hashtable();
            m_vaSchemas = new Hashtable();

            m_aFolders = new KeychainWalletFolders(aModel, this);
        }


        public void LoadFolders()
        {
            (m_aFolders as KeychainWalletFolders).Read(m_aKeychain);

            // Must run after Read, because the root folder only exists once the folders are
            // loaded.
            m_aRootFolder = m_aFolders.GetFolder(WalletModel.ROOTFOLDEROID);
        }


        /// <summary>
        /// Opens a wallet on the given keychain and loads its folders.
        /// </summary>
        public static Wallet OpenWallet(WalletModel aModel, KeychainEx aKeychain)
        {
            KeychainWallet aWallet = new KeychainWallet(aModel, aKeychain);

            aWallet.LoadFolders();

            return aWallet;
        }

        internal void LoadCategories()
        {
            List<string> categories = m_aKeychain.GetCategories();

            // Existing category folders are removed first, so calling this again rebuilds the list
            // instead of adding duplicates.
            Folders.RemoveAllCategoryFolders();

            int i = 1;

            foreach (string category in categories)
            {
                WalletFolderInfo folderInfo = new WalletFolderInfo();

                folderInfo.Name = category;
                folderInfo.IconName = "Categories.ico";
                folderInfo.ObjectType = WalletObjectType.Table;
                // Category OIDs follow list order: the first category gets 21, the third gets 23.
                // A category's OID therefore changes when categories ahead of it are added or
                // removed.
                folderInfo.OID = 20 + i;
                folderInfo.ParentOID = WalletModel.CATEGORIESFOLDEROID;

                WalletLinkFolder folder = new WalletLinkFolder(this, folderInfo);

                Folders._InsertFolder(folder);

                i++;
            }
        }
    }
}
