/*
 * Models wallet schemas as XML-backed field definitions plus a table of schemas keyed by GUID.
 * WalletSchemaField reads and writes one Field element in a fixed element order; the field type
 * decides which optional elements apply, and defaults are omitted on write and restored on read.
 * WalletSchemas fills its table at construction: first a hardcoded user/password schema, then the
 * bundled schemas file chosen by UI language, then each XML file in the user schemas folder. A
 * later entry replaces an earlier one with the same GUID. User schemas are saved to and deleted
 * from that folder as GUID-named files.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;


namespace Galvira.SubWallet.Model
{
	/// <summary>
	/// This class defines a single field in a wallet schema.
	/// </summary>
	public class WalletSchemaField : ICloneable
	{
		/// <summary>
		/// Owning schema. Clone shares it rather than copying it, and Caption reads it.
		/// </summary>
		WalletSchema m_aSchema;
		string m_sColName;
		string m_sCaption;
		string m_sDescription;
		WalletFieldType m_nType;
		bool m_fMandatory;
		int m_nMinLength;
		int m_nMaxLength;
		int m_nMaxDecimalPlaces;
		WalletFieldCase m_nCase;
		string m_sCharset;
		ArrayList m_vsChoices;
		/// <summary>
		/// Defaults to true, so fields read from XML without a Visible element stay shown.
		/// </summary>
		bool m_fVisible = true;

		/// <summary>
		/// ReadXml restores this value when MaxLength is absent, and WriteXml omits MaxLength when
		/// it equals this value, so the two must stay in step.
		/// </summary>
		public const int DEFAULTMAXLENGTH = 2048;

		public WalletSchemaField(WalletSchema aSchema)
		{
			m_nMaxLength = WalletSchemaField.DEFAULTMAXLENGTH;
			m_aSchema = aSchema;
		}

		/// <summary>
		/// A shallow copy except for the choices list, which gets its own ArrayList, so adding
		/// choices to the clone leaves the original untouched. The schema reference stays shared.
		/// </summary>
		public object Clone()
		{
			WalletSchemaField field = (WalletSchemaField)this.MemberwiseClone();
			if (m_vsChoices != null)
				field.m_vsChoices = (ArrayList)m_vsChoices.Clone();
			return field;
		}

		public string ColName
		{
			get
			{
				return m_sColName;
			}
			set
			{
				m_sColName = value;
			}
		}
		
		public string Caption
		{
			get
			{
				// For keychain schemas the stored caption is ignored and the text is looked up by
				// key; for example, ColName "UserID" gives the key "SchemaFieldname__UserID".
				if (m_aSchema.IsKeychainSchema)
					return Galvira.Util.Txt.Get("SchemaFieldname__" + ColName, null);
				else
					return m_sCaption;
			}
			set
			{
				m_sCaption = value;
			}
		}
		
		public string Description
		{
			get
			{
				return m_sDescription;
			}
			set
			{
				m_sDescription = value;
			}
		}

		public WalletFieldType Type
		{
			get
			{
				return m_nType;
			}
			set
			{
				m_nType = value;
			}
		}

		public bool Mandatory
		{
			get
			{
				return m_fMandatory;
			}
			set
			{
				m_fMandatory = value;
			}
		}
		public bool Visible
		{
			get
			{
				return m_fVisible;
			}
			set
			{
				m_fVisible = value;
			}
		}

		public int MinLength
		{
			get
			{
				return m_nMinLength;
			}
			set
			{
				m_nMinLength = value;
			}
		}

		public int MaxLength
		{
			get
			{
				return m_nMaxLength;
			}
			set
			{
				m_nMaxLength = value;
			}
		}

		public int MaxDecimalPlaces
		{
			get
			{
				return m_nMaxDecimalPlaces;
			}
			set
			{
				m_nMaxDecimalPlaces = value;
			}
		}

		public WalletFieldCase Case
		{
			get
			{
				return m_nCase;
			}
			set
			{
				m_nCase = value;
			}
		}

		public string Charset
		{
			get
			{
				return m_sCharset;
			}
			set
			{
				m_sCharset = value;
			}
		}

		public string[] Choices
		{
			get
			{
				// Returns a new array on each call, empty rather than null when no choices exist;
				// changing it does not change the field.
				if (m_vsChoices != null)
					return (string[])m_vsChoices.ToArray(typeof(string));
				else
					return new string[0];
			}
		}

		public void ClearChoices()
		{
			// Keeps the list object, so Choices afterwards returns an empty array.
			if (m_vsChoices != null)
				m_vsChoices.Clear();
		}
		public void AddChoice(string sChoice)
		{
			if (m_vsChoices == null)
				m_vsChoices = new ArrayList();
			m_vsChoices.Add(sChoice);
		}

		internal void ReadXml(XmlReader aXmlReader)
		{
			// Elements must come in this order: ColName, Caption and Type (all required), then
			// optional Description, Mandatory and Visible, then the type-dependent elements.
			// IsStartElement does not recognise an element that is out of order, and the final
			// ReadEndElement then throws on it.
			aXmlReader.ReadStartElement("Field");

			m_sColName = aXmlReader.ReadElementString("ColName");
			m_sCaption = aXmlReader.ReadElementString("Caption");
			// Type is parsed first because it decides which of the later elements are read.
			m_nType = _ParseType(aXmlReader.ReadElementString("Type"));
			if (aXmlReader.IsStartElement("Description"))
				m_sDescription = aXmlReader.ReadElementString();
			if (aXmlReader.IsStartElement("Mandatory"))
				m_fMandatory = XmlConvert.ToBoolean(aXmlReader.ReadElementString());
            if (aXmlReader.IsStartElement("Visible"))
                m_fVisible = XmlConvert.ToBoolean(aXmlReader.ReadElementString());

			// Length limits apply to every type except Choice, Date and SubHeader. Both limits are
			// reset to 0 and the default first, so an omitted element means the default.
			if (m_nType == WalletFieldType.Text || m_nType == WalletFieldType.Password || 
				m_nType == WalletFieldType.Number || m_nType == WalletFieldType.Decimal || 
				m_nType == WalletFieldType.Token || m_nType == WalletFieldType.Multiline ||
				m_nType == WalletFieldType.URL || m_nType == WalletFieldType.EMail || m_nType == WalletFieldType.Phone)
			{
				m_nMinLength = 0;
				m_nMaxLength = WalletSchemaField.DEFAULTMAXLENGTH;
				if (aXmlReader.IsStartElement("MinLength"))
					m_nMinLength = XmlConvert.ToInt32(aXmlReader.ReadElementString());
				if (aXmlReader.IsStartElement("MaxLength"))
					m_nMaxLength = XmlConvert.ToInt32(aXmlReader.ReadElementString());
			}
			// Defaults to two decimal places, matching WriteXml, which omits the value when it is
			// 2.
			if (m_nType == WalletFieldType.Decimal)
			{
				m_nMaxDecimalPlaces = 2;
				if (aXmlReader.IsStartElement("MaxDecimalPlaces"))
					m_nMaxDecimalPlaces = XmlConvert.ToInt32(aXmlReader.ReadElementString());
			}
			// Charset applies to the same types as the length limits, minus Number and Decimal.
			if (m_nType == WalletFieldType.Text || m_nType == WalletFieldType.Password || 
				m_nType == WalletFieldType.Token || m_nType == WalletFieldType.Multiline ||
				m_nType == WalletFieldType.URL || m_nType == WalletFieldType.EMail || m_nType == WalletFieldType.Phone)
			{
				if (aXmlReader.IsStartElement("Charset"))
					m_sCharset = aXmlReader.ReadElementString();
			}

			// Case applies only to Text, Token and Multiline.
			if (m_nType == WalletFieldType.Text || m_nType == WalletFieldType.Token || 
				m_nType == WalletFieldType.Multiline)
			{
				if (aXmlReader.IsStartElement("Case"))
					m_nCase = _ParseCase(aXmlReader.ReadElementString());
			}

			if (m_nType == WalletFieldType.Choice)
			{
				m_vsChoices = new ArrayList();
				// An empty <Choices/> has no end tag: ReadStartElement consumes it whole, so
				// ReadEndElement must be skipped. A Choice field with no Choices element makes
				// ReadStartElement throw.
				bool fNoChoices = aXmlReader.IsStartElement("Choices") && aXmlReader.IsEmptyElement;
				aXmlReader.ReadStartElement("Choices");
				while (aXmlReader.IsStartElement("Choice"))
					m_vsChoices.Add(aXmlReader.ReadElementString());
				if (!fNoChoices)
					aXmlReader.ReadEndElement();
			}

			// Closes the Field element; any unread element left before it makes this throw.
			aXmlReader.ReadEndElement();
		}
		
		/// <summary>
		/// Follows ReadXml's element order exactly and omits values equal to ReadXml's defaults,
		/// while Mandatory and Visible are always written. It writes the stored caption, not the
		/// looked-up text that Caption returns for keychain schemas.
		/// </summary>
		internal void WriteXml(XmlWriter aXmlWriter)
		{
			aXmlWriter.WriteStartElement("Field");
			aXmlWriter.WriteElementString("ColName", m_sColName);
			aXmlWriter.WriteElementString("Caption", m_sCaption);
			aXmlWriter.WriteElementString("Type", _GetTypeString(m_nType));
			if (m_sDescription != null)
				aXmlWriter.WriteElementString("Description", m_sDescription);
			aXmlWriter.WriteElementString("Mandatory", XmlConvert.ToString(m_fMandatory));
            aXmlWriter.WriteElementString("Visible", XmlConvert.ToString(m_fVisible));

			if (m_nType == WalletFieldType.Text || m_nType == WalletFieldType.Password || 
				m_nType == WalletFieldType.Number || m_nType == WalletFieldType.Decimal || 
				m_nType == WalletFieldType.Token || m_nType == WalletFieldType.Multiline ||
				m_nType == WalletFieldType.URL || m_nType == WalletFieldType.EMail || m_nType == WalletFieldType.Phone)
			{
				// Example: MinLength 0 and MaxLength 2048 write nothing, while MaxLength 100
				// writes <MaxLength>100</MaxLength>.
				if (m_nMinLength != 0)
					aXmlWriter.WriteElementString("MinLength", XmlConvert.ToString(m_nMinLength));
				if (m_nMaxLength != WalletSchemaField.DEFAULTMAXLENGTH)
					aXmlWriter.WriteElementString("MaxLength", XmlConvert.ToString(m_nMaxLength));
			}
			if (m_nType == WalletFieldType.Decimal)
			{
				if (m_nMaxDecimalPlaces != 2)
					aXmlWriter.WriteElementString("MaxDecimalPlaces", XmlConvert.ToString(m_nMaxDecimalPlaces));
			}
			if (m_nType == WalletFieldType.Text || m_nType == WalletFieldType.Password || 
				m_nType == WalletFieldType.Token || m_nType == WalletFieldType.Multiline ||
				m_nType == WalletFieldType.URL || m_nType == WalletFieldType.EMail || m_nType == WalletFieldType.Phone)
			{
				if (m_sCharset != null)
					aXmlWriter.WriteElementString("Charset", m_sCharset);
			}

			if (m_nType == WalletFieldType.Text || m_nType == WalletFieldType.Token || 
				m_nType == WalletFieldType.Multiline)
			{
				if (m_nCase != WalletFieldCase.Normal)
					aXmlWriter.WriteElementString("Case", _GetCaseString(m_nCase));
			}

			if (m_nType == WalletFieldType.Choice)
			{
				// For Choice fields the Choices element is written even when empty, because
				// ReadXml requires it.
				aXmlWriter.WriteStartElement("Choices");
				foreach (string sChoice in Choices)
					aXmlWriter.WriteElementString("Choice", sChoice);
				aXmlWriter.WriteEndElement();
			}

			aXmlWriter.WriteEndElement();
		}

		/// <summary>
		/// Matches names exactly, case-sensitively; any unknown or differently cased name, e.g.
		/// "text", becomes Text.
		/// </summary>
		private static WalletFieldType _ParseType(string sType)
		{
			WalletFieldType nType;
			switch (sType)
			{
				case "Text":
					nType = WalletFieldType.Text;
					break;
				case "Password":
					nType = WalletFieldType.Password;
					break;
				case "Number":
					nType = WalletFieldType.Number;
					break;
				case "Decimal":
					nType = WalletFieldType.Decimal;
					break;
				case "Choice":
					nType = WalletFieldType.Choice;
					break;
				case "Date":
					nType = WalletFieldType.Date;
					break;
				case "SubHeader":
					nType = WalletFieldType.SubHeader;
					break;
				case "Token":
					nType = WalletFieldType.Token;
					break;
				case "Multiline":
					nType = WalletFieldType.Multiline;
					break;
				case "URL":
					nType = WalletFieldType.URL;
					break;
				case "Phone":
					nType = WalletFieldType.Phone;
					break;
				case "EMail":
					nType = WalletFieldType.EMail;
					break;
				default:
					nType = WalletFieldType.Text;
					break;
			}
			return nType;
		}
		/// <summary>
		/// Inverse of _ParseType, so each type name round-trips through both methods.
		/// </summary>
		private static string _GetTypeString(WalletFieldType nType)
		{
			string sType;
			switch (nType)
			{
				case WalletFieldType.Text:
					sType = "Text";
					break;
				case WalletFieldType.Password:
					sType = "Password";
					break;
				case WalletFieldType.Number:
					sType = "Number";
					break;
				case WalletFieldType.Decimal:
					sType = "Decimal";
					break;
				case WalletFieldType.Choice:
					sType = "Choice";
					break;
				case WalletFieldType.Date:
					sType = "Date";
					break;
				case WalletFieldType.SubHeader:
					sType = "SubHeader";
					break;
				case WalletFieldType.Token:
					sType = "Token";
					break;
				case WalletFieldType.Multiline:
					sType = "Multiline";
					break;
				case WalletFieldType.URL:
					sType = "URL";
					break;
				case WalletFieldType.Phone:
					sType = "Phone";
					break;
				case WalletFieldType.EMail:
					sType = "EMail";
					break;
				default:
					sType = "Text";
					break;
			}
			return sType;
		}

		/// <summary>
		/// Unknown names, including null, fall back to Normal.
		/// </summary>
		private static WalletFieldCase _ParseCase(string sCase)
		{
			WalletFieldCase nCase;
			switch (sCase)
			{
				case "Normal":
					nCase = WalletFieldCase.Normal;
					break;
				case "UpperCase":
					nCase = WalletFieldCase.UpperCase;
					break;
				case "LowerCase":
					nCase = WalletFieldCase.LowerCase;
					break;
				case "TitleCase":
					nCase = WalletFieldCase.TitleCase;
					break;
				case "SentenceCase":
					nCase = WalletFieldCase.SentenceCase;
					break;
				default:
					nCase = WalletFieldCase.Normal;
					break;
			}
			return nCase;
		}
		/// <summary>
		/// Inverse of _ParseCase.
		/// </summary>
		private static string _GetCaseString(WalletFieldCase nCase)
		{
			string sCase;
			switch (nCase)
			{
				case WalletFieldCase.Normal:
					sCase = "Normal";
					break;
				case WalletFieldCase.UpperCase:
					sCase = "UpperCase";
					break;
				case WalletFieldCase.LowerCase:
					sCase = "LowerCase";
					break;
				case WalletFieldCase.TitleCase:
					sCase = "TitleCase";
					break;
				case WalletFieldCase.SentenceCase:
					sCase = "SentenceCase";
					break;
				default:
					sCase = "Normal";
					break;
			}
			return sCase;
		}
	}

	/// <summary>
	/// This class defines a collection of schemas.
	/// </summary>
	public class WalletSchemas : ICollection
	{
		/// <summary>
		/// Folder holding user schema files. It may be null or empty, in which case AddUserSchema
		/// saves nothing and returns false.
		/// </summary>
		private string m_sUserSchemasPath;
		/// <summary>
		/// Maps SchemaGUID to WalletSchema; adding a GUID that is already present replaces the old
		/// entry.
		/// </summary>
		private Hashtable m_vaSchemas = new Hashtable();

		internal WalletSchemas(string sUserSchemasPath)
		{
			m_sUserSchemasPath = sUserSchemasPath;

			// Associated schemas need to be handled specially, so hardcode these ...
			WalletSchema aSchema = new WalletSchema("00000000-0000-0000-0000-000000000001");
			// Built-in schema with a fixed GUID and two fields, UserID and Password. It is added
			// first, so a bundled or user schema with the same GUID replaces it.
			aSchema.Name = Galvira.Util.Txt.Get("WalletSchemas_Password");
			aSchema.TableIconName = "Passwords.ico";
			aSchema.RecordIconName = "Password.ico";
            WalletSchemaField aFieldUser = new WalletSchemaField(aSchema);
            aFieldUser.ColName = "UserID";
            aFieldUser.Caption = Galvira.Util.Txt.Get("WalletSchemas_User");
            WalletSchemaField aFieldPassword = new WalletSchemaField(aSchema);
			aFieldPassword.ColName = "Password";
			aFieldPassword.Caption = Galvira.Util.Txt.Get("WalletSchemas_Password");
			aFieldPassword.Type = WalletFieldType.Password;
            aSchema.Fields.Add(aFieldUser);
            aSchema.Fields.Add(aFieldPassword);
            _AddSchema(aSchema);

			// First load the schemas bundled with the application ...
			string sLanguageCode2 = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

            string sFileName;
            Stream aSchemaStream;
            sFileName = "Schemas." + sLanguageCode2 + ".xml";
            aSchemaStream = Galvira.AppBase.App.Singleton.OpenAsset(sFileName);
            if (aSchemaStream != null)
            {
                _LoadSchemas(aSchemaStream);
            }
            else
            {
                aSchemaStream = Galvira.AppBase.App.Singleton.OpenAsset("Schemas.xml");
                if (aSchemaStream != null)
                    _LoadSchemas(aSchemaStream);
            }

            // Then load the schemas the user has defined ...
            string[] vsFiles = null;
            // A missing or unreadable folder simply yields no user files. Each file that fails to
            // load is skipped without logging.
            try
            {
                if (m_sUserSchemasPath != null && m_sUserSchemasPath != "")
                {
                    if (Directory.Exists(m_sUserSchemasPath))
                        vsFiles = Directory.GetFiles(m_sUserSchemasPath, "*.xml");
                }
            }
            catch { }
            if (vsFiles != null)
            {
                for (int i = 0; i < vsFiles.Length; i++)
                {
                    try
                    {
                        WalletSchema aUserSchema = WalletSchema.Load(vsFiles[i]);
                        _AddSchema(aUserSchema);
                    }
                    catch { }
                }
            }
		}

		public WalletSchema GetSchema(string sSchemaGUID)
		{
			// Returns null for an unknown GUID.
			WalletSchema aSchema = (WalletSchema)m_vaSchemas[sSchemaGUID];
			return aSchema;
		}

		/// <summary>
		/// Matches names case-insensitively; when names are duplicated, which schema is returned
		/// depends on hashtable order.
		/// </summary>
		public WalletSchema FindSchema(string sSchemaName)
		{
			foreach (WalletSchema aSchema in m_vaSchemas.Values)
				if (string.Compare(aSchema.Name, sSchemaName, true) == 0)
					return aSchema;
			return null;
		}

		/// <summary>
		/// Returns a snapshot in hashtable order, which is unspecified.
		/// </summary>
		public WalletSchema[] GetSchemas()
		{
			WalletSchema[] vaSchemas = new WalletSchema[m_vaSchemas.Count];
			m_vaSchemas.Values.CopyTo(vaSchemas, 0);
			return vaSchemas;
		}

		/// <summary>
		/// Returns false only when there is no user folder. Otherwise it creates the folder if
		/// needed and saves the schema as &lt;SchemaGUID&gt;.xml before adding it, so an exception
		/// from saving leaves the table unchanged.
		/// </summary>
		public bool AddUserSchema(WalletSchema aSchema)
		{
			if (m_sUserSchemasPath == null || m_sUserSchemasPath == "")
				return false;

			if (!Directory.Exists(m_sUserSchemasPath))
				Directory.CreateDirectory(m_sUserSchemasPath);

			string sPath = Path.Combine(m_sUserSchemasPath, aSchema.SchemaGUID + ".xml");
			aSchema.SaveAs(sPath);

			_AddSchema(aSchema);
			return true;
		}

		/// <summary>
		/// Only schemas with a FileName are removed. Bundled and built-in schemas are left in place
		/// without notice.
		/// </summary>
		public void DeleteUserSchema(WalletSchema aSchema)
		{
			if (aSchema.FileName != null && aSchema.FileName != "")
			{
				m_vaSchemas.Remove(aSchema.SchemaGUID);
				aSchema.Delete();
			}
		}

		/// <summary>
		/// Returns the number of schemas read before any error. An error is logged, and schemas
		/// already read from the stream stay in the table. The stream is closed in every case.
		/// </summary>
		private int _LoadSchemas(Stream aStream)
		{
			int nLoaded = 0;
			try
			{
				XmlTextReader aXmlReader = new XmlTextReader(aStream);
				// With no resolver, external references in the document are not fetched.
				aXmlReader.XmlResolver = null;
				// Drops whitespace nodes so the reader moves directly between elements.
				aXmlReader.WhitespaceHandling = WhitespaceHandling.None;
				aXmlReader.MoveToContent();
				aXmlReader.ReadStartElement("WalletSchemas");
				while (aXmlReader.IsStartElement("WalletSchema"))
				{
					WalletSchema aSchema = new WalletSchema(null);
					aSchema.ReadXml(aXmlReader);

					_AddSchema(aSchema);
					nLoaded++;
				}
				aXmlReader.ReadEndElement();
				aXmlReader.Close();
			}
			catch (Exception e)
			{
				Galvira.AppBase.App.Singleton.Logging.Exception(e, "_LoadSchemas", true);
			}
			finally
			{
				aStream.Close();
				aStream = null;
			}
			return nLoaded;
		}

		private void _AddSchema(WalletSchema aSchema)
		{
			// Uses indexer assignment rather than Add, so a duplicate GUID overwrites the entry
			// instead of throwing.
			m_vaSchemas[aSchema.SchemaGUID] = aSchema;
		}

		#region ICollection Members

		bool ICollection.IsSynchronized
		{
			get { return m_vaSchemas.IsSynchronized; }
		}

		int ICollection.Count
		{
			get { return m_vaSchemas.Count; }
		}

		void ICollection.CopyTo(Array vArray, int nIndex)
		{
			// Copies only the schema objects, not their GUID keys.
			m_vaSchemas.Values.CopyTo(vArray, nIndex);
		}

		object ICollection.SyncRoot
		{
			get { return m_vaSchemas.SyncRoot; }
		}

		#endregion
		#region IEnumerable Members

		IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return m_vaSchemas.Values.GetEnumerator();
		}

		#endregion
	}
}
