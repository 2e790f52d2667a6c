using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Galvira.SubFileSystem;
using Quatetec;
using Quatetec.Encryption;

namespace Galvira
{
    /// <summary>
    /// The wallet-list entry of a keychain: header <Name>.spm, entries <Name>_<guid>.spe,
    /// attachments <Name>_<guid>.bin in the header's folder.
    /// </summary>
    class KeychainInfo : WalletInfo
    {
        private KeychainEx m_aKeychain;

        internal KeychainInfo(WalletManager aManager, string sFilePath, DateTime? tModifiedTime = null)
            : base(aManager, sFilePath, tModifiedTime)
        {
            m_aKeychain = _NewKeychain();
        }

        private KeychainEx _NewKeychain()
        {
            KeychainEx aKeychain = new KeychainEx();
            aKeychain.Create();
            aKeychain.Name = WalletName;
            aKeychain.Path = Path.GetDirectoryName(FilePath);
            return aKeychain;
        }

        /// <summary>
        /// The keychain of this file; not opened until Open().
        /// </summary>
        public KeychainEx Keychain
        {
            get { return m_aKeychain; }
        }

        /// <summary>
        /// The guids of the entries that have attachments (handed in by the plug-in).
        /// </summary>
        public List<string> AttachmentEntries { get; set; }

        /// <summary>
        /// Full paths of the keychain's local files: entries, header, attachments;
        /// entries listed in DeletedEntries only withHidden.
        /// </summary>
        public List<string> GetLocalFiles(bool withEntries = true, bool withHeader = false, bool withHidden = false, bool withAttachments = false)
        {
            List<string> vFiles = new List<string>();
            string sDir = Path.GetDirectoryName(FilePath);
            if (!Directory.Exists(sDir))
                return vFiles;

            Func<string, bool> fnVisible = sGuid => sGuid != "" && (withHidden || m_aKeychain.DeletedEntries == null || !m_aKeychain.DeletedEntries.Contains(sGuid));

            if (withEntries)
                vFiles.AddRange(Directory.GetFiles(sDir, WalletName + "_*.spe").Where(s => fnVisible(WalletManager.GetEntryGuidFromFilename(Path.GetFileName(s), WalletName))));
            if (withHeader && File.Exists(FilePath))
                vFiles.Add(FilePath);
            if (withAttachments)
                vFiles.AddRange(Directory.GetFiles(sDir, WalletName + "_*.bin").Where(s => fnVisible(WalletManager.GetAttachmentGuidFromFilename(Path.GetFileName(s), WalletName))));
            return vFiles;
        }

        public void DeleteLocalFiles()
        {
            foreach (string sFile in GetLocalFiles(true, true, true, true).Concat(KeychainContainerFile.GetLocalFiles(this)))
                File.Delete(sFile);
        }

        /// <summary>
        /// Deletes the local entry and attachment files of the entries listed in DeletedEntries.
        /// </summary>
        public void CleanupLocalDeletedEntries()
        {
            if (m_aKeychain.DeletedEntries == null)
                return;

            foreach (string sGuid in m_aKeychain.DeletedEntries)
            {
                string sBase = Path.Combine(Path.GetDirectoryName(FilePath), WalletName + "_" + sGuid);
                File.Delete(sBase + ".spe");
                File.Delete(sBase + ".bin");
            }
        }

        /// <summary>
        /// Writes a new, empty keychain and opens it.
        /// </summary>
        public override SubFileResult Create(string sPassword)
        {
            m_aKeychain.SetPassword(sPassword);
            m_aKeychain.Close();
            return Open(sPassword);
        }

        /// <summary>
        /// Opens the keychain and shows it as the wallet of the model.
        /// </summary>
        public override SubFileResult Open(string sPassword)
        {
            m_aKeychain.SetPassword(sPassword);
            int nResult = m_aKeychain.Open(false, false);
            if (nResult == (int)ErrorCodes.RESULT_PASSWORD_WRONG)
                return SubFileResult.PasswordIncorrect;
            if (nResult != (int)ErrorCodes.RESULT_SUCCESS)
                return SubFileResult.FileNotFound;

            Main.OpenKeychainModel(this);
            return SubFileResult.Ok;
        }

        public override void Close(bool fExpunge)
        {
            m_aKeychain.Close();
            Main.CloseModel(null, fExpunge);
            List<string> vDeletedEntries = m_aKeychain.DeletedEntries;
            m_aKeychain = _NewKeychain();
            m_aKeychain.DeletedEntries = vDeletedEntries;
        }
    }
}
