using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Quatetec.Encryption
{
    /// <summary>
    /// A keychain: the header file <Name>.spm holds the keychain and the meta data of its entries,
    /// each entry lives in <Name>_<guid>.spe and its attached file in <Name>_<guid>.bin.
    /// Every file is an EncryptedContainer of UTF-8 JSON (attachments: the file's bytes).
    /// A keychain without a Path lives in memory only.
    /// </summary>
    public class Keychain
    {
        public const string HEADER_EXTENSION = ".spm";
        public const string ENTRY_EXTENSION = ".spe";
        public const string ATTACHMENT_EXTENSION = ".bin";

        private string m_sName;
        private string m_sPath;
        private byte[] m_vKey;
        private bool m_fReadOnly;
        private Dictionary<string, GenericEntry> m_vEntries = new Dictionary<string, GenericEntry>();

        public static string LanguageCode { get; set; }

        public Keychain()
        {
        }

        public string Name
        {
            get { return m_sName; }
            set { m_sName = value; }
        }

        public string Path
        {
            get { return m_sPath; }
            set { m_sPath = value; }
        }

        public string HeaderFilePath
        {
            get { return m_sPath == null ? null : System.IO.Path.Combine(m_sPath, m_sName + HEADER_EXTENSION); }
        }

        internal byte[] Key
        {
            get { return m_vKey; }
        }

        internal bool IsStored
        {
            get { return m_sPath != null && !m_fReadOnly; }
        }

        /// <summary>
        /// Starts a new, empty keychain.
        /// </summary>
        public int Create()
        {
            m_vEntries = new Dictionary<string, GenericEntry>();
            m_fReadOnly = false;
            return (int)ErrorCodes.RESULT_SUCCESS;
        }

        public void SetPassword(string sPassword)
        {
            m_vKey = DeriveKey(sPassword);
        }

        internal static byte[] DeriveKey(string sPassword)
        {
            CPassword aPassword = new CPassword();
            aPassword.Assign(sPassword);
            return aPassword.GetDerivedPassword();
        }

        public bool CheckPassword()
        {
            string sHeader = HeaderFilePath;
            if (sHeader == null || !File.Exists(sHeader))
                return false;

            EncryptedContainer ec = new EncryptedContainer();
            ec.Create();
            ec.Path = sHeader;
            ec.Prefetch();
            ec.SetPassword(m_vKey, true);
            return ec.CheckPassword();
        }

        /// <summary>
        /// Opens the keychain: 0 ok, 2 header not found, 3 wrong password.
        /// With fMetaOnly only the header is read, each entry reads its file on entry.Open(false).
        /// </summary>
        public int Open(bool fMetaOnly, bool fReadOnly)
        {
            byte[] vHeader;
            int nResult = ReadFile(HeaderFilePath, m_vKey, out vHeader);
            if (nResult != (int)ErrorCodes.RESULT_SUCCESS)
                return nResult;

            m_fReadOnly = fReadOnly;
            KeychainHeader aHeader = JsonConvert.DeserializeObject<KeychainHeader>(Encoding.UTF8.GetString(vHeader));
            Dictionary<string, GenericEntry> vMeta = new Dictionary<string, GenericEntry>();
            foreach (GenericEntry aMeta in aHeader.Entries)
                vMeta[aMeta.GetGuid()] = aMeta;

            m_vEntries = new Dictionary<string, GenericEntry>();
            foreach (string sGuid in GetEntryFileGuids())
            {
                GenericEntry aMeta;
                vMeta.TryGetValue(sGuid, out aMeta);
                GenericEntry aEntry = GenericEntry.Create(sGuid, aMeta);
                aEntry.Keychain = this;
                m_vEntries[sGuid] = aEntry;

                if (!fMetaOnly)
                    aEntry.Open(false);
            }

            return (int)ErrorCodes.RESULT_SUCCESS;
        }

        private IEnumerable<string> GetEntryFileGuids()
        {
            int nGuidLength = Guid.Empty.ToString().Length;
            foreach (string sFile in Directory.GetFiles(m_sPath, m_sName + "_*" + ENTRY_EXTENSION))
            {
                string sFileName = System.IO.Path.GetFileName(sFile);
                if (sFileName.Length == m_sName.Length + 1 + nGuidLength + ENTRY_EXTENSION.Length)
                    yield return sFileName.Substring(m_sName.Length + 1, nGuidLength);
            }
        }

        /// <summary>
        /// Writes the header and every changed entry.
        /// </summary>
        public int Close()
        {
            if (!IsStored)
                return (int)ErrorCodes.RESULT_SUCCESS;

            foreach (GenericEntry aEntry in m_vEntries.Values)
                aEntry.Save(false);

            SaveHeader();
            return (int)ErrorCodes.RESULT_SUCCESS;
        }

        private void SaveHeader()
        {
            KeychainHeader aHeader = new KeychainHeader();
            aHeader.Name = m_sName;
            aHeader.LanguageCode = LanguageCode;
            aHeader.Entries = m_vEntries.Values.ToList();
            string sJson = JsonConvert.SerializeObject(aHeader, new JsonSerializerSettings { ContractResolver = new MetaContractResolver() });
            WriteFile(HeaderFilePath, m_vKey, EncryptionLayer.ROUNDS, Encoding.UTF8.GetBytes(sJson));
        }

        /// <summary>
        /// Re-encrypts header, entries and attachments with a new password: 0 ok, 3 old password wrong.
        /// </summary>
        public int ChangePassword(string sNewPassword)
        {
            int nResult = Open(false, false);
            if (nResult != (int)ErrorCodes.RESULT_SUCCESS)
                return nResult;

            Dictionary<GenericEntry, byte[]> vAttachments = new Dictionary<GenericEntry, byte[]>();
            foreach (GenericEntry aEntry in m_vEntries.Values)
            {
                byte[] vData;
                if (ReadFile(aEntry.AttachmentPath, m_vKey, out vData) == (int)ErrorCodes.RESULT_SUCCESS)
                    vAttachments[aEntry] = vData;
            }

            SetPassword(sNewPassword);

            foreach (GenericEntry aEntry in m_vEntries.Values)
            {
                aEntry.Save(true);
                if (vAttachments.ContainsKey(aEntry))
                    WriteFile(aEntry.AttachmentPath, m_vKey, EncryptionLayer.ROUNDS_ENTRY, vAttachments[aEntry]);
            }
            SaveHeader();
            return (int)ErrorCodes.RESULT_SUCCESS;
        }

        public void AttachEntry(GenericEntry aEntry)
        {
            aEntry.Keychain = this;
            m_vEntries[aEntry.GetGuid()] = aEntry;
        }

        public void CloseEntry(GenericEntry aEntry)
        {
            aEntry.Close();
        }

        public GenericEntry GetEntry(string sTitle)
        {
            return m_vEntries.Values.FirstOrDefault(aEntry => aEntry.Title == sTitle);
        }

        public Dictionary<string, GenericEntry> GetEntries()
        {
            return m_vEntries;
        }

        internal static int ReadFile(string sFilePath, byte[] vKey, out byte[] vData)
        {
            vData = null;
            if (sFilePath == null || !File.Exists(sFilePath))
                return (int)ErrorCodes.RESULT_FILE_NOT_FOUND;

            EncryptedContainer ec = new EncryptedContainer();
            ec.Create();
            ec.Path = sFilePath;
            ec.Prefetch();
            ec.SetPassword(vKey, true);
            int nResult = ec.Open();
            if (nResult == (int)ErrorCodes.RESULT_SUCCESS)
                vData = ec.GetData();
            return nResult;
        }

        internal static void WriteFile(string sFilePath, byte[] vKey, int nRounds, byte[] vData)
        {
            EncryptedContainer ec = new EncryptedContainer();
            ec.Create();
            ec.Rounds = nRounds;
            ec.Path = sFilePath;
            ec.SetPassword(vKey, true);
            ec.SetData(vData, vData.Length);
            ec.Close();
        }

        private class KeychainHeader
        {
            public string Name { get; set; }
            public string LanguageCode { get; set; }
            public List<GenericEntry> Entries { get; set; }
        }

        /// <summary>
        /// The header keeps only the meta data of an entry.
        /// </summary>
        private class MetaContractResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            protected override IList<Newtonsoft.Json.Serialization.JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                return base.CreateProperties(type, memberSerialization).Where(aProperty => aProperty.DeclaringType != typeof(GenericEntry) || GenericEntry.META.Contains(aProperty.PropertyName)).ToList();
            }
        }

        [JsonObject(MemberSerialization.OptIn)]
        public class GenericEntry
        {
            public enum EntryType
            {
                Password,
                BankAccount,
                CreditCard,
                PersonalIdentity,
                PrivateFavorite,
            }

            internal static readonly string[] META = { "guid", "title", "type", "lastmodified" };

            [JsonProperty("guid")]
            private string m_sGuid;
            [JsonProperty("data")]
            private Dictionary<string, string> m_vData = new Dictionary<string, string>();
            [JsonProperty("userdata")]
            private Dictionary<string, string> m_vUserData = new Dictionary<string, string>();
            [JsonProperty("attachment")]
            private string m_sAttachmentName;

            private byte[] m_vAttachment;
            private bool m_fLoaded;
            private bool m_fDirty;

            public GenericEntry(EntryType nType)
                : this(nType, System.Guid.NewGuid().ToString())
            {
                m_fLoaded = true;
                Touch();
            }

            [JsonConstructor]
            internal GenericEntry(EntryType nType, string sGuid)
            {
                Type = nType;
                m_sGuid = sGuid;
            }

            /// <summary>
            /// An entry of the type and with the meta data the header keeps for it (none: a password entry).
            /// </summary>
            internal static GenericEntry Create(string sGuid, GenericEntry aMeta)
            {
                EntryType nType = aMeta == null ? EntryType.Password : aMeta.Type;
                GenericEntry aEntry;
                if (nType == EntryType.Password)
                    aEntry = new PasswordEntry(sGuid);
                else if (nType == EntryType.BankAccount)
                    aEntry = new BankAccountEntry(sGuid);
                else
                    aEntry = new GenericEntry(nType, sGuid);
                if (aMeta != null)
                {
                    aEntry.m_sTitle = aMeta.m_sTitle;
                    aEntry.LastModified = aMeta.LastModified;
                }
                return aEntry;
            }

            internal Keychain Keychain { get; set; }

            [JsonProperty("type")]
            [JsonConverter(typeof(StringEnumConverter))]
            public EntryType Type { get; private set; }

            public string Title
            {
                get { return m_sTitle; }
                set
                {
                    if (m_sTitle != value)
                    {
                        m_sTitle = value;
                        Touch();
                    }
                }
            }
            [JsonProperty("title")]
            private string m_sTitle;

            /// <summary>
            /// Last change in Unix seconds.
            /// </summary>
            [JsonProperty("lastmodified")]
            public long LastModified { get; private set; }

            public string Note
            {
                get { return GetData("Note", ""); }
                set { SetData("Note", value); }
            }

            public bool Dirty
            {
                get { return m_fDirty; }
            }

            public string GetGuid()
            {
                return m_sGuid;
            }

            public string FileName
            {
                get { return Keychain == null ? null : Keychain.Name + "_" + m_sGuid + ENTRY_EXTENSION; }
            }

            public string FilePath
            {
                get { return Keychain == null || Keychain.Path == null ? null : System.IO.Path.Combine(Keychain.Path, FileName); }
            }

            internal string AttachmentPath
            {
                get { return FilePath == null ? null : System.IO.Path.ChangeExtension(FilePath, ATTACHMENT_EXTENSION); }
            }

            private void Touch()
            {
                LastModified = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                m_fDirty = true;
            }

            /// <summary>
            /// Reads the entry's file unless it was read already (or fReload).
            /// </summary>
            public int Open(bool fReload)
            {
                if ((m_fLoaded && !fReload) || FilePath == null)
                    return (int)ErrorCodes.RESULT_SUCCESS;

                byte[] vData;
                int nResult = ReadFile(FilePath, Keychain.Key, out vData);
                if (nResult == (int)ErrorCodes.RESULT_SUCCESS)
                {
                    JsonConvert.PopulateObject(Encoding.UTF8.GetString(vData), this, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                    m_fLoaded = true;
                    m_fDirty = false;
                }
                return nResult;
            }

            /// <summary>
            /// Writes the entry when it changed; its data stays readable.
            /// </summary>
            public void Close()
            {
                Save(false);
            }

            /// <summary>
            /// Writes the entry (and its attached file) when it changed or fForce; true when written.
            /// </summary>
            public bool Save(bool fForce)
            {
                if (!(m_fDirty || fForce) || Keychain == null || !Keychain.IsStored || !m_fLoaded)
                    return false;

                WriteFile(FilePath, Keychain.Key, EncryptionLayer.ROUNDS_ENTRY, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this)));
                if (m_vAttachment != null)
                {
                    WriteFile(AttachmentPath, Keychain.Key, EncryptionLayer.ROUNDS_ENTRY, m_vAttachment);
                    m_vAttachment = null;
                }
                m_fDirty = false;
                return true;
            }

            public bool DataContainsKey(string sKey)
            {
                return m_vData.ContainsKey(sKey);
            }

            public string GetData(string sKey, string sDefault)
            {
                string sValue;
                return m_vData.TryGetValue(sKey, out sValue) ? sValue : sDefault;
            }

            public Dictionary<string, string> GetData()
            {
                return m_vData;
            }

            public void SetData(string sKey, string sValue)
            {
                m_vData[sKey] = sValue;
                Touch();
            }

            public void SetUserData(string sKey, string sValue)
            {
                m_vUserData[sKey] = sValue;
                Touch();
            }

            /// <summary>
            /// Attaches a file: its bytes are written encrypted beside the entry when it is saved.
            /// </summary>
            public void AttachFile(string sFilePath)
            {
                m_vAttachment = File.ReadAllBytes(sFilePath);
                m_sAttachmentName = System.IO.Path.GetFileName(sFilePath);
                Touch();
            }
        }

        public class PasswordEntry : GenericEntry
        {
            public PasswordEntry() : base(EntryType.Password)
            {
            }

            internal PasswordEntry(string sGuid) : base(EntryType.Password, sGuid)
            {
            }
        }

        public class BankAccountEntry : GenericEntry
        {
            public BankAccountEntry() : base(EntryType.BankAccount)
            {
            }

            internal BankAccountEntry(string sGuid) : base(EntryType.BankAccount, sGuid)
            {
            }
        }
    }
}
