using System;
using System.IO;

using System.Collections;
using System.Drawing;

using Galvira.Csv;
using Galvira.Util;


namespace Galvira.SubWallet.Model
{
    // ====================================================================
    // WalletObject
    // ====================================================================

    /// <summary>
    /// Abstract base class for all wallet objects (tables and records).
    /// </summary>
    public abstract class WalletObject : IWalletObject
    {
        protected WalletFolder              m_aFolder;                  // the collection folder, never null
        protected WalletObjectType          m_nObjectType;              // either WalletObjectType.Table or WalletObjectType.Record
        protected CsvRecord                 m_aCsvRecord;

        protected int                       m_nOID;                     // a locally generated, table-unique object identifier
        protected int                       m_nUpdateStamp;             // UNIX time of the last update, or 0 if never updated

        protected int                       m_nSuspendUpdateCount;      // how many times to update without saving
        protected bool                      m_fDirty;                   // if the object needs to be saved

        private WalletObjects               m_aObjectsCollection;


        internal const string COLNAME_OID             = "OID";
        internal const string COLNAME_UPDATESTAMP     = "UpdateStamp";
        internal const string COLNAME_NAME            = "Name";
        internal const string COLNAME_ICONNAME        = "IconName";
        internal const string COLNAME_NOTES           = "Notes";

        // built-in columns - inserted in this order at the beginning of a WalletObject's CsvRecord
        private const int COLINDEX_OID                = 0;
        private const int COLINDEX_UPDATESTAMP        = 1;
        private const int COLINDEX_NAME               = 2;
        private const int COLINDEX_ICONNAME           = 3;
        private const int COLINDEX_NOTES              = 4;


        // ============================================================
        // Construction
        // ============================================================

        protected WalletObject()
        {
        }

        protected WalletObject(WalletFolder aFolder, WalletObjectType nObjectType)
        {
            m_aFolder = aFolder;
            m_nObjectType = nObjectType;
            m_aCsvRecord = new CsvRecord(aFolder.GetCsvTable());
            // A new object has no OID until the OID getter first runs, so OIDs are handed out only
            // for objects that are actually used.
            m_nOID = WalletModel.INVALIDOID; // not generated yet; flag to generate when requested
            // A new object starts dirty so that the first EndUpdate or WriteRecord persists it.
            m_fDirty = true;
        }


        // ============================================================
        // Properties
        // ============================================================

        /// <summary>
        /// Gets the collection folder that contains this object.
        /// </summary>
        /// <value>The folder that owns this wallet object.</value>

        public WalletFolder Folder { get { return m_aFolder; } }


        /// <summary>
        /// Gets the parent table's WalletObjects collection.
        /// </summary>
        /// <value>The items collection.</value>

        public WalletObjects ObjectsCollection { get { return m_aObjectsCollection; } }


        // ============================================================
        // Update and save mechanics
        // ============================================================

        public void BeginUpdate()
        {
            m_nSuspendUpdateCount++;
        }

        public void EndUpdate()
        {
            // Saves only when the outermost EndUpdate runs and something changed in between. Begin
            // and End calls must be balanced: an extra EndUpdate leaves the count negative, and
            // _Update then never saves again.
            if (--m_nSuspendUpdateCount == 0 && m_fDirty)
            {
                _Save();
            }
        }


        // ============================================================
        // String data indexer (by column and by name)
        // ============================================================

        /// <summary>
        /// Gets or sets the value of a column by index.
        /// </summary>
        /// <value>The value.</value>
        public string this[int nColIndex]
        {
            get
            {
                return (m_aCsvRecord[nColIndex]);
            }

            set
            {
                m_aCsvRecord[nColIndex] = value;
                _Update();
            }
        }

        /// <summary>
        /// Gets or sets the value of a named column.
        /// </summary>
        /// <value>The value.</value>
        public virtual string this[string sColName]
        {
            get
            {
                return (m_aCsvRecord[sColName]);
            }

            set
            {
                m_aCsvRecord[sColName] = value;
                _Update();
            }
        }


        // ============================================================
        // Essential properties
        // ============================================================

