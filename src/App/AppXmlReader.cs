using System;
using System.IO;
using System.Text;
using System.Xml;

using Galvira.Util;

namespace Galvira.AppBase
{
	/// <summary>
	/// AppXmlReader - reads the manifest element by element; EnforceHash() checks its last element,
	/// <Hash>: the RIPEMD-160 of the values read before it, XORed with the key, in hex.
	/// </summary>
	internal class AppXmlReader
	{
		private XmlReader m_aReader;
		private byte[] m_vbXorKey;
		private Hash m_aHash = new Hash();

		public AppXmlReader(Stream aStream, byte[] vbXorKey)
		{
			XmlReaderSettings aSettings = new XmlReaderSettings();
			aSettings.IgnoreComments = true;
			aSettings.IgnoreWhitespace = true;
			aSettings.IgnoreProcessingInstructions = true;
			m_aReader = XmlReader.Create(aStream, aSettings);
			m_vbXorKey = vbXorKey;
		}

		private static string ComputeHash(byte[] vbHash, byte[] vbXorKey)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < vbHash.Length; i++)
				sb.Append((vbHash[i] ^ vbXorKey[i % vbXorKey.Length]).ToString("x2"));
			return sb.ToString();
		}

		public void EnforceHash()
		{
			string sExpected = ComputeHash(m_aHash.HashFinal(), m_vbXorKey);
			string sHash = m_aReader.ReadElementString("Hash");
			if (string.Compare(sHash.Trim(), sExpected, StringComparison.OrdinalIgnoreCase) != 0)
				throw new ApplicationException("Manifest hash mismatch.");
		}

		public void ReadStartElement(string sName)
		{
			m_aReader.ReadStartElement(sName);
		}

		public void ReadStartElement()
		{
			m_aReader.ReadStartElement();
		}

		public void ReadEndElement()
		{
			m_aReader.ReadEndElement();
		}

		public bool IsStartElement(string sName)
		{
			return m_aReader.IsStartElement(sName);
		}

		public string GetAttribute(string sName)
		{
			return m_aReader.GetAttribute(sName);
		}

		/// <summary>
		/// The text of element sName; "" when an optional one is absent.
		/// </summary>
		public string ReadElementString(string sName, bool fRequired)
		{
			if (!fRequired && !m_aReader.IsStartElement(sName))
				return "";

			string sValue = m_aReader.ReadElementString(sName);
			m_aHash.HashCore(Encoding.UTF8.GetBytes(sValue));
			return sValue;
		}

		public bool ReadElementBool(string sName, bool fRequired)
		{
			string sValue = ReadElementString(sName, fRequired);
			return sValue != "" && XmlConvert.ToBoolean(sValue);
		}

		public void Close()
		{
			m_aReader.Close();
		}
	}
}
