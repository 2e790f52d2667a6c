using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Galvira.Util
{
	/// <summary>
	/// Txt - the app's texts (Strings.xml beside the assembly) and string helpers.
	/// </summary>
	public static class Txt
	{
		public const string FILENAME = "Strings.xml";

		private static Dictionary<string, string> g_vTexts;

		private static Dictionary<string, string> Texts
		{
			get
			{
				if (g_vTexts == null)
				{
					Dictionary<string, string> vTexts = new Dictionary<string, string>();
					string sPath = Path.Combine(Path.GetDirectoryName(typeof(Txt).Assembly.Location), FILENAME);
					if (File.Exists(sPath))
					{
						XmlDocument aDoc = new XmlDocument();
						aDoc.Load(sPath);
						foreach (XmlElement aString in aDoc.DocumentElement.GetElementsByTagName("String"))
							vTexts[aString.GetAttribute("Key")] = aString.InnerText;
					}
					g_vTexts = vTexts;
				}
				return g_vTexts;
			}
		}

		/// <summary>
		/// The text of sKey, or sKey itself when there is none.
		/// </summary>
		public static string Get(string sKey)
		{
			return Get(sKey, sKey);
		}

		/// <summary>
		/// The text of sKey, or sDefault when there is none.
		/// </summary>
		public static string Get(string sKey, string sDefault)
		{
			string sText;
			return Texts.TryGetValue(sKey, out sText) ? sText : sDefault;
		}

		public static int TryParseInt32(string s, int nDefault)
		{
			int n;
			return int.TryParse(s, out n) ? n : nDefault;
		}
	}
}
