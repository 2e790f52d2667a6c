/*
 * Loads application metadata from an embedded manifest asset and derives a product ID, generation
 * number, UI language and per-installation GUID. LoadManifestXml opens the asset and lets
 * ReadManifestXml fill the public fields in order. It then enforces the reader's hash before
 * consuming the closing element, and any exception becomes a false result. AppProdId is read from
 * a prodid file beside the application and cached; the generation and base helpers split it into a
 * leading non-digit part and trailing digits. Registry helpers open per-user keys whose paths end
 * in AppProdId or AppVersion.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Microsoft.Win32;

namespace Galvira.AppBase
{
	internal sealed class AppManifest
	{
		public string AppProductID;
		public string AppFullName;
		public string AppExeName;
		public string AppIcon;
		public string AppLogo;
		public string AppPublisher;
		public string AppBaseName;
		public string AppVersion;
		public string AppCopyright;
		public string AppAbout;
		public string AppBranding;
		public string AppProductLink;
		public string AppShopLink;
		public string AppShopLinkHeadingText;
		public string AppShopLinkBodyText;
		public string AppUpdateLink;
		public bool AppRoaming;
		public Dictionary<string, string> AppParameters;

		private string _appProdId = null;

		public AppManifest()
		{
			AppParameters = new Dictionary<string, string>();
		}

		#region Implementation

		/// <summary>
		/// Returns false when the asset is missing or when parsing, the hash check or the end tag
		/// throws; fields assigned before the failure stay set.
		/// </summary>
		internal bool LoadManifestXml(App aApp)
		{
			byte[] xorkey = new byte[]{
				0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
				0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00
				};


			Stream aStream = aApp.OpenAsset("Manifest.xml");
			if (aStream == null)
				return false;

			AppXmlReader xmlReader = new AppXmlReader(aStream, xorkey);
			try
			{
				ReadManifestXml(xmlReader);
				xmlReader.EnforceHash();	// Throws exception if hash is bad.
				xmlReader.ReadEndElement();
			}
			catch
			{
				return false;	// Manifest file not found or corrupt.
			}
			finally
			{
				xmlReader.Close();
				aStream.Close();
			}

			// Turns the two-character sequences backslash-r and backslash-n into real CR and LF
			// characters, so Line1 followed by backslash-n and Line2 shows as two lines. This runs
			// after localization, so localized text is converted too.
			AppAbout = AppAbout.Replace("\\r", "\r");
			AppAbout = AppAbout.Replace("\\n", "\n");
			
			return true;
		} // LoadManifestXml


		/// <summary>
		/// Resolution order is the -SpmLanguage command-line option, returned as given, then a
		/// non-empty Language value from the version's registry key, then en. Only the last two are
		/// lowercased, so a registry value DE yields de.
		/// </summary>
		public string LanguageId
		{
			get
			{
				string lang = App.Singleton.Args.GetStringOption("-SpmLanguage");
				if (lang != null)
					return lang;

				string sLanguageId = "en";

				RegistryKey aSpmRegKey = GetPasswordManagerKey();
				if (aSpmRegKey != null)
				{
					string id = (string)aSpmRegKey.GetValue("Language");
					if (id != null && id != "")
						sLanguageId = id;
					aSpmRegKey.Close();
				}

				return sLanguageId.ToLower();
			}
		}

		internal void ReadManifestXml(AppXmlReader aXmlReader)
		{
			aXmlReader.ReadStartElement("Manifest");

			AppProductID = aXmlReader.ReadElementString("AppProductID", true);
			AppFullName = aXmlReader.ReadElementString("AppFullName", true);
			AppExeName = aXmlReader.ReadElementString("AppExeName", true);
			AppIcon = aXmlReader.ReadElementString("AppIcon", false);
			AppLogo = aXmlReader.ReadElementString("AppLogo", false);
			AppPublisher = aXmlReader.ReadElementString("AppPublisher", true);
			AppBaseName = aXmlReader.ReadElementString("AppBaseName", true);
			AppVersion = aXmlReader.ReadElementString("AppVersion", true);
			AppCopyright = aXmlReader.ReadElementString("AppCopyright", true);
			AppAbout = aXmlReader.ReadElementString("AppAbout", true);
			AppBranding = aXmlReader.ReadElementString("AppBranding", false);
			AppProductLink = aXmlReader.ReadElementString("AppProductLink", false);
			AppShopLink = aXmlReader.ReadElementString("AppShopLink", false);
			AppShopLinkHeadingText = aXmlReader.ReadElementString("AppShopLinkHeadingText", false);
			AppShopLinkBodyText = aXmlReader.ReadElementString("AppShopLinkBodyText", false);
			AppUpdateLink = aXmlReader.ReadElementString("AppUpdateLink", false);
			AppRoaming = aXmlReader.ReadElementBool("AppRoaming", false);

			// Read application launch parameters.

			while (aXmlReader.IsStartElement("AppParameter"))
			{
				// Each AppParameter element wraps a Name and a Value. Dictionary.Add throws on a
				// repeated Name, which makes LoadManifestXml return false.
				aXmlReader.ReadStartElement();

				string sName = aXmlReader.ReadElementString("Name", true);
				string sValue = aXmlReader.ReadElementString("Value", true);

				aXmlReader.ReadEndElement();

				AppParameters.Add(sName, sValue);
			}

			// Check for locallized fields, and replace them.

			string sLanguageId = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

			// Every Localized block is read to its end tag even when its Lang doesn't match, which
			// keeps the reader positioned for the next block. Lang is compared exactly with the
			// current UI culture's two-letter name. The last matching block wins, and a match
			// replaces all three fields with whatever that block returned.
			while (aXmlReader.IsStartElement("Localized"))
			{
				string sLanguage = aXmlReader.GetAttribute("Lang");
				aXmlReader.ReadStartElement();

				string sAppAbout = aXmlReader.ReadElementString("AppAbout", false);
				string sAppSlhText = aXmlReader.ReadElementString("AppShopLinkHeadingText", false);
				string sAppSlbText = aXmlReader.ReadElementString("AppShopLinkBodyText", false);

				aXmlReader.ReadEndElement();

				if (sLanguage == sLanguageId)
				{
					AppAbout = sAppAbout;
					AppShopLinkHeadingText = sAppSlhText;
					AppShopLinkBodyText = sAppSlbText;
				}
			} // End of while.
		} // ReadManifestXml


		/// <summary>
		/// The file's whole text is used as read and cached after the first read or fallback. Only
		/// FileNotFoundException triggers the fallback; other IO errors reach the caller.
		/// </summary>
		public string AppProdId	// external
		{
			get
			{
				if (_appProdId == null)
				{
					string sProdIdPath = Path.Combine(App.Singleton.AppPath, "prodid");

					try
					{
						_appProdId = File.ReadAllText(sProdIdPath);
					}
					catch (FileNotFoundException)
					{
						// No prodid file found, construct SPMx00 without trailing M (SPM202)
						_appProdId = "SPM" + AppVersion;
					}
				}

				return _appProdId;
			}
		}


		/// <summary>
		/// Collects the trailing run of digits and parses it, so ABC700 gives 700; a null argument
		/// uses AppProdId. No trailing digits, or a run too long for int, yields -1.
		/// </summary>
		public int GetGenerationByProdId(string sProdId = null)
		{
			// All SPM 7 releases will have SPM700 as base ProdID, means generation 7
			// At the time of development, generation 7 is the actual generation.

			if (sProdId == null)
				sProdId = AppProdId;

			string sGeneration = "";
			for (int i = sProdId.Length - 1; i >= 0; i--)
			{
				if (!char.IsDigit(sProdId[i]))
				{
					break;
				}
				// Prepending keeps the digits in their original order while scanning backwards.
				sGeneration = sProdId[i] + sGeneration;
			}
			int iGeneration;
			if (!int.TryParse(sGeneration, out iGeneration))
				iGeneration = -1;
			return iGeneration;
		} // GetGenerationByProdId


		/// <summary>
		/// Collects characters up to the first digit and uppercases them, so abc700 gives ABC. An
		/// ID that starts with a digit gives an empty string.
		/// </summary>
		public string GetProdBaseId(string sProdId = null)
		{
			// All SPM 7 releases will have SPM700 as base ProdID, 
			// means the base version + trailingG is common.

			if (sProdId == null)
				sProdId = AppProdId;

			string sBase = "";
			for (int i = 0; i < sProdId.Length; i++)
			{
				if (char.IsDigit(sProdId[i]))
				{
					break;
				}
				sBase += sProdId[i];
			}
			return sBase.ToUpper();
		}


		/// <summary>
		/// Gets product Info reg key.
		/// Used for guid và firstrun
		/// Default write permission.
		/// No matter if key doesn't exists, it will be created on yes input. this yields null if failed
		/// </summary>
		/// <returns></returns>
		private RegistryKey GetProductInfoKey()
		{
			return GetProductInfoKey(true);
		}

		/// <summary>
		/// Opens the product key named by AppProdId. When the key is absent it is created, the
		/// handle from CreateSubKey is closed, and the key is reopened with the requested access.
		/// Callers close the returned key.
		/// </summary>
		private RegistryKey GetProductInfoKey(bool bWriteable)
		{
			string sSpmKeyPath = @"Software\Quatetec\Products\";
			RegistryKey aSpmRegKey = null;

			if (AppProdId != null)
			{
				sSpmKeyPath += AppProdId; // kein slash mehr nach MDMx, wird sonst auch ignoriert!

				aSpmRegKey = Registry.CurrentUser.OpenSubKey(sSpmKeyPath, bWriteable);
				if (aSpmRegKey == null)
				{
					Registry.CurrentUser.CreateSubKey(sSpmKeyPath).Close();
					aSpmRegKey = Registry.CurrentUser.OpenSubKey(sSpmKeyPath, bWriteable);
				}
			}

			return aSpmRegKey;
		} // GetProductInfoKey

		private RegistryKey GetPasswordManagerKey()
		{
			return GetPasswordManagerKey(true);
		}

		/// <summary>
		/// Unlike the product key, this key is never created. A missing key returns null, which
		/// LanguageId treats as no registry override.
		/// </summary>
		private RegistryKey GetPasswordManagerKey(bool bWriteable)
		{
			string sSpmKeyPath = @"Software\Quatetec\PasswordManager\";
			sSpmKeyPath += AppVersion;

			return Registry.CurrentUser.OpenSubKey(sSpmKeyPath, bWriteable);
		}
		#endregion
		#region Properties

		/// <summary>
		/// Reading this property can write: when the GUID value is missing or empty, a new GUID is
		/// generated and stored, so later reads return the same value. Returns an empty string when
		/// no product key opens.
		/// </summary>
		public string AppInstallationGUID
		{
			get
			{
				RegistryKey aSpmRegKey = GetProductInfoKey();
				if (aSpmRegKey == null)
					return "";

				string sGUID = (string)aSpmRegKey.GetValue("GUID");

				if (sGUID == null || sGUID == "")
				{
					sGUID = Guid.NewGuid().ToString();
					aSpmRegKey.SetValue("GUID", sGUID);
				}
				aSpmRegKey.Close();

				return sGUID;
			}
		}

		#endregion
	} // AppManifest

} // Galvira
