/*
 * Describes one wallet, keychain or other file handled by WalletManager, and drives its encrypted
 * SubFile through create, open, close and password change. The modification time is kept in the
 * manager's ModifiedTimes map, keyed by file path, and setting it notifies the manager. Creating
 * or opening a file hands the SubFile to Main, which builds the model, and Close flushes that
 * model before closing the file. SyncState compares the stored time with the attached CloudFile to
 * report the cloud status.
 */
using System;
using System.IO;

using Galvira.SubFileSystem;
using Quatetec;
using Galvira.AppBase;
using Galvira.Util;

namespace Galvira
{
    class WalletInfo : IComparable
    {
        protected WalletManager m_aManager;
        protected string m_sFilePath;
        /// <summary>
        /// The last UTC time set through ModifiedTime, used only to detect a value that has not
        /// changed.
        /// </summary>
        protected DateTime m_tModifiedTime;
        protected CloudFile m_aCloudFile;

        private SubFileSecurityFlags m_nSecFlags;
        private Guid m_tFileGuid;
        /// <summary>
        /// The SubFile that stays open from a successful Create or Open until Close.
        /// </summary>
        private SubFile m_aSubFile;

        /// <summary>
        /// Tolerance in seconds (here 17) within which local and cloud times count as equal.
        /// </summary>
        public const int GLITCHSECONDS = 2*7+3;



        internal WalletInfo(WalletManager aManager, string sFilePath, DateTime? tModifiedTime = null)
        {
            m_aManager = aManager;
            m_sFilePath = sFilePath;
            // When no time is given, the manager's existing entry for this path is kept.
            if (tModifiedTime.HasValue)
                m_aManager.ModifiedTimes[m_sFilePath] = tModifiedTime.Value;
        }

        public virtual string FileName
        {
            get
            {
                return Path.GetFileName(m_sFilePath);
            }
        }

        public string FilePath
        {
            get
            {
                return m_sFilePath;
            }
            internal set
            {
                m_sFilePath = value;
            }
        }

        public string WalletName
        {
            get
            {
                // A null or empty path gives null. The .wlt, .spm and .esf extensions are stripped
                // regardless of case, and other files keep their full name. Example: Home.SPM
                // gives Home, while notes.txt stays notes.txt.
                if (m_sFilePath != null && m_sFilePath != "")
                {
                    string sExt = Path.GetExtension(m_sFilePath).ToLower();

                    if (sExt == Main.WALLETSUFFIX || sExt == ".spm" || sExt == ".esf")
                    {
                        return Path.GetFileNameWithoutExtension(m_sFilePath);
                    }
                    else
                    {
                        return Path.GetFileName(m_sFilePath);
                    }
                }
                return null;
            }
        }

        public DateTime ModifiedTime
        {
            get
            {
                // Reads the manager's map rather than the cached field, so times stored elsewhere
                // are seen.
                return m_aManager.ModifiedTimes[m_sFilePath];
            }
            set
            {
                // The value is converted to UTC. It is stored and reported to the manager only if
                // it differs from the last value set here.
                DateTime ModifiedTimeUTC = value.ToUniversalTime();
                if (ModifiedTimeUTC != m_tModifiedTime)
                {
                    m_aManager.ModifiedTimes[m_sFilePath] = ModifiedTimeUTC;
                    m_tModifiedTime = ModifiedTimeUTC;
                    m_aManager.NotifyWalletInfoChanged(this);
                }
            }
        }