        /// <summary>
        /// Cleans the object to a default state.
        /// </summary>
        public void Clean()
        {
            // Subclass cleanup runs before the values are wiped, while they can still be read.
            // Clean does not call _Update, so nothing is marked dirty or saved.
            OnDeleteObject();
            m_aCsvRecord.Clean();
        }

        /// <summary>
        /// Touches the wallet object, bringing its update stamp up to date without making other changes.
        /// Before using, call BeginUpdate() to suspend the saving of the parent table.
        /// </summary>
        public void Touch()
        {
            _Update();
        }

        /// <summary>
        /// Gets the number of columns in the object. The value is always 5 (or higher), since built-in
        /// columns cannot be deleted.
        /// </summary>
        /// <value>The column count.</value>
        public int ColCount { get { return (m_aCsvRecord.NumValues); } }

        /// <summary>
        /// Gets the type of the object.
        /// </summary>
        public virtual WalletObjectType ObjectType { get { return (m_nObjectType); } }

        /// <summary>
        /// Gets the object identifier.
        /// </summary>
        /// <value>The object identifier.</value>
        public virtual int OID
        {
            get
            {
                // Lazily assigns the OID on first read. Any getter call, including ToString and
                // _Find, can therefore assign it.
                if (m_nOID == WalletModel.INVALIDOID)
                {
                    m_nOID = WalletModel.GenerateOID();
                }
                return (m_nOID);
            }
        }

        /// <summary>
        /// Gets the time when the object was most recently updated.
        /// </summary>
        /// <value>The timestamp.</value>
        public virtual int UpdateStamp { get { return (m_nUpdateStamp); } }


        // ============================================================
        // Common properties
        // ============================================================

        /// <summary>
        /// Gets or sets the name of the wallet object.
        /// </summary>
        /// <value>The name.</value>
        public virtual string Name
        {
            get
            {
                return (m_aCsvRecord[COLINDEX_NAME]);
            }

            set
            {
                m_aCsvRecord[COLINDEX_NAME] = value;
                _Update();
            }
        }

        /// <summary>
        /// Gets or sets the name of the wallet object's icon, without extension.
        /// </summary>
        /// <value>The icon name.</value>
        public virtual string IconName
        {
            get
            {
                return (m_aCsvRecord[COLINDEX_ICONNAME]);
            }

            set
            {
                m_aCsvRecord[COLINDEX_ICONNAME] = value;
                _Update();
            }
        }

        /// <summary>
        /// Gets the icon to display for this object.
        /// </summary>
        /// <value>The icon.</value>
        public virtual Icon Icon
        {
            get
            {
                return (m_aFolder.Wallet.GetIcon(this));
            }
        }

        /// <summary>
        /// Gets or sets the notes.
        /// </summary>
        /// <value>The notes.</value>
        public virtual string Notes
        {
            get
            {
                return (m_aCsvRecord[COLINDEX_NOTES]);
            }

            set
            {
                m_aCsvRecord[COLINDEX_NOTES] = value;
                _Update();
            }
        }


        // ============================================================
        // Common methods
        // ============================================================

        public virtual void ExportHTML(TextWriter aWriter)
        {
            // each object is rendered as a table followed by a div for remaining notes
            WalletPreviewItem[] aPreviewItems = GetPreviewItems();
            if (aPreviewItems != null)
            {
                aWriter.Write("<table>");
                for (int i = 0; i < aPreviewItems.Length; i++)
                {
                    WalletPreviewItem aItem = aPreviewItems[i];
                    aWriter.Write(aItem.ToHtmlTableRow());
                }
                aWriter.Write("</table>");
            }

            string sNotes = this.Notes;
            // An empty string still produces an empty notes div; only null suppresses it.
            if (sNotes != null)
            {
                aWriter.Write("<div class=\"notes\">");
                // Notes are HTML-encoded so that markup characters in user text appear literally.
                aWriter.Write(System.Net.WebUtility.HtmlEncode(sNotes));
                aWriter.Write("</div>");
            }
        }

        public virtual Image GetPreviewImage()
        {
            return (null);
        }

        public virtual WalletPreviewItem[] GetPreviewItems()
        {
            return (null);
        }

        internal virtual void OnInitDefault()
        {
        }

        /// <summary>
        /// A subclass overrides this method to implement any special handling that must be done when an object is deleted.
        /// </summary>

        internal virtual void OnDeleteObject()
        {
        }

