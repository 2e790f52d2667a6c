/*
 * Resolves icon names to 32×32 System.Drawing icons from three sources: a per-user folder of .ico
 * files, ZIP icon libraries (*.subicl) found in the install folder, and icons embedded as assembly
 * resources. WalletIcons.GetIcon checks its cache, then the user folder, the libraries and the
 * resources in that order, and falls back to a default chosen by object type. GetAllIcons gathers
 * every available icon into a WalletIconInfoList, while the import, delete and rename methods
 * manage files in the user folder. The library archives stay open until Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Galvira.SubWallet.Model
{
	/////////////////////////////////////////////////////////////////////

	public class WalletIconInfo: IComparable<string>
	{
		public Icon   Icon;
		/// <summary>
		/// Set to true only for entries read from the user icons folder in GetAllIcons.
		/// </summary>
		public bool   UserIcon;
		public string IconName;

		public WalletIconInfo ()
		{
		}

		public WalletIconInfo (string sIconName)
		{
			IconName = sIconName;
		}

		public int CompareTo(string sCompare)
		{
			// Names compare ordinally and case-insensitively, so "folder.ICO" matches
			// "Folder.ico".
			return string.Compare(IconName, sCompare, StringComparison.OrdinalIgnoreCase);
		}
	}

	/////////////////////////////////////////////////////////////////////

	public class WalletIconInfoList: List<WalletIconInfo>
	{
		public WalletIconInfoList(int count) : base(count)
		{
		}

		public bool Contains (string sName)
		{
			// A linear scan that is true if any entry's name matches under the same
			// case-insensitive rule.
			return Exists(aInfo => aInfo.CompareTo(sName) == 0);
		}
	}

	/////////////////////////////////////////////////////////////////////

	/// <summary>
	/// An icon library (*.subicl): a ZIP archive of .ico files.
	/// </summary>
	public class WalletIconLibrary: IDisposable
	{
		private ZipArchive m_aArchive;

		public WalletIconLibrary(string path)
		{
			// The archive stays open for the library's lifetime and is released only by Dispose.
			m_aArchive = ZipFile.OpenRead(path);
		}

		public void Dispose()
		{
			m_aArchive.Dispose();
		}

		public void GetAllIcons(WalletIconInfoList list)
		{
			foreach (ZipArchiveEntry aEntry in m_aArchive.Entries)
			{
				// Entries whose names don't end in .ico, or that fail to load as icons, are left
				// out.
				Icon aIcon = GetIcon(aEntry.FullName);
				if (aIcon != null)
				{
					WalletIconInfo aInfo = new WalletIconInfo(aEntry.FullName);
					aInfo.Icon = aIcon;
					list.Add(aInfo);
				}
			}
		}

		public Icon GetIcon(string sName)
		{
			ZipArchiveEntry aEntry = m_aArchive.GetEntry(sName);
			// A missing entry and a non-.ico name both yield null, so callers treat them alike.
			if (aEntry == null || !sName.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
				return null;

			using (Stream aStream = aEntry.Open())
			{
				// Copying into a MemoryStream gives LoadIcon a seekable stream rewound to 0, and
				// lets the entry stream close at the end of the using block.
				MemoryStream aCopy = new MemoryStream();
				aStream.CopyTo(aCopy);
				aCopy.Position = 0;
				return WalletIcons.LoadIcon(aCopy);
			}
		}
	}

	/////////////////////////////////////////////////////////////////////

	public class WalletIcons: IDisposable
	{
		/// <summary>
		/// Every icon is requested at this size, and the Icon constructor picks the image in the
		/// .ico closest to it.
		/// </summary>
		private static int g_nIconWidth  = 32;
		private static int g_nIconHeight = 32;

		private const string ICONLIBPATTERN = "*.subicl";

		internal const string ICONNAME_WALLET     = "Wallet.ico";
		internal const string ICONNAME_FOLDER     = "Folder.ico";
		internal const string ICONNAME_TABLE      = "Table.ico";
		internal const string ICONNAME_RECORD     = "Record.ico";
		internal const string ICONNAME_NOTES      = "Notes.ico";
		internal const string ICONNAME_NOTE       = "Note.ico";
		internal const string ICONNAME_FAVORITES  = "Favorites.ico";
		internal const string ICONNAME_HISTORY    = "History.ico";
		internal const string ICONNAME_CATEGORIES = "Categories.ico";
		internal const string ICONNAME_SEARCH     = "Search.ico";
		internal const string ICONNAME_SHORTCUT   = "Shortcut.ico";
		internal const string ICONNAME_PASSWORDS  = "Passwords.ico";
		internal const string ICONNAME_PASSWORD   = "Password.ico";

		ArrayList m_vIconLibs;
		string    m_sUserIconsPath;
		/// <summary>
		/// Cache keyed by icon name, used by GetIcon and the import methods. Hashtable keys compare
		/// case-sensitively, unlike WalletIconInfo.CompareTo.
		/// </summary>
		Hashtable m_vaIcons;
		/// <summary>
		/// A separate cache for the per-type default icons, filled by GetDefaultIcon.
		/// </summary>
		Hashtable m_vaManifestIcons;

		/////////////////////////////////////////////////////////////////// 
	
		internal WalletIcons(string sInstallPath, string sUserIconsPath)
		{
			m_sUserIconsPath  = sUserIconsPath;
			m_vIconLibs       = new ArrayList();

			// A null install path means no libraries. Otherwise every *.subicl file there is
			// opened at once, and an archive ZipFile cannot read makes the constructor throw.
			foreach (string sFileName in sInstallPath == null ? new string[0] : Directory.GetFiles(sInstallPath, ICONLIBPATTERN))
			{
				WalletIconLibrary aLibrary = new WalletIconLibrary(sFileName);
				m_vIconLibs.Add(aLibrary);
			}

			m_vaIcons = new Hashtable();
			m_vaManifestIcons = new Hashtable();
		}

		/////////////////////////////////////////////////////////////////// 

		public void Dispose()
		{
			foreach(WalletIconLibrary aLibrary in m_vIconLibs)
			{
				aLibrary.Dispose();
			}
			// Cached icons are not disposed here; only the archives are released.
			m_vIconLibs.Clear();
		}

		public static int IconWidth
		{
			get
			{
				return g_nIconWidth;
			}
		}

		public static int IconHeight
		{
			get
			{
				return g_nIconHeight;
			}
		}			

		public static string GetDefaultIconName(WalletObjectType nType)
		{
			switch (nType)
			{
				case WalletObjectType.Folder:    return ICONNAME_FOLDER;
				case WalletObjectType.Table:     return ICONNAME_TABLE;
				case WalletObjectType.Record:    return ICONNAME_RECORD;
				case WalletObjectType.TextNotes: return ICONNAME_NOTES;
				case WalletObjectType.TextNote:  return ICONNAME_NOTE;
				case WalletObjectType.Links:     return ICONNAME_FAVORITES;
				// Link objects share the Record icon, and unrecognized types fall back to the
				// Folder icon.
				case WalletObjectType.Link:      return ICONNAME_RECORD;

				default: return ICONNAME_FOLDER;
			}
		}

		/////////////////////////////////////////////////////////////////// 
	
		public Icon GetIcon(string sIconName, WalletObjectType nType)
		{
			Icon aIcon = null;

			if (sIconName != null && sIconName != "")
			{
				// A cache hit skips all file and archive access. Misses are cached only when an
				// icon was found, so a name found nowhere is looked up again on every call.
				aIcon = (Icon)m_vaIcons[sIconName];
				if (aIcon == null)
				{
					aIcon = _GetIcon(sIconName);
					if (aIcon != null)
					{
						m_vaIcons[sIconName] = aIcon;
					}
				}
			}

			if (aIcon == null)
			{
				// Empty names and names found in no source both end with the type's default icon.
				aIcon = GetDefaultIcon(nType);
			}

			return aIcon;
		}

		/////////////////////////////////////////////////////////////////// 
		
		public Icon GetDefaultIcon(WalletObjectType nType)
		{
			string sIconName = GetDefaultIconName(nType);

			Icon aIcon = (Icon)m_vaManifestIcons[sIconName];
			if (aIcon == null)
			{
				aIcon = WalletIcons.GetManifestIcon(sIconName);
				// Cached even when the resource is missing. A stored null reads back as null and
				// triggers another resource lookup next time.
				m_vaManifestIcons[sIconName] = aIcon;
			}

			return aIcon;
		}

		public WalletIconInfoList GetAllIcons(WalletObjectType nType)
		{
			// 1000 is only the initial capacity; the list grows past it if needed.
			WalletIconInfoList vaIconInfo = new WalletIconInfoList(1000);
			// Eleven built-in resource icons come first; Categories and Shortcut are not among
			// them.
			vaIconInfo.Add(_GetManifestIconInfo(ICONNAME_WALLET));
			vaIconInfo.Add(_GetManifestIconInfo(ICONNAME_FOLDER));
			vaIconInfo.Add(_GetManifestIconInfo(ICONNAME_TABLE));
			vaIconInfo.Add(_GetManifestIconInfo(ICONNAME_RECORD));
			vaIconInfo.Add(_GetManifestIconInfo(ICONNAME_NOTES));
			vaIconInfo.Add(_GetManifestIconInfo(ICONNAME_NOTE));
			vaIconInfo.Add(_GetManifestIconInfo(ICONNAME_FAVORITES));
			vaIconInfo.Add(_GetManifestIconInfo(ICONNAME_HISTORY));
			vaIconInfo.Add(_GetManifestIconInfo(ICONNAME_SEARCH));
			vaIconInfo.Add(_GetManifestIconInfo(ICONNAME_PASSWORDS));
			vaIconInfo.Add(_GetManifestIconInfo(ICONNAME_PASSWORD));

			foreach(WalletIconLibrary aLibrary in m_vIconLibs)
			{
				// Library icons follow, then user icons. Names are not deduplicated, so one name
				// can appear from several sources.
				aLibrary.GetAllIcons(vaIconInfo);
			}

			string[] saFileNames = null;

			try
			{
				// Any error while probing or listing the user folder is swallowed and simply
				// leaves the user icons out.
				if (m_sUserIconsPath != null && m_sUserIconsPath != "" && Directory.Exists(m_sUserIconsPath))
				{
					saFileNames = Directory.GetFiles(m_sUserIconsPath, "*.ico");
				}
			}
			catch (Exception) {}

			if (saFileNames != null)
			{
				for (int i=0; i<saFileNames.Length; i++)
				{
					string sFileName = saFileNames[i];
				
					// Files that fail to load as icons are skipped.
					Icon aIcon = _LoadIcon(sFileName);
					if (aIcon != null)
					{
						WalletIconInfo aInfo = new WalletIconInfo();
						aInfo.IconName = Path.GetFileName(sFileName);
						aInfo.Icon     = aIcon;
						aInfo.UserIcon = true;

						vaIconInfo.Add(aInfo);
					}
				}
			}

			return vaIconInfo;
		}

		/////////////////////////////////////////////////////////////////// 

		public string ImportIcon(string sIconFileName)
		{
			try
			{
				Icon aIcon;
				using (Stream aStream = File.OpenRead(sIconFileName))
				{
					// The file is loaded first, so a non-icon file is rejected with null before
					// anything is copied.
					aIcon = WalletIcons.LoadIcon(aStream);
					aStream.Close();
				}

				if (aIcon == null) return null;

				Directory.CreateDirectory(m_sUserIconsPath);

				string sIconName = Path.GetFileName(sIconFileName);
				// File.Copy is called without overwrite. An existing icon with the same file name
				// makes it throw, and the method returns null.
				File.Copy(sIconFileName, Path.Combine(m_sUserIconsPath, sIconName));

				// Caching under the bare file name lets GetIcon resolve the new icon at once.
				m_vaIcons[sIconName] = aIcon;
				
				return sIconName;
			}
			catch
			{
				return null;
			}
		}
	
		/////////////////////////////////////////////////////////////////// 
		
		public bool ImportIcon(Icon aIcon, string sIconName)
		{
			try
			{
				Directory.CreateDirectory(m_sUserIconsPath);

				// File.Create overwrites any existing file of that name, unlike the File.Copy in
				// the file-based overload.
				using (Stream aImportStream = File.Create(Path.Combine(m_sUserIconsPath, sIconName)))
				{
					aIcon.Save(aImportStream);
					aImportStream.Close();
				}

				m_vaIcons[sIconName] = aIcon;

				return true;

			}
			catch
			{
				return false;
			}
		}

		/////////////////////////////////////////////////////////////////// 

		public bool DeleteIcon(string sIconName)
		{
			try
			{
				// File.Delete does not throw for a missing file in an existing folder, so deleting
				// a name that was never imported still returns true.
				File.Delete(Path.Combine(m_sUserIconsPath, sIconName));
				m_vaIcons.Remove(sIconName);
				return true;		 
			}
			catch (Exception) {};

			return false;
		}

		/////////////////////////////////////////////////////////////////// 

		public bool RenameIcon(string sOldIconName, string sNewIconName)
		{
			try
			{
				string sOldName = Path.Combine(m_sUserIconsPath, sOldIconName);
				string sNewName = Path.Combine(m_sUserIconsPath, sNewIconName);
				// File.Move fails if the new name already exists, and the method then returns
				// false. m_vaIcons keeps any cached entry under the old name.
				File.Move(sOldName, sNewName);
				return true;
			}
			catch
			{
			}

			return false;
		}

		/////////////////////////////////////////////////////////////////////

		internal static Icon GetManifestIcon(string sIconName)
		{
			Assembly aAssembly = Assembly.GetExecutingAssembly();
			Stream   aIconStream = null;
			Icon     aIcon = null;

			// Resources are looked up by "Galvira.Model." plus the icon file name; an absent
			// resource gives null.
			aIconStream = aAssembly.GetManifestResourceStream("Galvira.Model." + sIconName);

			if (aIconStream != null)
			{
				aIcon = WalletIcons.LoadIcon(aIconStream);
				aIconStream.Close();
			}

			return aIcon;
		}

		/////////////////////////////////////////////////////////////////// 

		internal static Icon LoadIcon(Stream aStream)
		{
			if (aStream == null) return null;

			Icon aIcon = null;

			try
			{
				// Any failure to parse the stream as an icon becomes null rather than an
				// exception.
				aIcon = new Icon(aStream, g_nIconWidth, g_nIconHeight);
			} catch {}

			return aIcon;
		}

		/////////////////////////////////////////////////////////////////// 
		////
		/////////////////////////////////////////////////////////////////// 

		private Icon _GetIcon(string sIconName)
		{
			// The user folder is checked first, so a user icon overrides a library or resource
			// icon of the same name.
			Icon aIcon = m_sUserIconsPath == null ? null : _LoadIcon(Path.Combine(m_sUserIconsPath, sIconName));
			
			if (aIcon == null)
			{
				aIcon = _GetIconFromIconLib(sIconName);
			}

			if (aIcon == null)
			{
				aIcon = WalletIcons.GetManifestIcon(sIconName);
			}

			return aIcon;
		}
		
		/////////////////////////////////////////////////////////////////// 
		
		private Icon _LoadIcon(string sIconFilename)
		{
			Icon aIcon = null;
			
			try
			{
				if (File.Exists(sIconFilename))
				{
					using (FileStream aStream = File.OpenRead(sIconFilename))
					{
						aIcon = WalletIcons.LoadIcon(aStream);

						aStream.Close();
					}
				}
			}
			catch
			{
				aIcon = null;
			}

			return aIcon;
		}
		
		/////////////////////////////////////////////////////////////////// 
		
		private Icon _GetIconFromIconLib(string sIconName)
		{
			Icon aIcon = null;

			foreach (WalletIconLibrary aIconLib in m_vIconLibs)
			{
				aIcon = aIconLib.GetIcon(sIconName);
				// Libraries are searched in the order their files were listed, and the first hit
				// wins.
				if (aIcon != null) break;
			}

			return aIcon;
		}

		/////////////////////////////////////////////////////////////////// 

		private WalletIconInfo _GetManifestIconInfo(string sIconName)
		{
			WalletIconInfo a = new WalletIconInfo();
			a.IconName = sIconName;
			a.Icon     = WalletIcons.GetManifestIcon(sIconName);
			return a;
		}
	}

	/////////////////////////////////////////////////////////////////////
}
