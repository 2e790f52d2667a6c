/*
 * Holds process-wide application state in a single App instance. CreateAppSingleton builds it from
 * the command-line arguments in two steps: the constructor records the executing assembly's folder
 * and parses the arguments, then _LoadManifest loads the manifest and decides whether the app runs
 * in roaming (portable) mode. Most other members are built lazily on first read from those two
 * steps: data and documents folders, icon and logo, the settings store, logging, license and
 * update objects. Anything that reads the manifest or the roaming flag must run after
 * CreateAppSingleton has returned. Feature gating is a fixed static list that no instance affects.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Reflection;
using System.Xml.XPath;
using System.Drawing;

using Galvira.Util;
using Galvira.Crypto;


namespace Galvira.AppBase
{
	/// <summary>
	/// One instance per process. Every path, asset and service accessor below resolves against the
	/// executable's own folder held in m_sAppPath.
	/// </summary>
	internal class App
	{
		/// <summary>
		/// Set once by CreateAppSingleton and never replaced; Singleton returns null until then.
		/// </summary>
		private static App g_aSingleton;
		private Assembly m_aAssembly;
		private AssemblyName m_aAssemblyName;
		private string m_sCaption;
		private string m_sAppPath;
		private string m_sAppExeName;
		/// <summary>
		/// Set only in _LoadManifest. It chooses between folders beside the executable and per-user
		/// system folders, and between file and registry settings.
		/// </summary>
		private bool m_fAppRoaming;
        private bool m_fAppU3;
		private string m_sAppDataPath;
		private string m_sLocalAppDataPath;
		private string m_sMyDocumentsPath;
		private AppManifest m_aManifest;
		private Icon m_aAppIcon;
		private Bitmap m_aAppLogo;
		private AppSettings m_aSettings;
		private AppLogging m_aLogging;
		private AppLicense m_aLicense;
		private AppArgs m_aArgs;
		private AppUpdate m_aUpdate;

		/// <summary>
		/// Later calls ignore their arguments and return the first instance, so options passed to a
		/// later call never reach Args.
		/// </summary>
		public static App CreateAppSingleton(string[] vsArgs)
		{
			if (g_aSingleton == null)
			{
				g_aSingleton = new App(vsArgs);
				// Runs after the constructor so the instance already has its path and parsed
				// arguments, which the manifest step and the -Portable check read.
				g_aSingleton._LoadManifest();
			}

			return g_aSingleton;
		}

		private App(string[] vsArgs)
		{
			m_aAssembly = Assembly.GetExecutingAssembly();
			m_aAssemblyName = m_aAssembly.GetName();
			m_sCaption = m_aAssemblyName.Name;

			string sLocation = m_aAssembly.Location;
			// Location can be empty for an assembly not loaded from disk; AppPath and AppExeName
			// then stay null.
			if (sLocation != null && sLocation != "")
			{
				m_sAppPath = Path.GetDirectoryName(sLocation);
				m_sAppExeName = Path.GetFileName(sLocation);
			}

			m_aArgs = new AppArgs(vsArgs);
		}

		public static App Singleton
		{
			get
			{
				return g_aSingleton;
			}
		}

		public Assembly Assembly
		{
			get
			{
				return m_aAssembly;
			}
		}

		public AssemblyName AssemblyName
		{
			get
			{
				return m_aAssemblyName;
			}
		}

        /// <summary>
        /// Derived from CodeBase, a file URI, rather than Location. UriBuilder.Path gives the
        /// escaped path, and unescaping turns sequences such as %20 back into spaces before the
        /// directory part is taken.
        /// </summary>
        public string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(m_aAssembly.CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        public string Caption
		{
			get
			{
				return m_sCaption;
			}
		}

        public string AppBuild
		{
			get
			{
                return m_aAssemblyName.Version.ToString();
            }
		}

		public int AppBuildNumber
		{
			get
			{
                return m_aAssemblyName.Version.Revision;
			}
		}

		public string AppPath
		{
			get
			{
				return m_sAppPath;
			}
		}

		public string AppExeName
		{
			get
			{
				return m_sAppExeName;
			}
		}

		public bool AppRoaming
		{
			get
			{
				return m_fAppRoaming;
			}
		}
		
		public bool AppU3
		{
			get
			{
				return m_fAppU3;
			}
		}

		public string AppDataPath
		{
			get
			{
				// This is never null for roaming apps - it can be on non-roaming.
				if (m_sAppDataPath == null)
				{
					// Exceptions from creating the folder are swallowed, so a path can be returned
					// and cached even when the folder could not be created.
					try
					{
						m_sAppDataPath = _GetAppDataPath(Environment.SpecialFolder.ApplicationData);
                        if (m_sAppDataPath == null || m_sAppDataPath == "")
                        {
                            Logging.Message("No AppDataPath!");
                            return null;
                        }
						if (!Directory.Exists(m_sAppDataPath))
							Directory.CreateDirectory(m_sAppDataPath);
					}
					catch (Exception)
					{
					}
				}
				return m_sAppDataPath;
			}
		}

		/// <summary>
		/// Resolved the same way as AppDataPath but for the local profile folder, and without a
		/// catch, so errors creating the folder reach the caller.
		/// </summary>
		public string LocalAppDataPath
		{
			get
			{
				if (m_sLocalAppDataPath == null)
				{
					m_sLocalAppDataPath = _GetAppDataPath(Environment.SpecialFolder.LocalApplicationData);
                    if (m_sLocalAppDataPath == null || m_sLocalAppDataPath == "")
                    {
                        Logging.Message("No LocalAppDataPath!");
                        return null;
                    }
                    if (!Directory.Exists(m_sLocalAppDataPath))
						Directory.CreateDirectory(m_sLocalAppDataPath);
				}
				return m_sLocalAppDataPath;
			}
		}

		public string MyDocumentsPath
		{
			get
			{
				if (m_sMyDocumentsPath == null)
				{
					// Cached after the first call; a null from the lookup is stored as an empty
					// string, so the lookup is not repeated.
					m_sMyDocumentsPath = _GetMyDocumentsPath();
					if (m_sMyDocumentsPath == null)
						m_sMyDocumentsPath = "";
				}
				return m_sMyDocumentsPath;
			}
		}

		/// <summary>
		/// Resolves the name against the executable folder. A missing file and any open failure
		/// both give null. The caller owns the returned stream and must close it.
		/// </summary>
		public Stream OpenAsset(string sAssetName)
		{
			string sPath = Path.Combine(m_sAppPath, sAssetName);
			if (!File.Exists(sPath))
				return null;

			try
			{
				return File.OpenRead(sPath);
			}
			catch
			{
                return null;
            }
		}

		public AppManifest Manifest
		{
			get
			{
				return m_aManifest;
			}
		}

        public Icon AppIcon
        {
            get
            {
                // Loaded once: the manifest's icon file if it exists and loads, otherwise the
                // system's default application icon, so this never returns null.
                if (m_aAppIcon == null)
                {
                    try
                    {
                        string sIcon = m_aManifest.AppIcon;
                        if (sIcon != null && sIcon != "")
                        {
                            string sPath = Path.Combine(m_sAppPath, sIcon);
                            if (File.Exists(sPath))
                            {
                                m_aAppIcon = new Icon(sPath);
                            }
                        }
                    }
                    catch
                    {
                    }
                    if (m_aAppIcon == null)
                    {
                        m_aAppIcon = SystemIcons.Application;
                    }
                }
                return m_aAppIcon;
            }
        }

		public Bitmap AppLogo
		{
			get
			{
				// Unlike AppIcon there is no fallback. The value stays null, and loading is
				// retried on every read, when the manifest names no logo or the file is missing or
				// unreadable.
				if (m_aAppLogo == null)
				{
                    try
                    {
                        string sLogo = m_aManifest.AppLogo;
                        if (sLogo != null && sLogo != "")
                        {
                            string sPath = Path.Combine(m_sAppPath, sLogo);
                            if (File.Exists(sPath))
                            {
                                m_aAppLogo = new Bitmap(sPath);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
				return m_aAppLogo;
			}
		}

		public AppLicense License
		{
			get
			{
				// Built on first use from the manifest product ID, the assembly version and the
				// Settings store. A failed policy load from License.xml in the app folder is only
				// logged; the license object is still cached and returned.
				if (m_aLicense == null)
				{
					m_aLicense = new AppLicense(m_aManifest.AppProductID, m_aAssemblyName.Version, Settings);
					string sLicensePath = Path.Combine(m_sAppPath, "License.xml");
					if (!m_aLicense.LoadPolicyXml(sLicensePath))
					{
						Logging.Message("Failed to load license policy from: " + sLicensePath);
					}
				}
				return m_aLicense;
			}
		}

		public AppSettings Settings
		{
			get
			{
				// Must not be read before the manifest is loaded and roaming is decided, because
				// both the store type and its location depend on them.
				if (m_aSettings == null)
				{
					m_aSettings = CreateSettings(m_aManifest.AppPublisher, m_aManifest.AppBaseName, "Settings.xml");
				}
				return m_aSettings;
			}
		}

		/// <summary>
		/// Roaming apps keep settings in a file under AppDataPath, e.g. Data\Settings.xml beside
		/// the executable; all others use the registry, keyed by publisher and base name.
		/// </summary>
		public AppSettings CreateSettings(string sPublisher, string sBaseName, string sFileName)
		{
			AppSettings aSettings;
			if (m_fAppRoaming)
			{
				sFileName = Path.Combine(AppDataPath, sFileName);
                aSettings = new AppSettingsFile(sFileName);
			}
			else
			{
				aSettings = new AppSettingsRegistry(sPublisher, sBaseName);
			}
			return aSettings;
		}

		public void FlushSettings()
		{
            // If Settings was never read, no store exists and nothing is written.
            if (m_aSettings != null)
            {
                m_aSettings.Flush();
            }
		}

		public AppLogging Logging
		{
			get
			{
				if (m_aLogging == null)
				{
					// Log files go under AppDataPath, so logging also follows the roaming
					// decision.
					m_aLogging = new AppLogging(AppDataPath, m_aManifest.AppBaseName);
				}
				return m_aLogging;
			}
		}

		public AppArgs Args
		{
			get
			{
				return m_aArgs;
			}
		}

		public AppUpdate Update
		{
			get
			{
				if (m_aUpdate == null)
				{
					// Passes this instance, so the update object works with the same paths and
					// manifest.
					m_aUpdate = new AppUpdate(this);
				}
				return m_aUpdate;
			}
		}

		public static string OwnerName
		{
			get
			{
				return null;
			}
		}

		public static string OwnerEmail
		{
			get
			{
				return null;
			}
		}

		private string m_sLanguage = "";

		public string Language
		{
			get
			{
				return m_sLanguage;
			}
			set
			{
				m_sLanguage = value;
			}
		}

		private void _LoadManifest()
		{
			// Changing the process working directory makes relative file paths used afterwards
			// resolve against the application folder.
			Environment.CurrentDirectory = AppPath;

			m_aManifest = new AppManifest();
			// The singleton field is already set at this point, so after this exception a later
			// CreateAppSingleton call returns this instance without retrying the load.
			if (!m_aManifest.LoadManifestXml(this))
				throw new ApplicationException("Failed to load Manifest.xml!");

			// Now that we have the defaults from the manifest, we can check the location where the app is installed ...

			m_sCaption = m_aManifest.AppFullName;
			// Roaming is decided in this order: the manifest flag, the U3_DEVICE_PATH environment
			// variable, the -Portable option, a removable drive, then a PORTABLE. file. Once one
			// check sets it, the remaining checks are skipped.
			m_fAppRoaming = m_aManifest.AppRoaming;

			m_fAppU3 = false;
			// Only the variable's presence is tested, not its value. This is also the only check
			// that sets AppU3.
			if (Environment.GetEnvironmentVariable("U3_DEVICE_PATH") != null)
			{
				m_fAppRoaming = true;
				m_fAppU3 = true;
			}
			if (!m_fAppRoaming && m_aArgs.GetBoolOption("-Portable"))
			{
				m_fAppRoaming = true;
			}
			if (!m_fAppRoaming)
			{
				// Check if the app is running on a removable drive, which makes the app "Roaming" (i.e. portable).
				try
				{
					string sDrivePath = Directory.GetDirectoryRoot(m_sAppPath);
					// Only drive-letter roots such as "E:\" are tested. UNC roots like
					// "\\server\share" have no colon at index 1 and are skipped.
					if ((sDrivePath.Length >= 2) && (sDrivePath[1] == ':'))
					{
						DriveInfo aDriveInfo = new DriveInfo(sDrivePath);
						if (aDriveInfo.DriveType == DriveType.Removable)
							m_fAppRoaming = true;
					}
				}
				catch
				{
				}
			}
			if (!m_fAppRoaming)
			{
				// Check if a file name PORTABLE. exists in the app directory, which means we go portable.
				try
				{
					// The file only has to be present in the app folder; its contents are not
					// read.
					if (File.Exists(Path.Combine(m_sAppPath, "PORTABLE.")))
						m_fAppRoaming = true;
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// When U3_APP_DATA_PATH is set, it overrides both cases and nSpecialFolder is ignored, so
		/// AppDataPath and LocalAppDataPath coincide. Otherwise roaming gives a Data folder beside
		/// the executable, and non-roaming gives the system folder followed by the publisher and
		/// base-name subfolders.
		/// </summary>
		private string _GetAppDataPath(Environment.SpecialFolder nSpecialFolder)
		{
			string sDataPath = Environment.GetEnvironmentVariable("U3_APP_DATA_PATH");
			if (sDataPath == null || sDataPath == "")
			{
				if (m_fAppRoaming)
				{
					sDataPath = Path.Combine(m_sAppPath, "Data");
				}
				else
				{
					sDataPath = Environment.GetFolderPath(nSpecialFolder);
					sDataPath = Path.Combine(sDataPath, m_aManifest.AppPublisher);
					sDataPath = Path.Combine(sDataPath, m_aManifest.AppBaseName);
				}
			}
			return sDataPath;
		}

		/// <summary>
		/// Roaming uses a Documents folder at the root of the executable's drive and does not
		/// create it. The non-roaming branch appends a fixed two-level subfolder and creates it.
		/// </summary>
		private string _GetMyDocumentsPath()
		{
			string sDocumentsPath = Environment.GetEnvironmentVariable("U3_DEVICE_DOCUMENT_PATH");
			if (sDocumentsPath == null || sDocumentsPath == "")
			{
				if (m_fAppRoaming)
				{
					sDocumentsPath = Path.Combine(Directory.GetDirectoryRoot(m_sAppPath), "Documents");
				}
				else
				{
					sDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
					if (sDocumentsPath == null || sDocumentsPath == "")
					{
						try
						{
							// Used when the framework returns no documents folder: it reads the
							// current user's Personal value under Explorer's Shell Folders key. If
							// that also fails, sDocumentsPath stays empty or null.
							using (Microsoft.Win32.RegistryKey aRegistry = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
							{
								if (aRegistry != null)
								{
									sDocumentsPath = (string)aRegistry.GetValue("Personal");
								}
							}
						}
						catch
						{
						}
					}
					sDocumentsPath = Path.Combine(new string[] { sDocumentsPath, "Quatetec", "Keychains" });
					// CreateDirectory does nothing when the folder already exists.
					Directory.CreateDirectory(sDocumentsPath);
				}
			}
			return sDocumentsPath;
		}

        /// <summary>
        /// Returns true only for the four features in the array; every other Feature value returns
        /// false. The result depends on nothing but the argument.
        /// </summary>
        public static bool IsFeatureAllowed(Feature feature)
        {
            var isAllowed = !(Array.IndexOf(new Feature[]
            {
                Feature.ConnectCloud,
                Feature.EditEntry,
                Feature.DeleteEntry,
                Feature.CreateEntry,
            }, feature) == -1);

            return isAllowed;
        }

        public enum Feature
        {
            CreateKeychain,
            DeleteKeychain,
            DeleteKeychainFromCloud,
            RenameKeychain,
            ChangeKeychainPassword,
            ConnectCloud,
            ManualPushKeychain,
            ManualPullKeychain,
            CreateFolder,
            DeleteFolder,
            RenameFolder,
            EditEntry,
            DeleteEntry,
            CreateEntry,
        }
    }
}