        internal virtual bool OnCopyHere(WalletObject aFromObject)
        {
            return (true);
        }

        internal virtual bool OnMatchSearchPattern(string sSearchPattern)
        {
            return (false);
        }

        /// <summary>
        /// Reads a record from the specified CsvReader into this object.
        /// </summary>
        /// <param name="aCsvReader"></param>
        /// <param name="bEnsureNewOID"></param>

        internal bool ReadRecord(CsvReader aCsvReader, bool bEnsureNewOID = false)
        {
            // A read that yields no values means there are no more records. The object is then
            // left unchanged apart from whatever the reader put into the record.
            if (aCsvReader.ReadRecord(m_aCsvRecord) == 0)
            {
                return (false);
            }

            // A missing or unparseable OID gets a fresh one. bEnsureNewOID replaces even a valid
            // stored OID.
            int nOID = Txt.TryParseInt32(m_aCsvRecord[COLINDEX_OID], WalletModel.INVALIDOID);
            if (nOID == WalletModel.INVALIDOID)
            {
                // if the entry doesn't have an OID, give it one
                nOID = WalletModel.GenerateOID();
            }
            if (bEnsureNewOID)
            {
                nOID = WalletModel.GenerateOID();
            }
            m_nOID = nOID;
            // A missing, unparseable or negative stamp becomes the current time, so a loaded
            // object never keeps a negative stamp.
            int nUpdateStamp = Txt.TryParseInt32(m_aCsvRecord[COLINDEX_UPDATESTAMP], -1);
            if (nUpdateStamp < 0)
            {
                nUpdateStamp = WalletModel.GenerateTimeStamp();
            }
            m_nUpdateStamp = nUpdateStamp;
            // The object counts as clean even when its OID or stamp was just generated. Those
            // values stay only in the fields until WriteRecord puts them back into the record.
            m_fDirty = false;
            return (true);
        }

        internal void WriteRecord(CsvWriter aCsvWriter)
        {
            // Columns 0 and 1 are refreshed from the fields just before writing, because the
            // record's own OID and stamp text can be stale. Reading OID here also generates one if
            // it is still invalid.
            m_aCsvRecord[COLINDEX_OID] = OID.ToString();
            m_aCsvRecord[COLINDEX_UPDATESTAMP] = UpdateStamp.ToString();
            aCsvWriter.WriteRecord(m_aCsvRecord);
            m_fDirty = false;
        }

        /// <summary>
        /// Rebuilds the record on the folder's current column layout. Built-in columns are copied
        /// by position and schema fields by name. Columns not in the schema are dropped.
        /// </summary>
        internal void MigrateRecord()
        {
            WalletSchema aSchema = m_aFolder.GetSchema();
            CsvRecord aMigratedRecord = new CsvRecord(m_aFolder.GetCsvTable());
            aMigratedRecord[COLINDEX_OID] = m_aCsvRecord[COLINDEX_OID];
            aMigratedRecord[COLINDEX_UPDATESTAMP] = m_aCsvRecord[COLINDEX_UPDATESTAMP];
            aMigratedRecord[COLINDEX_NAME] = m_aCsvRecord[COLINDEX_NAME];
            aMigratedRecord[COLINDEX_ICONNAME] = m_aCsvRecord[COLINDEX_ICONNAME];
            aMigratedRecord[COLINDEX_NOTES] = m_aCsvRecord[COLINDEX_NOTES];
            foreach (WalletSchemaField aField in aSchema.Fields)
            {
                // SubHeader fields have no column of their own, so they are skipped.
                if (aField.Type != WalletFieldType.SubHeader)
                {
                    string sColName = aField.ColName;
                    aMigratedRecord[sColName] = m_aCsvRecord[sColName];
                }
            }
            m_aCsvRecord = aMigratedRecord;
        }

        internal void SetValueWithoutSaving(string sColName, string sValue)
        {
            m_aCsvRecord[sColName] = sValue;
            m_fDirty = true;
        }

        internal void SetObjectsCollection(WalletObjects aObjectsCollection)
        {
            m_aObjectsCollection = aObjectsCollection;
        }


        // ============================================================
        // Save mechanics
        // ============================================================

