using System;
using System.IO;
using System.Xml;

using Microsoft.Win32;

namespace Galvira.AppBase
{
	/// <summary>
	/// AppSettings - the app's named settings; a value set is kept at once.
	/// </summary>
	internal abstract class AppSettings
	{
		/// <summary>
		/// The value of sName, null when there is none.
		/// </summary>
		public abstract string GetValue(string sName);

		public abstract void SetValue(string sName, string sValue);

		public virtual void Flush()
		{
		}
	}

	/// <summary>
	/// Settings kept in an XML file (portable and roaming apps).
	/// </summary>
	internal class AppSettingsFile : AppSettings
	{
		private string m_sFilePath;
		private XmlDocument m_aDoc;

		public AppSettingsFile(string sFilePath)
		{
			m_sFilePath = sFilePath;
			m_aDoc = new XmlDocument();
			if (File.Exists(sFilePath))
				m_aDoc.Load(sFilePath);
			else
				m_aDoc.AppendChild(m_aDoc.CreateElement("Settings"));
		}

		private XmlElement _Find(string sName)
		{
			foreach (XmlElement aSetting in m_aDoc.DocumentElement.GetElementsByTagName("Setting"))
			{
				if (aSetting.GetAttribute("Name") == sName)
					return aSetting;
			}
			return null;
		}

		public override string GetValue(string sName)
		{
			lock (this)
			{
				XmlElement aSetting = _Find(sName);
				return aSetting == null ? null : aSetting.InnerText;
			}
		}

		public override void SetValue(string sName, string sValue)
		{
			lock (this)
			{
				XmlElement aSetting = _Find(sName);
				if (aSetting == null)
				{
					aSetting = m_aDoc.CreateElement("Setting");
					aSetting.SetAttribute("Name", sName);
					m_aDoc.DocumentElement.AppendChild(aSetting);
				}
				aSetting.InnerText = sValue;
				Flush();
			}
		}

		public override void Flush()
		{
			lock (this)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_sFilePath)));
				m_aDoc.Save(m_sFilePath);
			}
		}
	}

	/// <summary>
	/// Settings kept in the registry under HKCU\Software\<Publisher>\<BaseName>.
	/// </summary>
	internal class AppSettingsRegistry : AppSettings
	{
		private string m_sKeyPath;

		public AppSettingsRegistry(string sPublisher, string sBaseName)
		{
			m_sKeyPath = @"Software\" + sPublisher + @"\" + sBaseName;
		}

		public override string GetValue(string sName)
		{
			using (RegistryKey aKey = Registry.CurrentUser.OpenSubKey(m_sKeyPath))
			{
				return aKey == null ? null : aKey.GetValue(sName) as string;
			}
		}

		public override void SetValue(string sName, string sValue)
		{
			using (RegistryKey aKey = Registry.CurrentUser.CreateSubKey(m_sKeyPath))
			{
				aKey.SetValue(sName, sValue);
			}
		}
	}
}
