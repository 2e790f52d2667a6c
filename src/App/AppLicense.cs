using System;
using System.Xml;

namespace Galvira.AppBase
{
	/// <summary>
	/// AppLicense - the product's licence policy, read from License.xml.
	/// </summary>
	internal class AppLicense
	{
		private string m_sProductId;
		private Version m_aVersion;
		private AppSettings m_aSettings;
		private AppLicensePolicyType m_nPolicyType = AppLicensePolicyType.Unknown;

		public AppLicense(string sProductId, Version aVersion, AppSettings aSettings)
		{
			m_sProductId = sProductId;
			m_aVersion = aVersion;
			m_aSettings = aSettings;
		}

		/// <summary>
		/// Reads the policy type (<License><PolicyType>...</PolicyType></License>); false when it can't.
		/// </summary>
		public bool LoadPolicyXml(string sPath)
		{
			try
			{
				XmlDocument aDoc = new XmlDocument();
				aDoc.Load(sPath);
				XmlNode aNode = aDoc.SelectSingleNode("/License/PolicyType");
				m_nPolicyType = (AppLicensePolicyType)Enum.Parse(typeof(AppLicensePolicyType), aNode.InnerText);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