        /// <summary>
        /// Marks the object as "dirty" and schedules it for saving. Each subclass of WalletObject is responsible
        /// for calling this method whenever a publicly published value is changed by other means than its
        /// indexer, e.g. when the icon changes.
        /// </summary>

        protected void _Update()
        {
            // Each change saves the whole folder table at once unless a BeginUpdate is pending.
            // Wrap batches of edits in BeginUpdate/EndUpdate to write once.
            m_fDirty = true;
            if (m_nSuspendUpdateCount == 0)
            {
                _Save();
            }
        }

        /// <summary>
        /// Always refreshes the update stamp, but writes the table only while attached to a
        /// collection. Detached objects therefore change only in memory. m_fDirty is not cleared
        /// here.
        /// </summary>
        private void _Save()
        {
            m_nUpdateStamp = WalletModel.GenerateTimeStamp();
            if (m_aObjectsCollection != null)
            {
                m_aFolder.SaveTable();
            }
        }


        // ============================================================
        // Debug
        // ============================================================

        public override string ToString()
        {
            return (Name + " (" + OID.ToString() + ")");
        }


        // ============================================================
        // Utility
        // ============================================================

        public static string PrepareUrl(string sUrl)
        {
            if (sUrl == null)
            {
                return ("");
            }
            if (!sUrl.StartsWith("http://") && !sUrl.StartsWith("https://") && !sUrl.StartsWith("ftp://"))
            {
                sUrl = "http://" + sUrl;
            }
            try
            {
                UriBuilder aUrlBldr = new UriBuilder(sUrl);
                string sHost = aUrlBldr.Host;
                System.Globalization.IdnMapping aIdn = new System.Globalization.IdnMapping();
                // Unicode host names are converted to Punycode so that the returned URI is all
                // ASCII.
                sHost = aIdn.GetAscii(sHost); // convert any Unicode host names to Punycode
                aUrlBldr.Host = sHost;
                return (aUrlBldr.Uri.AbsoluteUri);
            }
            catch (UriFormatException)
            {
                return ("");
            }
        }

        /// <summary>
        /// Gets the URL for an object, using the "Domain" field.
        /// </summary>
        /// <value>The URL.</value>

        public virtual string URL
        {
            get
            {
                // This reads the column named "Domain" through the virtual indexer. A subclass
                // indexer override therefore applies here.
                return (PrepareUrl(this["Domain"]));
            }
        }

    }


    // ========================================================================
    // WalletObjectComparer
    // ========================================================================

    /// <summary>
    /// Compares wallet objects by OID.
    /// </summary>

    sealed class WalletObjectComparer : IComparer
    {
        public static WalletObjectComparer Comparer = new WalletObjectComparer();

        public int Compare(object x, object y)
        {
            // Either argument may be a wallet object or a boxed int OID. This lets a bare OID be
            // compared against objects; any other type throws InvalidCastException.
            IWalletObject aObject1 = x as IWalletObject;
            int nOID1 = aObject1 != null ? aObject1.OID : (int)x;

            IWalletObject aObject2 = y as IWalletObject;
            int nOID2 = aObject2 != null ? aObject2.OID : (int)y;

            return(nOID1 - nOID2);
        }
    }


    // ========================================================================
    // WalletObjectNameComparer
    // ========================================================================

    /// <summary>
    /// Compares wallet objects by Name.
    /// </summary>

    sealed class WalletObjectNameComparer : IComparer
    {
        public static WalletObjectNameComparer Comparer = new WalletObjectNameComparer();

        public int Compare(object x, object y)
        {
            IWalletObject aObject1 = x as IWalletObject;
            string sName1 = aObject1 != null ? aObject1.Name : x.ToString();

            IWalletObject aObject2 = y as IWalletObject;
            string sName2 = aObject2 != null ? aObject2.Name : y.ToString();

            // The comparison ignores case. A null Name sorts before any non-null name.
            return (string.Compare(sName1, sName2, true));
        }
    }


    // ========================================================================
    // WalletObjects
    // ========================================================================

    /// <summary>
    /// A collection of WalletObjects, equipped with mechanisms for following object state changes.
    /// It has an OID index for retrieving a particular object by OID.
    /// </summary>

    public sealed class WalletObjects : ICollection
    {
        private WalletFolder                m_aFolder;
        private ArrayList                   m_vObjects;


