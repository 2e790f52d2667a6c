/*
 * Packs a keychain's entry files into one timestamped container file and unpacks them again. The
 * container starts with a 4-byte header length, then a UTF-8 JSON array of filename, size and
 * modified records, then the raw bytes of each entry in array order. Each payload's offset is
 * therefore the header end plus the sizes of the payloads before it. CreateFile writes a container
 * once enough local entries exist. ExtractEntries restores entries that are missing locally or
 * older than the container's copy. IsThresholdExceeded compares the local files with the loaded
 * header to decide when a new container is due, and after a successful write or read every other
 * local container of the same wallet is deleted.
 */
using Newtonsoft.Json.Linq;
using Quatetec;
using Galvira.AppBase;
using Galvira.SubFileSystem;
using Galvira.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Galvira
{
    class KeychainContainerFile
    {
        KeychainInfo m_aInfo;
        string m_sFileName;
        FileModifiedTimes m_aModifiedTimes;
        /// <summary>
        /// GUIDs of entries deleted elsewhere; ExtractEntries never restores an entry whose GUID is
        /// listed here. It may be null, which means none are listed.
        /// </summary>
        List<string> m_vDeletedEntries; 
        /// <summary>
        /// Header records keyed by plain file name. Null means no container has been read or
        /// written, and then every local file counts as changed.
        /// </summary>
        Dictionary<string, KeychainContainerFileEntry> m_vEntries;
        /// <summary>
        /// Number of new or changed local entries that calls for a new container; -1 switches the
        /// check off.
        /// </summary>
        int m_iCreationThreshold;
        public const string FILE_EXTENSION = "entries";
        /// <summary>
        /// Creation timestamp embedded in the file name; 0 means no container file is known yet.
        /// </summary>
        long m_tsCreated;

        public KeychainContainerFile(KeychainInfo aInfo, FileModifiedTimes aModifiedTimes,  List<string> vDeletedEntries = null, long tsCreated = 0)
        {
            m_aInfo = aInfo;
            m_aModifiedTimes = aModifiedTimes;
            m_vDeletedEntries = vDeletedEntries;
            m_tsCreated = tsCreated;
			App.Singleton.Logging.Log("Container: CTOR DeletedEntries count: " + (m_vDeletedEntries == null ? "null" : m_vDeletedEntries.Count.ToString()));

            m_vEntries = null;
            m_iCreationThreshold = 10;

            // Without a timestamp, FileName and FilePath stay null until CreateFile assigns them,
            // so Exists and ExtractEntries report false in the meantime.
            if (m_tsCreated != 0)
            { 
                m_sFileName = GetFileName(m_aInfo.WalletName, m_tsCreated);                
            }
        }


        public static string GetFileName(string sName, long ts)
        {
            // Produces Name_<timestamp>.entries. GetTimestampFromFilename accepts only names whose
            // timestamp part is exactly 10 characters.
            return sName + "_" + TimeHelper.GetString(ts,false) + "." + FILE_EXTENSION;
        }

        public string FileName { get { return m_sFileName; } }

        public string FilePath
        {
            get
            {
                // With no name there is no path, and File.Exists then returns false for callers
                // such as Exists.
                if (FileName == null)
                    return null;
                // The container sits in the keychain file's directory, which is also where the
                // entry files live.
                return Path.Combine(Path.GetDirectoryName(m_aInfo.FilePath), this.FileName);
            }
        }

        /// <summary>
        /// Liste pn gelöschten Kennwörtern werden explizit als property vorgegeben, damit keine zyrkuläre Abhängigkeit
        /// im Konstruktor mit KeychainInfo entsteht.
        /// 
        /// Es kann einen null Wert enthalten.
        /// 
        /// </summary>
        public List<string> DeletedEntries {  set { m_vDeletedEntries = value; } }

        public int CreationThreshold { get { return m_iCreationThreshold; } }

        /// <summary>
        /// Wenn keine Dateien über die Platforms hochgeladen werden, dann gibt es beim letzten herunterladen keine Dateien.
        /// Deshalb wird es dann nicht mehr ausgewertet.
        /// </summary>
        /// <param name="vCloudFiles"></param>
        public void DeactivateContainerOnLackOfCloudContainerfiles(Dictionary<string, Util.CloudFile> vCloudFiles)
        {
            // Any cloud file with the .entries extension counts, whichever wallet it belongs to.
            // If none is found the threshold becomes -1, which IsThresholdExceeded treats as never
            // exceeded, and nothing here sets it back.
            bool fContainerFileFound = false;
            foreach (var pair in vCloudFiles)
            {
                if (Path.GetExtension(pair.Key) == "." + KeychainContainerFile.FILE_EXTENSION)
                {
                    fContainerFileFound = true; 
                    break;
                }
            }

            if (!fContainerFileFound)
                m_iCreationThreshold = -1;
            
        }


        internal KeychainInfo KeychainInfo
        {
            get { return m_aInfo; }
        }

        /// <summary>
        /// Convert a 4-byte integer to a byte array of 4 bytes, little-endian format.
        /// Works with positive and negative integers.
        /// </summary>
        /// <param name="vb"></param>
        /// <param name="nOffset"></param>
        /// <param name="nValue"></param>
        public static void ConvertToBytes(byte[] vb, int nOffset, int nValue)
        {
            // Each step stores the low 8 bits and then shifts right; the arithmetic shift keeps
            // the sign bits for negative values. Example: 300 (0x12C) gives 2C 01 00 00, and -1
            // gives FF FF FF FF.
            vb[nOffset++] = (byte)nValue;
            nValue >>= 8;
            vb[nOffset++] = (byte)nValue;
            nValue >>= 8;
            vb[nOffset++] = (byte)nValue;
            nValue >>= 8;
            vb[nOffset] = (byte)nValue;
        }

        public bool Exists()
        {
            return File.Exists(FilePath);
        }

        public bool IsNewerThanContainerEntryVersion(string sEntryFilePath)
        {
            string sEntryFileName = System.IO.Path.GetFileName(sEntryFilePath);
            // With no header loaded, or with the file missing from the header, the local file is
            // treated as newer and so counts toward a new container.
            if (m_vEntries == null)
            {
                return true;
            }
            if (!m_vEntries.ContainsKey(sEntryFileName))
            {
                return true;
            }

            // The modified-times map is keyed by full path, while the header is keyed by plain
            // name. Only a strictly later local time counts as newer; equal times do not.
            DateTime dtLocal = m_aModifiedTimes[sEntryFilePath];
            DateTime dtContainer= m_vEntries[sEntryFileName].Modified; 

            return (dtLocal - dtContainer).TotalSeconds > 0;
        }
        

        public static long? GetTimestampFromFilename(string sFileName, string sKeychainName)
        {
            if (Path.GetExtension(sFileName) != "." + KeychainContainerFile.FILE_EXTENSION)
            {
                return null;
            }

            // The name must begin with the keychain name followed by an underscore.
            if (!sFileName.StartsWith(sKeychainName + "_"))
            {
                return null;
            }

            // The last underscore must be the one right after the keychain name. For keychain
            // Keys, a file Keys_old_1234567890.entries belongs to keychain Keys_old and is
            // rejected.
            if (sFileName.LastIndexOf('_') != sKeychainName.Length)
            {
                return null;
            }

            // String muss finishen
            // "_" + TS + "." + FILE_EXTENSION;
            int iTSLength = "0".Length * 10;
            // Example: keychain Keys gives 4 + 1 + 10 + 1 + 7 = 23, which matches
            // Keys_1234567890.entries.
            int iExpectedFileNameLgth = sKeychainName.Length + 1 + iTSLength + 1 + KeychainContainerFile.FILE_EXTENSION.Length;
            if (sFileName.Length != iExpectedFileNameLgth)
            {
                return null;
            }

            // TS:
            string sTimestamp = sFileName.Substring(sKeychainName.Length + 1, iTSLength);
            long tstamp = 0;
            // A non-numeric timestamp part makes the name invalid instead of throwing.
            if (!long.TryParse(sTimestamp, out tstamp))
            {
                return null;
            }

            return tstamp;
                
        }

        /// <summary>
        /// True if the file extension is entries. If a KeychainInfo is provided, the file name must also carry a timestamp.
        /// </summary>
        /// <param name="sFilePath"></param>
        /// <param name="aInfo"></param>
        /// <returns></returns>
        public static bool IsContainerFile(string sFilePath, KeychainInfo aInfo)
        {
            bool fIsExtensionOk = Path.GetExtension(sFilePath) == "." + KeychainContainerFile.FILE_EXTENSION;

            if (aInfo == null)
            {
                return fIsExtensionOk;                  // then don't check TS. Wallet Keychain file can have same name as another one
            }
            else if (!fIsExtensionOk)
            {
                return false;
            }
            else
            {
                // When a keychain is given, the name must also belong to that keychain and carry a
                // parsable timestamp.
                return GetTimestampFromFilename(Path.GetFileName(sFilePath),aInfo.WalletName).HasValue;
            }
        }

        /// <summary>
        /// Returns the largest timestamp among the names that parse for this keychain, or null if
        /// none do. Paths are reduced to file names first, so both local paths and cloud keys can
        /// be passed in.
        /// </summary>
        static long? GetLatestTimestamp(KeychainInfo aInfo, List<string> list)
        {
            long? latest = null;

            foreach (string sFilePath in list)
            {
                long? ts = GetTimestampFromFilename(System.IO.Path.GetFileName(sFilePath), aInfo.WalletName);
                if (ts.HasValue)
                { 
                    if ((! latest.HasValue) || ts.Value > latest.Value)
                    {
                        latest = ts;
                    }
                }
            }
            return latest;
        }

        public static List<string> GetLocalFiles(KeychainInfo aInfo)
        {
            // The wildcard pattern only prefilters the files. IsContainerFile then drops any name
            // that is not exactly the keychain name, an underscore and a 10-character timestamp.
            IEnumerable<string> enumerable = Directory.EnumerateFiles(Path.GetDirectoryName(aInfo.FilePath), aInfo.WalletName + "_*."+FILE_EXTENSION);
            
            List<string> vFiles = new List<string>();
            foreach (string sFilePath  in enumerable)
            {
                if (IsContainerFile(sFilePath, aInfo))
                {
                    vFiles.Add(sFilePath);
                }
            }
            return vFiles;
        }

        
        public static long? GetLatestLocalTimestamp(KeychainInfo aInfo)
        {
            // No IsContainerFile filter is applied here, because GetLatestTimestamp already
            // ignores names it cannot parse.
            IEnumerable<string> enumerable = Directory.EnumerateFiles(Path.GetDirectoryName(aInfo.FilePath), aInfo.WalletName + "_*." + FILE_EXTENSION);

            List<string> vAllFiles = new List<string>();
            vAllFiles.AddRange(enumerable);

            return GetLatestTimestamp(aInfo, vAllFiles);
        }
        public static long? GetLatestCloudTimeStamp(KeychainInfo aInfo, Dictionary<string, Util.CloudFile> vCloudFiles)
        {
            // Cloud file keys are treated as names, and only their file-name part is parsed.
            return GetLatestTimestamp(aInfo, vCloudFiles.Keys.ToList());
        }


        public bool IsThresholdExceeded()
        {
            // A threshold of -1 is set by DeactivateContainerOnLackOfCloudContainerfiles and
            // disables the check.
            if (m_iCreationThreshold == -1)
            {
                return false;
            }

            // aModifiedTimes nicht ist synchron wenn der Benutzer das Repository wechesl,
            // deshalb wird es von uns direkt aktualisiert (tested).
            int iModifiedCount = 0;
            // Hidden files are included, the same list that CreateFile packs.
            List<string> vLocalFileList = m_aInfo.GetLocalFiles(withHidden: true);
            if (m_vEntries == null)
            {
                // With no header loaded, every local file counts as changed, so the total is
                // compared. Example: with threshold 10, ten local files already reach it.
                return vLocalFileList.Count >= m_iCreationThreshold;
            }

            foreach (string sFile in vLocalFileList)
            {
                // Example: with threshold 10 and 12 local files, of which 3 are newer than the
                // header, the count is 3 and the result is false.
                if (IsNewerThanContainerEntryVersion(sFile))
                {
                    iModifiedCount++;
                }
            }


            App.Singleton.Logging.Log("Container: IsThresholdExceeded modified: " + iModifiedCount.ToString());
            return iModifiedCount >= m_iCreationThreshold;
        }


        /// <summary>
        /// It extracts all entry files of container.entries to KeychainPath and sets Modified Times in Quatetec DB.
        /// </summary>
        public bool ExtractEntries()
        {
            App.Singleton.Logging.Log("Container: Extract for: " + m_aInfo.FilePath);


            // A missing or unnamed container clears the loaded header, so later threshold checks
            // count every local file.
            if (!File.Exists(FilePath))
            {
                // sets m_vEntries auf null
                m_vEntries = null;
                return false;
            }


            App.Singleton.Logging.Log("Container: Extract DeletedEntries count: " + (m_vDeletedEntries == null ? "null" : m_vDeletedEntries.Count.ToString()));

            // A header that is already loaded means extraction already ran or the container was
            // just created, so nothing is read again.
            if (this.m_vEntries != null)
            {
                return true;
            }

            m_vEntries = new Dictionary<string, KeychainContainerFileEntry>();
            int iExtracted = 0;
            int iInitFileEntriesCount = -1;
            BinaryReader reader = null;
            try
            {
                reader = new BinaryReader(new FileStream(this.FilePath, FileMode.Open));
                // The first 4 bytes hold the JSON header length, as written by ConvertToBytes.
                int nJsonLength = BitConverter.ToInt32(reader.ReadBytes(4), 0);
                byte[] byteArray = reader.ReadBytes(nJsonLength);
                // The header must be a JSON array; anything else aborts before any entry is
                // extracted.
                JsonValue[] vInitFileEntries = JsonValue.Parse(Encoding.UTF8.GetString(byteArray)).ValueAsArray;
                if (vInitFileEntries == null)
                {
					Galvira.AppBase.App.Singleton.Logging.Message("Error loading init file header. No Array");
                    reader.Close();
                    m_vEntries = null;
                    return false;
                }

                iInitFileEntriesCount = vInitFileEntries.Length;
                // Payloads begin right after the header and follow one another in header order.
                int nReadPosition = 4 + nJsonLength;


                for (int index = 0; index < vInitFileEntries.Length; ++index)
                {
                    IDictionary<string, JsonValue> oDict = vInitFileEntries[index].ValueAsObject;
                    string sFilename = oDict["filename"].ValueAsString;
                    int size = (int)oDict["size"].ValueAsNumber;
                    DateTime modifiedDate = oDict["modified"].ValueAsDateTime;

                    // Names with a directory part, and . or .., are skipped so that nothing is
                    // written outside the keychain directory. The offset still advances so the
                    // later payloads stay aligned.
                    if (!IsPlainEntryFileName(sFilename))
                    {
                        App.Singleton.Logging.Log("Container: Skipping entry " + index.ToString() + " with invalid file name");
                        nReadPosition += size;
                        continue;
                    }

                    string sEntryFilePath = Path.Combine(Path.GetDirectoryName(m_aInfo.FilePath), sFilename);

                    // The entry GUID is derived from the file name so it can be matched against
                    // the deleted entries.
                    string sGuid = WalletManager.GetEntryGuidFromFilename(sFilename, m_aInfo.WalletName);

                    // Every valid record is registered, even one whose bytes are not extracted, so
                    // that IsThresholdExceeded compares against the container's version.
                    m_vEntries[sFilename] = new KeychainContainerFileEntry(sFilename, size, modifiedDate);

                    // It must be newer then local modified time
                    bool fGuidWasDeleted = m_vDeletedEntries != null && m_vDeletedEntries.Contains(sGuid);

                    DateTime localModifiedAt = m_aModifiedTimes[sEntryFilePath];
                    bool fContainerIsNewer =  (localModifiedAt < modifiedDate);

                    // An entry is written only if it was not deleted elsewhere and is either
                    // missing locally or older than the container's time.
                    if (!fGuidWasDeleted && (!File.Exists(sEntryFilePath) || fContainerIsNewer))
                    {
                        // Up to three attempts are made. After three failures the local file is
                        // left as it was and the loop moves on to the next entry.
                        for (int errorCount = 0; errorCount < 3; errorCount++)
                        {
                            try
                            {
                                // Seeking to the computed offset on every attempt lets a retry
                                // read the same bytes again.
                                reader.BaseStream.Seek(nReadPosition, SeekOrigin.Begin);
                                byte[] aryBytesEntry = reader.ReadBytes(size);
                                File.WriteAllBytes(sEntryFilePath, aryBytesEntry);
                                // Recording the container's time makes the local file match the
                                // header, so it does not count as changed.
                                m_aModifiedTimes[sEntryFilePath] = modifiedDate;
                                iExtracted++;
                                break;
                            }
                            catch (Exception ex)
                            {
                                App.Singleton.Logging.Exception(ex, "extracting entry " + index.ToString() + " Errorcount " + errorCount.ToString(), true);
                            }
                        }
                    }
                    // Moves past this payload whether or not it was extracted.
                    nReadPosition += size;
                }
                reader.Close();

            }
            catch (Exception ex)
            {
                // Any read or parse failure discards the partial header, so the container is
                // treated as unread.
                App.Singleton.Logging.Exception(ex, "Cannot read or open init file.", true);
                if (reader != null)
                    reader.Close();
                m_vEntries = null;
                return false;
            }
            // The modified-times store is saved only when at least one file was actually written.
            if (iExtracted > 0)
            {
                m_aModifiedTimes.Save(false);
            }
            // Every other container file of this wallet is deleted, keeping only the one just
            // read.
            DeleteOldFiles(FilePath);

			Galvira.AppBase.App.Singleton.Logging.Log("Container: Extracted  extracted: " + iExtracted.ToString() + " / " + iInitFileEntriesCount.ToString());
            return true;
        }


        private static bool IsPlainEntryFileName(string sFilename)
        {
            // Accepts only a bare file name: Path.GetFileName must return it unchanged, so names
            // such as a/b or ../x fail.
            return !string.IsNullOrEmpty(sFilename)
                && sFilename != "."
                && sFilename != ".."
                && Path.GetFileName(sFilename) == sFilename;
        }

        /// <summary>
        /// One header record. Modified is the value that IsNewerThanContainerEntryVersion compares
        /// against.
        /// </summary>
        private class KeychainContainerFileEntry
        {

            string m_sFilename;
            int m_size;
            DateTime m_dtModified;
            public DateTime Modified { get { return m_dtModified; } }
            public KeychainContainerFileEntry(string sFilename, int size, DateTime dtModified)
            {
                m_sFilename = sFilename;
                m_size = size;
                m_dtModified = dtModified;
            }

            public override string ToString()
            {
                return m_sFilename + " [" + m_size.ToString() + "] " + m_dtModified.ToString();
            }
        }

        public bool CreateFile()
        {
            App.Singleton.Logging.Log("Create Init-File for: " + m_aInfo.FilePath);

            App.Singleton.Logging.Log("Container: CreateFile");

            // The header map is rebuilt from scratch. If the threshold check below returns early,
            // the map stays empty rather than null.
            m_vEntries = new Dictionary<string, KeychainContainerFileEntry>();
            string s_json = "{}";

            var list = m_aInfo.GetLocalFiles(withHidden: true);

            // With a threshold of -1 this check never returns early.
            if (list.Count < m_iCreationThreshold)
            {
                return false;
            }

            JsonValue[] vJsonObjectEntries = new JsonValue[list.Count];

            int idx = 0;
            foreach (string s in list)
            {
                string sFilename = System.IO.Path.GetFileName(s);
                // The size is read now, and the header promises exactly this many bytes for the
                // payload.
                long size = (new System.IO.FileInfo(s)).Length;

                DateTime dtModified = m_aModifiedTimes[s];

                JsonValue entry = new JsonValue(JsonType.Object);
                entry["filename"] = new JsonValue(JsonType.String, sFilename);
                entry["size"] = new JsonValue(JsonType.Number, (double)size);
                entry["modified"] = new JsonValue(m_aModifiedTimes[s]);


                vJsonObjectEntries[idx] = entry;

                // The size is narrowed to int, the type the reader uses for it.
                m_vEntries[sFilename] = new KeychainContainerFileEntry(sFilename, (int) size, dtModified);
                idx++;
            }

            JsonValue array = new JsonValue(JsonType.Array, vJsonObjectEntries);

            try
            {
                s_json = array.ToString();
            }

            catch (Exception ex)
            {
                App.Singleton.Logging.Exception(ex, "ContainerFile.Create", true);
                m_vEntries = null;
                return false;
            }

            // The creation time comes from NTPServerRequest rather than the local clock and
            // becomes the timestamp in the file name.
            DateTime nistDateTime = NTPServerRequest.Get();
            m_tsCreated = TimeHelper.GetTimestamp(nistDateTime, false);

            this.m_sFileName = GetFileName(m_aInfo.WalletName, m_tsCreated);

            App.Singleton.Logging.Log("Container: CreateFile " + m_sFileName);

            string sNewFilePath = Path.GetDirectoryName(m_aInfo.FilePath);
            sNewFilePath = Path.Combine(sNewFilePath, this.FileName);


            BinaryWriter writer = null;
            try
            {
                // FileMode.Create overwrites any existing file of the same name.
                writer = new BinaryWriter(new FileStream(sNewFilePath, FileMode.Create));
                
                byte[] jsonArray = Encoding.UTF8.GetBytes(s_json);
                int nJsonLength = jsonArray.Length;

                byte[] vbJsonLength = new byte[4];
                // Writes the header length as 4 little-endian bytes.
                ConvertToBytes(vbJsonLength, 0, nJsonLength);
                writer.Write(vbJsonLength);
                writer.Write(jsonArray);

                int nWritePosition = 4 + nJsonLength;

                foreach (string s in list)
                {
                    int iError = 0;
                    byte[] aryBytesEntry;
                    do
                    {
                        try
                        {
                            aryBytesEntry = File.ReadAllBytes(s);
                            // Seeking to the running offset lets a retry overwrite a partly
                            // written payload from its start.
                            writer.Seek(nWritePosition, SeekOrigin.Begin);
                            writer.Write(aryBytesEntry);
                            nWritePosition += aryBytesEntry.Length;
                            break;                            
                        }
                        catch (IOException ex)
                        {
                            App.Singleton.Logging.Exception(ex, "Read/Write entry " + iError.ToString(), true);
                            iError++; 
                        }
                    } while (iError < 3);
                    // Three failed attempts abort the whole container; the IOException is caught
                    // by the handler below.
                    if (iError == 3)
                        throw new IOException("Cannot read entry " + s);
                }
                writer.Close();
            }
            catch (IOException ex)
            {
                // Only IOException is handled here. On failure, the partial file is removed and
                // the header is discarded.
                App.Singleton.Logging.Exception(ex, "Cannot write init file.", true);
                if (writer != null)
                {
                    writer.Close();
                    File.Delete(sNewFilePath);      // its offsets would not match its header
                }
                m_vEntries = null;
                return false;
            }
            // Older container files are removed only after a complete write, so a failed write
            // leaves them in place.
            DeleteOldFiles(sNewFilePath);
            
            App.Singleton.Logging.Log("Container: Done with  " + list.Count.ToString() + " entries");
            return true;
        }
        private void DeleteOldFiles(string sCurrentNotToDelete)
        {
            // Deletes every container of this wallet that GetLocalFiles finds, except the given
            // path, comparing the paths as exact strings.
            foreach (string sOldFile in KeychainContainerFile.GetLocalFiles(this.m_aInfo))
            {
                if (sOldFile != sCurrentNotToDelete)
                {
                    File.Delete(sOldFile);
                }
            }
        }


    }
}
