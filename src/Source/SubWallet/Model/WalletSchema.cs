/*
 * Holds a record schema, meaning its GUID, names, icon names and an ordered list of fields and
 * subheaders, and loads it from or saves it to an XML file. Load opens the file and hands a
 * positioned reader to ReadXml, which expects elements in a fixed order; Save, SaveAs and
 * SaveCopyAs all write through WriteXml. The file name doubles as state: a schema counts as a user
 * schema exactly while it has one, and Save and Delete do nothing without it. Clone and Copy
 * duplicate the field list so edits to a copy's fields leave the original alone.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Galvira.Util;


namespace Galvira.SubWallet.Model
{
    // ========================================================================
    // WalletSchema
    // ========================================================================

    /// <summary>
    /// Each WalletSchema represents a static wallet schema, as described in an .swschema.xml schema file.
    /// </summary>

    public class WalletSchema : ICloneable
    {
        private string                      m_sSchemaGUID;
        private string                      m_sFileName;
        private string                      m_sName;
        private string                      m_sPresetName;
        private string                      m_sDescription;
        private string                      m_sExternalNameColumn;
        private string                      m_sExternalNotesColumn;
        private string                      m_sTableIconName;
        private string                      m_sRecordIconName;
        private ArrayList                   m_vaFields;
        /// <summary>
        /// Set only by ReadXml; when true, Name and PresetName come from localized text instead of
        /// the stored values.
        /// </summary>
        private bool                        m_fIsKeychainSchema;


        // ============================================================
        // Schema Mangement
        // ============================================================

        public WalletSchema()
        {
            // A new schema gets a fresh GUID; the internal constructor keeps a GUID supplied by
            // the caller instead.
            m_sSchemaGUID = WalletModel.GenerateGUID();
            m_vaFields = new ArrayList();
        }

        internal WalletSchema(string sSchemaGUID)
        {
            m_sSchemaGUID = sSchemaGUID;
            m_vaFields = new ArrayList();
        }

        public object Clone()
        {
            // MemberwiseClone shares the strings, which are immutable, but would also share the
            // field list, so a new list is filled with cloned fields.
            WalletSchema aClone = (WalletSchema)MemberwiseClone();
            aClone.m_vaFields = new ArrayList();
            foreach (WalletSchemaField aField in this.m_vaFields)
            {
                aClone.m_vaFields.Add(aField.Clone());
            }
            return (aClone);
        }

        public WalletSchema Copy()
        {
            WalletSchema aClone = (WalletSchema)this.Clone();
            // The copy becomes a distinct schema with a new GUID and no preset name, but it keeps
            // the file name, so Save on the copy writes to the same file unless SaveAs is called
            // first.
            aClone.m_sSchemaGUID = WalletModel.GenerateGUID();
            aClone.m_sPresetName = null;
            return (aClone);
        }

        public void Clear()
        {
            // Clearing the file name makes UserSchema false; the GUID, the external column names
            // and the keychain flag are kept.
            m_sFileName = null;
            m_sName = null;
            m_sPresetName = null;
            m_sDescription = null;
            m_sTableIconName = null;
            m_sRecordIconName = null;
            m_vaFields.Clear();
        }


        // ============================================================
        // Properties
        // ============================================================

        public string SchemaGUID
        {
            get { return (m_sSchemaGUID); }
            set { m_sSchemaGUID = value; }
        }

        public string FileName
        {
            get { return (m_sFileName); }
        }

        public bool UserSchema
        {
            get { return (m_sFileName != null); }
        }

        public string Name
        {
            get
            {
                // For keychain schemas the stored name serves as a key into the localized text,
                // e.g. a raw name X looks up SchemaEntrytypename__X; RawName returns the stored
                // value unchanged.
                return (this.IsKeychainSchema
                    ? Txt.Get("SchemaEntrytypename__" + m_sName, null)
                    : m_sName);
            }

            set
            {
                m_sName = value;
            }
        }

        public string RawName
        {
            get { return (m_sName); }
        }

        public string PresetName
        {
            get { 
                // Keychain schemas ignore the stored preset name and look up SchemaFoldername__
                // followed by the raw name instead.
                return (this.IsKeychainSchema
                    ? Txt.Get("SchemaFoldername__" + m_sName, null)
                    : m_sPresetName);
            }
        }

        public string Description
        {
            get { return (m_sDescription); }
            set { m_sDescription = value; }
        }

        public string ExternalNameColumn
        {
            get { return (m_sExternalNameColumn); }
        }

        public string ExternalNotesColumn
        {
            get { return (m_sExternalNotesColumn); }
        }

        public string TableIconName
        {
            get { return (m_sTableIconName); }
            set { m_sTableIconName = value; }
        }

        public string RecordIconName
        {
            get { return (m_sRecordIconName); }
            set { m_sRecordIconName = value; }
        }

        public IList Fields
        {
            get { return (m_vaFields); }
        }

        public bool IsKeychainSchema
        {
            get { return (m_fIsKeychainSchema); }
        }

        public WalletSchemaField FindField(string sColName)
        {
            // Linear search that returns the first field whose column name equals sColName
            // exactly, or null when none does.
            foreach (WalletSchemaField aField in m_vaFields)
            {
                if (aField.ColName == sColName)
                {
                    return (aField);
                }
            }
            return (null);
        }


        // ============================================================
        // Folder information
        // ============================================================

        public WalletFolderInfo GetFolderInfo()
        {
            // Uses the raw stored name, not the localized Name, so keychain schemas report the key
            // form here.
            return (new WalletFolderInfo
                {
                    Name = m_sName,
                    IconName = m_sTableIconName,
                    ObjectType = WalletObjectType.Table,
                    SchemaGUID = m_sSchemaGUID,
                    UserSchema = this.UserSchema,
                });
        }


        // ============================================================
        // I/O
        // ============================================================

        public static WalletSchema Load(string sFileName)
        {
            WalletSchema aSchema = new WalletSchema();
            // Setting the file name before reading makes the loaded schema a user schema from the
            // start.
            aSchema.m_sFileName = sFileName;

            using (Stream aStream = File.OpenRead(sFileName))
            {
                XmlTextReader aXmlReader = new XmlTextReader(aStream);
                // With no resolver, DTDs and external entities named in the file are not fetched;
                // ignoring whitespace lets the IsStartElement checks in ReadXml land directly on
                // elements.
                aXmlReader.XmlResolver = null;
                aXmlReader.WhitespaceHandling = WhitespaceHandling.None;
                // MoveToContent skips the XML declaration and comments, so ReadXml starts on the
                // WalletSchema element.
                aXmlReader.MoveToContent();
                aSchema.ReadXml(aXmlReader);
                aXmlReader.Close();
            }

            return (aSchema);
        }

        public void Save()
        {
            // A schema that was never loaded from or saved to a file is not written anywhere.
            if (m_sFileName == null)
            {
                return;
            }

            SaveCopyAs(m_sFileName);
        }

        public void SaveAs(string sFileName)
        {
            // The file name is stored before writing, so UserSchema is true even if the write
            // throws.
            m_sFileName = sFileName;
            SaveCopyAs(m_sFileName);
        }

        public void SaveCopyAs(string sFileName)
        {
            // File.Create truncates an existing file; the writer is closed inside the using block
            // before the stream is disposed.
            using (Stream aStream = File.Create(sFileName))
            {
                XmlTextWriter aXmlWriter = new XmlTextWriter(aStream, null);
                this.WriteXml(aXmlWriter);
                aXmlWriter.Flush();
                aXmlWriter.Close();
            }
        }

        public void Delete()
        {
            if (m_sFileName == null)
            {
                return;
            }

            // If File.Delete throws, the file name is kept and the schema stays a user schema.
            File.Delete(m_sFileName);
            m_sFileName = null;
        }


        // ============================================================
        // XmlIO
        // ============================================================

        internal void ReadXml(XmlReader aXmlReader)
        {
            // Elements must come in this fixed order; optional ones are tested with
            // IsStartElement, and an element out of place makes the next required read throw an
            // XmlException.
            aXmlReader.ReadStartElement("WalletSchema");

            m_sSchemaGUID = aXmlReader.ReadElementString("GUID");
            if (aXmlReader.IsStartElement("Preset"))
            {
                // Preset and PluralName are accepted but their contents are discarded.
                aXmlReader.Skip();
            }
            m_sName = aXmlReader.ReadElementString("Name");
            if (aXmlReader.IsStartElement("PresetName"))
            {
                m_sPresetName = aXmlReader.ReadElementString();
            }
            if (aXmlReader.IsStartElement("PluralName"))
            {
                aXmlReader.Skip();
            }
            if (aXmlReader.IsStartElement("Description"))
            {
                m_sDescription = aXmlReader.ReadElementString();
            }
            if (aXmlReader.IsStartElement("ExternalNameColumn"))
            {
                m_sExternalNameColumn = aXmlReader.ReadElementString();
            }
            if (aXmlReader.IsStartElement("ExternalNotesColumn"))
            {
                m_sExternalNotesColumn = aXmlReader.ReadElementString();
            }
            if (aXmlReader.IsStartElement("TableIconName"))
            {
                m_sTableIconName = aXmlReader.ReadElementString();
            }
            if (aXmlReader.IsStartElement("RecordIconName"))
            {
                m_sRecordIconName = aXmlReader.ReadElementString();
            }
            if (aXmlReader.IsStartElement("IsKeychainSchema"))
            {
                // ReadElementContentAsBoolean accepts XML Schema boolean text such as true, false,
                // 1 or 0.
                m_fIsKeychainSchema = aXmlReader.ReadElementContentAsBoolean();
            }

            // After the optional elements the reader sits on Fields; an empty <Fields/> has no end
            // tag, so it is skipped instead of being opened.
            if (aXmlReader.IsEmptyElement)
            {
                // an empty Fields element has nothing to read
                aXmlReader.Skip();
            }
            else
            {
                aXmlReader.ReadStartElement("Fields");
                for (;;)
                {
                    // A SubHeader holds only a Caption and becomes a field of type SubHeader; any
                    // element other than SubHeader or Field ends the loop.
                    if (aXmlReader.IsStartElement("SubHeader"))
                    {
                        aXmlReader.ReadStartElement();
                        string sCaption = aXmlReader.ReadElementString("Caption");
                        aXmlReader.ReadEndElement();
                        WalletSchemaField aField = new WalletSchemaField(this);
                        aField.Type = WalletFieldType.SubHeader;
                        aField.Caption = sCaption;
                        m_vaFields.Add(aField);
                        continue;
                    }
                    else if (aXmlReader.IsStartElement("Field"))
                    {
                        WalletSchemaField aField = new WalletSchemaField(this);
                        // Field elements are parsed by WalletSchemaField and appended, so the list
                        // keeps document order.
                        aField.ReadXml(aXmlReader);
                        m_vaFields.Add(aField);
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                // Closes Fields; an unknown element left inside Fields makes this throw.
                aXmlReader.ReadEndElement();
            }

            aXmlReader.ReadEndElement();
        }

        internal void WriteXml(XmlWriter aXmlWriter)
        {
            // Writes elements in the order ReadXml reads them; Description and the icon names are
            // written only when set, while PresetName, the external column names and the keychain
            // flag are not written.
            aXmlWriter.WriteStartElement("WalletSchema");
            aXmlWriter.WriteElementString("GUID", m_sSchemaGUID);
            aXmlWriter.WriteElementString("Name", m_sName);
            if (m_sDescription != null)
            {
                aXmlWriter.WriteElementString("Description", m_sDescription);
            }
            if (m_sTableIconName != null)
            {
                aXmlWriter.WriteElementString("TableIconName", m_sTableIconName);
            }
            if (m_sRecordIconName != null)
            {
                aXmlWriter.WriteElementString("RecordIconName", m_sRecordIconName);
            }

            aXmlWriter.WriteStartElement("Fields");
            foreach (WalletSchemaField aField in m_vaFields)
            {
                // Subheaders are written back as Caption-only elements, matching the SubHeader
                // branch of ReadXml.
                if (aField.Type == WalletFieldType.SubHeader)
                {
                    aXmlWriter.WriteStartElement("SubHeader");
                    aXmlWriter.WriteElementString("Caption", aField.Caption);
                    aXmlWriter.WriteEndElement();
                }
                else
                {
                    aField.WriteXml(aXmlWriter);
                }
            }
            aXmlWriter.WriteEndElement();

            aXmlWriter.WriteEndElement();
        }


        // ============================================================
        // Debug
        // ============================================================

        public override string ToString()
        {
            // Uses Name, so keychain schemas show their localized name.
            return (Name);
        }
    }
}