        internal WalletObjects(WalletFolder aFolder)
        {
            m_aFolder = aFolder;
            m_vObjects = new ArrayList();
        }


        // ============================================================
        // API for adding and removing objects; saves folder when done.
        // ============================================================

        public int Count { get { return (m_vObjects.Count); } }

        public WalletObject GetObject(int nOID)
        {
            int nIndex = _Find(nOID);
            if (nIndex >= 0)
            {
                return ((WalletObject)m_vObjects[nIndex]);
            }
            else
            {
                return (null);
            }
        }

        public int InsertObject(WalletObject aObject)
        {
            int nIndex = InternalInsertObject(aObject);
            m_aFolder.SaveTable();
            return (nIndex);
        }

        public bool DeleteObject(int nOID)
        {
            WalletObject aObject = InternalRemoveObject(nOID);
            if (aObject != null)
            {
                // The object is detached before OnDeleteObject runs, so any _Update it triggers
                // does not save the table. The explicit SaveTable call follows.
                aObject.OnDeleteObject();
                m_aFolder.SaveTable();
                return (true);
            }
            else
            {
                return (false);
            }
        }

        public void DeleteAllObjects()
        {
            // Each object is detached so that later edits on it no longer save this folder. The
            // table is deleted rather than saved.
            foreach (WalletObject aObject in m_vObjects)
            {
                aObject.OnDeleteObject();
                aObject.SetObjectsCollection(null);
            }
            m_vObjects.Clear();
            m_aFolder.DeleteTable();
        }


        // ============================================================
        // Indexer and enumerator protocol
        // ============================================================

        public WalletObject this[int nIndex]
        {
            get
            {
                // An out-of-range index yields null instead of throwing.
                if (nIndex < 0 || nIndex >= m_vObjects.Count)
                {
                    return (null);
                }
                return ((WalletObject)m_vObjects[nIndex]);
            }
        }

        public int IndexOfObject(int nOID)
        {
            int nIndex = _Find(nOID);
            if (nIndex >= 0)
            {
                return (nIndex);
            }
            else
            {
                return (-1);
            }
        }

        public void CopyTo(Array vArray, int nIndex)
        {
            m_vObjects.CopyTo(vArray, nIndex);
        }

        public IEnumerator GetEnumerator()
        {
            return (m_vObjects.GetEnumerator());
        }

        bool ICollection.IsSynchronized
        {
            get { return m_vObjects.IsSynchronized; }
        }

        object ICollection.SyncRoot
        {
            get { return m_vObjects.SyncRoot; }
        }


        // ============================================================
        // Internal methods repeated from above, minus file saving etc
        // ============================================================

        internal int InternalInsertObject(WalletObject aObject)
        {
            // Reading OID assigns one to a new object that has none yet.
            int nIndex = _Find(aObject.OID);
            if (nIndex < 0)
            {
                nIndex = ~nIndex;
            }
            m_vObjects.Insert(nIndex, aObject);
            // Attaching the collection is what makes later edits on the object save the folder
            // table.
            aObject.SetObjectsCollection(this);
            return (nIndex);
        }

        internal WalletObject InternalRemoveObject(int nOID)
        {
            int nIndex = _Find(nOID);
            if (nIndex >= 0)
            {
                return (InternalRemoveAt(nIndex));
            }
            else
            {
                return (null);
            }
        }

        internal WalletObject InternalRemoveAt(int nIndex)
        {
            if (nIndex < 0 || nIndex >= m_vObjects.Count)
            {
                return (null);
            }
            WalletObject aObject = (WalletObject)m_vObjects[nIndex];
            m_vObjects.RemoveAt(nIndex);
            // Once detached, the removed object's edits no longer reach the folder table.
            aObject.SetObjectsCollection(null);
            return (aObject);
        }


        // ============================================================
        // Finding
        // ============================================================

        private int _Find(int nOID)
        {
            // This is a linear scan that returns the first object with a matching OID, or -1 when
            // none matches.
            for (int i = 0; i < m_vObjects.Count; i++)
            {
                WalletObject aObject = (WalletObject)m_vObjects[i];
                if (aObject.OID == nOID)
                {
                    return (i);
                }
            }
            return (-1);
        }
    }
}