        public bool IsAvailable
        {
            get
            {
                try
                {
                    // Any exception raised while checking counts as unavailable.
                    return m_sFilePath != null && m_sFilePath != "" && File.Exists(m_sFilePath);
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool IsWalletOrKeychain
        {
            get
            {
                return IsWallet || IsKeychain;
            }
        }

        public bool IsWallet
        {
            get
            {
                // This extension check ignores case.
                return m_sFilePath != null && m_sFilePath != "" && Path.GetExtension(m_sFilePath).ToLower() == Main.WALLETSUFFIX;
            }
        }
        public bool IsEsf
        {
            get
            {
                return m_sFilePath != null && m_sFilePath != "" && Path.GetExtension(m_sFilePath) == ".esf";
            }
        }


        public bool IsKeychain
        {
            get
            {
                // This extension comparison is case-sensitive.
                return m_sFilePath != null && m_sFilePath != "" && Path.GetExtension(m_sFilePath) == ".spm";
            }
        }


        public static string GetDeletedMarkerFilename(string sFileName)
        {
            // Example: Home.wlt gives Home.deleted; any directory part is dropped.
            return Path.GetFileNameWithoutExtension(sFileName) + ".deleted";
        }

        /// <summary>
        /// Temp file for token to server.
        /// </summary>
        /// <param name="sFileName"></param>
        /// <returns></returns>
        public static string CreateDeletedMarkerTempFile(string sFileName)
        {
            string sDeletedFilename = GetDeletedMarkerFilename(sFileName);
            // The JSON records the deletion time from NTPServerRequest, and an existing temp file
            // with the same name is overwritten.
            string sTime = JsonParser.DateTimeToString(NTPServerRequest.Get(), true);
            string sFilePath = Path.Combine(Path.GetTempPath(), sDeletedFilename);
            File.WriteAllText(sFilePath, "{ \"deleted_at\" : \"" + sTime + "\" }");
            return sFilePath;
        }


        /// <summary>
        /// Write an Information to cloudsync that file will be deleted (also deletes all cloudsynced keychains because deleted wallets should not be srestored)/
        /// </summary>
        /// <param name="sFileName"></param>
        /// <returns></returns>
        public static string CreateDeletedMarkerFile(string sFileName)
        {
            string sDeletedFilename = GetDeletedMarkerFilename(sFileName);
            string sTime = NTPServerRequest.Get().ToString("yyyy-MM-ddTHH:mm:ssZ");
            string sFilePath = Path.Combine(App.Singleton.MyDocumentsPath, sDeletedFilename);

            // An existing marker is left untouched, so the first recorded deletion time is kept.
            if (!File.Exists(sFilePath))
            {
                File.WriteAllText(sFilePath, "{ \"deleted_at\" : \"" + sTime + "\" }");
            }

            return sFilePath;
        }

        public SubFileSecurityFlags FileSecurityFlags { get { return m_nSecFlags; } }
        public Guid FileGuid { get { return m_tFileGuid; } }

        public SubFileResult Check()
        {
            // A missing path or file is reported as PasswordIncorrect, the same result as a wrong
            // password.
            if (m_sFilePath == null || m_sFilePath == "")
            {
                return SubFileResult.PasswordIncorrect;
            }
            if (!File.Exists(m_sFilePath))
            {
                return SubFileResult.PasswordIncorrect;
            }

            // Flags and GUID are reset first, so a failed Select leaves them empty.
            m_nSecFlags = 0;
            m_tFileGuid = Guid.Empty;

            SubFile aSubFile = new SubFile();
            // Select reads the header without a password, and the file is closed again right
            // after.
            SubFileResult nResult = aSubFile.Select(m_sFilePath);
            if (nResult == SubFileResult.Ok)
            {
                m_nSecFlags = aSubFile.SecurityFlags;
                m_tFileGuid = aSubFile.FileGuid;
                aSubFile.Close();
                // do not set modifiedtimeutc! 
            }


            return nResult;
        }

        public virtual SubFileResult Create(string sPassword)
        {
            SubFile aSubFile = new SubFile();
            SubFileResult nResult = aSubFile.Create(m_sFilePath, 512, sPassword, 0, Main.WALLETTYPEGUID, 0, SubFileCipher.Rijndael256Sha256);
            // On success the SubFile stays open in m_aSubFile and Main builds a new wallet with
            // default content. On failure the SubFile is closed.
            if (nResult == SubFileResult.Ok)
            {
                m_nSecFlags = aSubFile.SecurityFlags;
                m_tFileGuid = aSubFile.FileGuid;
                m_aSubFile = aSubFile;
                Main.CreateModel(aSubFile);
            }
            else
            {
                aSubFile.Close();
            }
            return nResult;
        }

        public virtual SubFileResult Open(string sPassword)
        {
            SubFile aSubFile = new SubFile();
            SubFileResult nResult = aSubFile.Select(m_sFilePath);
            // A failed Select returns before any password is tried.
            if (nResult != SubFileResult.Ok)
            {
                return nResult;
            }

            nResult = aSubFile.Open(sPassword);

            if (nResult == SubFileResult.Ok)
            {
                m_nSecFlags = aSubFile.SecurityFlags;
                m_tFileGuid = aSubFile.FileGuid;
                m_aSubFile = aSubFile;
                // The open SubFile is kept for Close and ChangePassword, and Main loads the wallet
                // from it.
                Main.OpenModel(aSubFile);
            }
            else
            {
                aSubFile.Close();
            }
            return nResult;
        }

        public virtual void Close(bool fExpunge)
        {
            if (m_aSubFile != null)
            {
                // The model is closed first, so its folders are flushed into the SubFile while it
                // is still open.
                Main.CloseModel(m_aSubFile,fExpunge);

                // A dirty close stamps the file with the current NTP time. Through the setter,
                // this updates the manager's map and notifies the manager.
                if (m_aSubFile.Close() == SubFileCloseResult.Dirty)
                {
                    ModifiedTime = NTPServerRequest.Get();
                }
                m_aSubFile = null;
                
                
            }
            // Flags and GUID are cleared even when no file was open.
            m_nSecFlags = 0;
            m_tFileGuid = Guid.Empty;
        }

        public virtual bool ChangePassword(string sNewPassword)
        {
            if (m_aSubFile != null)
            {
                // The flags are refreshed from the SubFile whether or not the change succeeded.
                SubFileResult nResult = m_aSubFile.ChangePassword(sNewPassword, 0, 0);
                m_nSecFlags = m_aSubFile.SecurityFlags;
                return nResult == SubFileResult.Ok;
            }    
            else 
            {
                return false;
            }        
        }


        public CloudFile CloudFile
        {
            get
            {
                return m_aCloudFile;
            }
            set
            {
                m_aCloudFile = value;
            }
        }


        public WalletSyncState SyncState
        {
            get
            {
                WalletSyncState nCloudSyncState = WalletSyncState.Unknown;
                // With no cloud the result is NoCloud, and with no cloud file information it is
                // Unknown, before any file is examined.
                if (!m_aManager.CloudAvailable)
                {
                    nCloudSyncState = WalletSyncState.NoCloud;
                }
                else if (!m_aManager.CloudHaveFileInfos)
                {
                    nCloudSyncState = WalletSyncState.Unknown;
                }
                else
                {

                    bool fFileExists = IsAvailable;
                    if (m_aCloudFile != null)
                    {
                        if (fFileExists)
                        {
                            DateTime dtLocal = ModifiedTime;
                            DateTime dtRemote = m_aCloudFile.Modified;
                            // Times within GLITCHSECONDS count as in sync. Example: local 10:00:00
                            // and remote 10:00:15 differ by 15 seconds, giving InSync, while
                            // remote 10:00:30 gives LocalOutdated.
                            if (Math.Abs((dtRemote - dtLocal).TotalSeconds) <= WalletInfo.GLITCHSECONDS)
                            {
                                nCloudSyncState = WalletSyncState.InSync;
                            }
                            else
                            {
                                if (dtLocal < dtRemote)
                                {
                                    nCloudSyncState = WalletSyncState.LocalOutdated;
                                }
                                else if (dtLocal > dtRemote)
                                {
                                    nCloudSyncState = WalletSyncState.RemoteOutdated;
                                }
                            }
                        }
                        else
                        {
                            // A cloud copy without a local file is RemoteOnly.
                            nCloudSyncState = WalletSyncState.RemoteOnly;
                        }

                    }
                    else if (fFileExists)
                    {
                        // A local file with no cloud copy is LocalOnly; when neither exists, the
                        // state stays Unknown.
                        nCloudSyncState = WalletSyncState.LocalOnly;
                    }
                }
                return nCloudSyncState;
            }
        }

        public override string ToString()
        {
            string sFileName = WalletName;
            return sFileName == null ? "" : sFileName;
        }


        public virtual int CompareTo(object aObject)
        {
            // The cast throws InvalidCastException for any argument that is not a WalletInfo.
            WalletInfo aWalletInfo = (WalletInfo)aObject;

            // Wallets and keychains sort before other files, and within each group names are
            // compared ignoring case.
            if (IsWalletOrKeychain && !aWalletInfo.IsWalletOrKeychain)
                return -1;
            if (!IsWalletOrKeychain && aWalletInfo.IsWalletOrKeychain)
                return 1;
            return String.Compare(WalletName, aWalletInfo.WalletName, StringComparison.InvariantCultureIgnoreCase);
        }
    }


    class WalletListChangedEventArgs : EventArgs
    {
        public bool AfterFindAllFiles { get; set; }

        public WalletListChangedEventArgs(bool fAfterFindAllFiles)
        {
            this.AfterFindAllFiles = fAfterFindAllFiles;
        }        
    }



}
