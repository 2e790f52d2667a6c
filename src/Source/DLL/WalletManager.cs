/*
 * Keeps a sorted list of keychains and wallets and keeps keychain files in step with a cloud
 * service. RefreshWalletList builds the list from registry profile paths, the files in
 * MyDocumentsPath and the last cloud listing. Cloud_FindAllFilesCompleted stores that listing in
 * m_vCloudFiles and shares it with the FileModifiedTimes store. MergeKeychainFiles and
 * MergeKeychainAttachments compare recorded local modify times with cloud times and fill three
 * queues of files to pull, push and delete. CloudStartMergeKeychainEntries starts the transfer at
 * the head of those queues, and each completion handler removes that head and calls it again until
 * the queues are empty. Single-wallet transfers set m_aCloudWalletInfo instead, which the handlers
 * read and clear to tell the two kinds of transfer apart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Microsoft.Win32;
using Quatetec;
using Galvira.AppBase;
using Galvira.SubFileSystem;
using Galvira.Util;

using App = Galvira.AppBase.App;
using Microsoft.AppCenter.Analytics;


namespace Galvira
{
	//	class WalletList
	//
	//		List of wallets and keychains. The list is synchronized with a cloud service to
	//		download new or changed files from the cloud, detect files that were deleted in
	//		the cloud and to upload files that are newer than their cloud counterpart.
	//		To keep track of file modify times FileModifiedTimes is used.

	internal class WalletManager : IList<WalletInfo>
	{
		/// <summary>
		/// Callback that runs an action in a context the caller chooses; every cloud completion
		/// handler routes its work through m_fnInvoker.
		/// </summary>
		public delegate void InvokeAction(Action fnAction);
		protected InvokeAction m_fnInvoker;

		/// <summary>
		/// Rebuilt from scratch by RefreshWalletList and sorted by WalletName; CreateWallet adds to
		/// it by binary search.
		/// </summary>
		List<WalletInfo> m_vWalletList;

		string m_sWalletListFilePath;       // Path to load and save the Wallet list to.
		/// <summary>
		/// Null until RefreshWalletList or a find-all result creates it; the methods that call Save
		/// on it depend on one of those having run first.
		/// </summary>
		FileModifiedTimes m_aModifiedTimes; // Parallel list of modify times

		ICloudService m_aCloud;
		/// <summary>
		/// Last cloud listing, keyed by exact file name; null means there is no listing yet or the
		/// service became Unavailable, and the merge methods then return at once.
		/// </summary>
		Dictionary<string, CloudFile> m_vCloudFiles;

		/// <summary>
		/// Set by single-wallet pull, push or delete calls; the completion handlers read and clear
		/// it, and null there means the finished transfer belongs to the keychain merge queues.
		/// </summary>
		WalletInfo m_aCloudWalletInfo;
		/// <summary>
		/// Container built by MergeKeychainFiles; the pull handler extracts entries from it and
		/// rewrites it when its threshold is exceeded.
		/// </summary>
		KeychainContainerFile m_containerfile;
		/// <summary>
		/// Keychain the current merge works on; both merge methods fall back to it when called
		/// without a keychain, as the pull handler does.
		/// </summary>
		KeychainInfo m_aCloudMergeKeychainInfo;

		/// <summary>
		/// Queues consumed head first by CloudStartMergeKeychainEntries: pulls and pushes hold full
		/// local paths, and deletes hold cloud file names.
		/// </summary>
		List<string> m_vFilesToPull = new List<string>();
		List<string> m_vFilesToPush = new List<string>();
		List<string> m_vFilesToDelete = new List<string>();

		bool m_bMergeAttachments = true;

		/// <summary>
		/// Static, so the busy flag is shared by every instance; RefreshWalletList sets it under
		/// this lock and clears it when its rebuild ends.
		/// </summary>
		private static readonly Object _locker_refresh_list = new Object();
		private static bool m_bRefreshingList = false;

		/// <summary>
		/// Registers itself in Main.WalletManager, then restores the cloud service named in
		/// settings; a missing setting or "NONE" leaves m_aCloud null and no handlers attached.
		/// </summary>
		public WalletManager(InvokeAction fnInvoker)
		{
			Main.WalletManager = this;

			m_fnInvoker = fnInvoker;

			m_vWalletList = new List<WalletInfo>();

			m_sWalletListFilePath = Path.Combine(App.Singleton.AppDataPath, "WalletManager.json");

			ICloudService aCloud = null;

			string sCloudService = App.Singleton.Settings.GetValue("WalletManager_CloudService");
			if (sCloudService != null && sCloudService != "NONE")
			{
				aCloud = CloudFactory.Create(sCloudService);
			}

			if (aCloud != null)
			{
				m_aCloud = aCloud;
				m_aCloud.StateChanged += Cloud_StateChanged;
				m_aCloud.FindAllFilesCompleted += Cloud_FindAllFilesCompleted;
				m_aCloud.PullFileCompleted += Cloud_PullFileCompleted;
				m_aCloud.PushFileCompleted += Cloud_PushFileCompleted;
				m_aCloud.DeleteFileCompleted += Cloud_DeleteFileCompleted;
			}

			m_aModifiedTimes = null;
		}

		/// <summary>
		/// Case-insensitive, culture-invariant match on the file name; returns the first match or
		/// null.
		/// </summary>
		public WalletInfo FindWallet(string sFileName)
		{
			foreach (WalletInfo aWalletInfo in m_vWalletList)
			{
				if (string.Compare(sFileName, aWalletInfo.FileName, StringComparison.InvariantCultureIgnoreCase) == 0)
					return aWalletInfo;
			}

			return null;
		}

		/// <summary>
		/// Exact, case-sensitive match on WalletName; with fOnlyKeychains set, plain wallets are
		/// skipped.
		/// </summary>
		public WalletInfo FindWalletByName(string sName, bool fOnlyKeychains = false)
		{
			foreach (WalletInfo aWalletInfo in m_vWalletList)
			{
				if (!fOnlyKeychains || aWalletInfo is KeychainInfo)
				{
					if (aWalletInfo.WalletName == sName)
						return aWalletInfo;
				}
			}

			return null;
		}

		/// <summary>
		/// Moves the file into MyDocumentsPath under the new name, wherever it was before, then
		/// rebuilds the list. A failing move is logged, and the info keeps its old path.
		/// </summary>
		public void RenameWallet(WalletInfo aWalletInfo, string sNewFileName)
		{
			try
			{
				if (aWalletInfo is KeychainInfo) // not possible with keychains
					return;

				string sNewPath = Path.Combine(App.Singleton.MyDocumentsPath, sNewFileName);

				File.Move(aWalletInfo.FilePath, sNewPath);

				aWalletInfo.FilePath = sNewPath;
				aWalletInfo.ModifiedTime = DateTime.MinValue; // Force Refresh

				RefreshWalletList();
			}
			catch (Exception ex)
			{
				App.Singleton.Logging.Exception(ex, "Rename wallet");
			}
		}

		/// <summary>
		/// True only with an authorized cloud that supports deletion and one of the four listed
		/// sync states; LocalOnly or any other state gives false.
		/// </summary>
		public bool CanDeleteWalletFromCloud(WalletInfo aWalletInfo)
		{
			bool fCanDelete = false;

			if (CloudAuthorized && m_aCloud.SupportsDeleteFile)
			{
				WalletSyncState aState = aWalletInfo.SyncState;

				if (aState == WalletSyncState.InSync ||
					aState == WalletSyncState.RemoteOutdated ||
					aState == WalletSyncState.RemoteOnly ||
					aState == WalletSyncState.LocalOutdated)
				{
					fCanDelete = true;
				}
			}

			return fCanDelete;
		}

		/// <summary>
		/// Local files are removed first. A cloud deletion follows only when it is requested and
		/// CanDeleteWalletFromCloud allows it.
		/// </summary>
		public void DeleteWallet(WalletInfo aWalletInfo, bool fDeleteAlsoFromCloud)
		{
			string sFilePath = aWalletInfo.FilePath;

			try
			{
				if (aWalletInfo is KeychainInfo)
				{
					(aWalletInfo as KeychainInfo).DeleteLocalFiles();
					// The keychain's local deleted marker is written here, before the cloud check,
					// so it exists even when the cloud step is skipped.
					if (fDeleteAlsoFromCloud)
						WalletInfo.CreateDeletedMarkerFile(aWalletInfo.FileName);
				}
				else if (File.Exists(sFilePath))
				{
					File.Delete(sFilePath);
				}

				if (fDeleteAlsoFromCloud && CanDeleteWalletFromCloud(aWalletInfo))
				{
					// Keychains are removed file by file through the merge queues, and the chain
					// starts at once; a wallet is a single cloud delete tracked by
					// m_aCloudWalletInfo.
					if (aWalletInfo is KeychainInfo)
					{
						DeleteKeychainFromCloud(aWalletInfo as KeychainInfo);
						CloudStartMergeKeychainEntries();
					}
					else
					{
						m_aCloudWalletInfo = aWalletInfo;
						m_aCloud.DeleteFile(aWalletInfo.FileName);
					}
				}

				// Times are saved and the list refreshed even when no cloud step ran, so the
				// removed file drops out of the list.
				m_aModifiedTimes.Save(true);

				RefreshWalletList();
			}
			catch (Exception ex)
			{
				App.Singleton.Logging.Exception(ex, "Delete Wallet/Keychain");
			}
		}

		/// <summary>
		/// Stamps the new file with the NTP time and returns null unless Create reports Ok.
		/// </summary>
		public WalletInfo CreateWallet(string sFileName, string sPassword, bool bIsKeychain = false)
		{
			string sFilePath = Path.Combine(App.Singleton.MyDocumentsPath, sFileName);

			WalletInfo aWalletInfo =
				bIsKeychain ?
					new KeychainInfo(this, sFilePath, NTPServerRequest.Get())
						:
					new WalletInfo(this, sFilePath, NTPServerRequest.Get());

			if (aWalletInfo.Create(sPassword) == SubFileResult.Ok)
			{
				// BinarySearch relies on WalletInfo's default comparison and on a list sorted in
				// that order. A hit reuses the existing entry, which takes the new path and time,
				// so no duplicate is added.
				int nIndex = m_vWalletList.BinarySearch(aWalletInfo);
				if (nIndex >= 0)
				{
					WalletInfo aExisting = m_vWalletList[nIndex];

					aExisting.FilePath = aWalletInfo.FilePath;
					aExisting.ModifiedTime = aWalletInfo.ModifiedTime;

					aWalletInfo = aExisting;
				}
				else
				{
					_Insert(aWalletInfo);
				}

				m_aModifiedTimes.Save(true);

				OnWalletListChanged(new WalletListChangedEventArgs(false));

				return aWalletInfo;
			}

			return null;
		}

		/// <summary>
		/// Accepts only names of the form keychain name + '_' + GUID + ".bin" and returns the GUID
		/// part, or an empty string. Example: for keychain "Home" the expected length is 4 + 1 + 36
		/// + 1 + 3 = 45, and the GUID is read from index 5.
		/// </summary>
		public static string GetAttachmentGuidFromFilename(string sFileName, string sKeychainName)
		{
			if (!sFileName.EndsWith(".bin"))
				return "";

			if (!sFileName.StartsWith(sKeychainName + "_"))
				return "";

			// Length of a GUID in its default hyphenated text form, 36 characters.
			int nGuidLength = System.Guid.Empty.ToString().Length;

			int nExpectedLen =      // sFileName.Length should be
				sKeychainName.Length +              // Filename of keychain
				1 +                                 // Separator Char Length
				nGuidLength +                       // Length of GUID 
				1 +                                 // Dot
				"bin".Length;                       // File Extension Length

			// Only the length is checked here; the characters of the GUID part are not validated.
			if (sFileName.Length != nExpectedLen)
				return "";

			return sFileName.Substring(sKeychainName.Length + 1, nGuidLength);
		}

		/// <summary>
		/// A non-empty GUID part means the name is an attachment of that keychain.
		/// </summary>
		public static bool IsKeychainAttachmentFile(string sFileName, string sKeychainName)
		{
			return GetAttachmentGuidFromFilename(sFileName, sKeychainName) != "";
		}

		/// <summary>
		/// Same shape as an attachment name but with ".spe". The first check also needs the
		/// separator to be the last underscore: "My_Keys_&lt;guid&gt;.spe" passes because
		/// LastIndexOf('_') is 7, the length of "My_Keys", and the GUID text holds no underscore.
		/// </summary>
		public static string GetEntryGuidFromFilename(string sFileName, string sKeychainName)
		{
			if (sFileName.LastIndexOf('_') != sKeychainName.Length)
				return "";

			if (!sFileName.StartsWith(sKeychainName + "_"))
				return "";

			if (!sFileName.EndsWith(".spe"))
				return "";

			int nGuidLength = System.Guid.Empty.ToString().Length;

			int nExpectedLen =      // sFileName.Length should be
				sKeychainName.Length +              // Filename of keychain
				1 +                                 // Separator Char Length
				nGuidLength +                       // Length of GUID 
				1 +                                 // Dot
				"spe".Length;                       // File Extension Length

			if (sFileName.Length != nExpectedLen)
				return "";

			return sFileName.Substring(sKeychainName.Length + 1, nGuidLength);
		}

		/// <summary>
		/// Used on cloud listings and, during a refresh, to pick the local files to delete for a
		/// removed keychain.
		/// </summary>
		protected bool IsKeychainEntryFile(string sFileName, string sKeychainName)
		{
			return GetEntryGuidFromFilename(sFileName, sKeychainName) != "";
		}

		/// <summary>
		/// Filters the current cloud listing by the requested kinds: entry files, the header named
		/// keychain + ".spm", and the container files that KeychainContainerFile recognises.
		/// Returns an empty list when there is no listing.
		/// </summary>
		protected List<CloudFile> GetKeychainCloudFiles(KeychainInfo aInfo, bool bAddEntryFiles = false, bool bAddHeaderFile = false, bool bAddContainerFile = false)
		{
			var vCloudFiles = new List<CloudFile>();

			if (m_vCloudFiles == null)
				return vCloudFiles;

			foreach (CloudFile aCloudFile in m_vCloudFiles.Values)
			{
				string sFileName = aCloudFile.FileName;

				bool bIsEntryFile = IsKeychainEntryFile(sFileName, aInfo.WalletName);
				bool bIsHeaderFile = sFileName == aInfo.WalletName + ".spm";
				bool bIsContainerFile = KeychainContainerFile.IsContainerFile(sFileName, aInfo);

				if ((bAddEntryFiles && bIsEntryFile)
					|| (bAddHeaderFile && bIsHeaderFile)
					|| (bAddContainerFile && bIsContainerFile))
				{
					vCloudFiles.Add(aCloudFile);
				}
			}

			return vCloudFiles;
		}

		/// <summary>
		/// Get the list of cloud files, optional restricted to the listAttachmentEntries.
		/// </summary>
		/// <param name="aInfo"></param>
		/// <param name="listAttachmentEntries"></param>
		/// <returns></returns>
		protected Dictionary<string, CloudFile> GetKeychainAttachmentCloudFiles(KeychainInfo aInfo, List<string> listAttachmentEntries = null)
		{
			// Keyed by cloud file name, so each attachment appears once; a null filter keeps every
			// attachment of the keychain.
			var vCloudFiles = new Dictionary<string, CloudFile>();

			if (m_vCloudFiles == null)
				return vCloudFiles;

			foreach (CloudFile aCloudFile in m_vCloudFiles.Values)
			{
				string sFileName = aCloudFile.FileName;

				string sEntryGuid = GetAttachmentGuidFromFilename(sFileName, aInfo.WalletName);
				if (sEntryGuid != "")
				{
					if (listAttachmentEntries == null || listAttachmentEntries.Contains(sEntryGuid))
					{
						vCloudFiles[sFileName] = m_vCloudFiles[sFileName];
					}
				}
			} // foreach

			return vCloudFiles;
		}

		/// <summary>
		/// For keychains, the missing recorded times of the files GetLocalFiles returns with these
		/// flags are filled in first. Pushes when the local side is the newer or only one (unless
		/// bPullOnly is set), pulls when the cloud side is. Returns true whenever it asked for a
		/// transfer.
		/// </summary>
		public bool SyncKeychainHeader(WalletInfo aWalletInfo, bool bPullOnly = false)
		{
			if (aWalletInfo.IsKeychain)
				RepairMissingModifiedTimes((aWalletInfo as KeychainInfo).GetLocalFiles(false, true, false, false));

			WalletSyncState aState = aWalletInfo.SyncState;

			if (aState == WalletSyncState.LocalOnly || aState == WalletSyncState.RemoteOutdated)
			{
				if (!bPullOnly)
				{
					CloudStartPushFile(aWalletInfo);
					return true;
				}
			}
			else if (aState == WalletSyncState.LocalOutdated || aState == WalletSyncState.RemoteOnly)
			{
				CloudStartPullFile(aWalletInfo);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Only fills the queues: every entry, header, container and attachment file of the
		/// keychain in the listing is queued for deletion, and a deleted marker is queued for
		/// pushing. Existing queue contents are kept, and the caller starts the chain.
		/// RefreshWalletList deletes a keychain's local files when it finds this marker in the
		/// cloud listing.
		/// </summary>
		public void DeleteKeychainFromCloud(KeychainInfo aInfo)
		{
			if (CloudAvailable == false || CloudAuthorized == false || m_vCloudFiles == null)
				return;

			m_aCloudMergeKeychainInfo = aInfo;

			foreach (var aCloudFile in GetKeychainCloudFiles(aInfo, bAddEntryFiles: true, bAddHeaderFile: true, bAddContainerFile: true))
			{
				m_vFilesToDelete.Add(aCloudFile.FileName);
			}

			var vCloudAttachmentFiles = GetKeychainAttachmentCloudFiles(aInfo, null);
			m_vFilesToDelete.AddRange(vCloudAttachmentFiles.Keys);

			string sDeletedMarker = WalletInfo.CreateDeletedMarkerFile(aInfo.FileName);

			m_vFilesToPush.Add(sDeletedMarker);
		}

		/// <summary>
		/// DateTime.MinValue means no time is recorded. Without a repair, that time is older than
		/// any cloud time and the merge would schedule a pull, so files that exist on disk get
		/// their UTC last-write time. The store is saved once after the loop.
		/// </summary>
		private void RepairMissingModifiedTimes(List<string> vLocals)
		{
			foreach (string sFile in vLocals)
			{
				if (ModifiedTimes[sFile] == DateTime.MinValue && File.Exists(sFile))
				{
					ModifiedTimes[sFile] = File.GetLastWriteTimeUtc(sFile);
				}
			}
			ModifiedTimes.Save(false);
		}

		/// <summary>
		/// Plans a keychain entry sync but starts no transfer: it clears the three queues and
		/// refills them from local and cloud state. It skips when the cloud is unavailable, is
		/// unauthorized or has not been listed yet.
		/// </summary>
		public void MergeKeychainFiles(KeychainInfo aInfo = null, List<string> vDeletedEntries = null)
		{
			App.Singleton.Logging.Log("Merge: Start");
			if (m_aCloud != null)
			{
				App.Singleton.Logging.Log("CloudState " + m_aCloud.State.ToString());
			}

			if (CloudAvailable == false || CloudAuthorized == false || m_vCloudFiles == null)
			{
				App.Singleton.Logging.Log("Merge: Skip " +
				"CloudAvailable " + CloudAvailable.ToString() + " " +
				"CloudAuthorized " + CloudAuthorized.ToString() + " " +
				"m_vCloudFiles " + (m_vCloudFiles == null ? "null" : m_vCloudFiles.Count.ToString()));
				return;
			}

			// Clear all lists. We start from scratch.
			m_vFilesToPull.Clear();
			m_vFilesToPush.Clear();
			m_vFilesToDelete.Clear();

			// Set Source If provided.
			if (aInfo != null)
				m_aCloudMergeKeychainInfo = aInfo;
			else
				aInfo = m_aCloudMergeKeychainInfo;

			// A non-empty list passed in replaces the keychain's own deleted entries; otherwise
			// the keychain's list is used.
			if (vDeletedEntries != null && vDeletedEntries.Count > 0)
				aInfo.Keychain.DeletedEntries = vDeletedEntries;
			else
				vDeletedEntries = aInfo.Keychain.DeletedEntries;

			aInfo.CleanupLocalDeletedEntries();

			// A null list becomes empty so the Contains checks below cannot throw.
			if (vDeletedEntries == null)
				vDeletedEntries = new List<string>();

			App.Singleton.Logging.Log("Merge: DeletedEntries count: " + (vDeletedEntries == null ? "null" : vDeletedEntries.Count.ToString()));

			RepairMissingModifiedTimes(aInfo.GetLocalFiles(true, true, false, false));

			// The newest container timestamp on each side decides the first step.
			long? nLatestLocal = KeychainContainerFile.GetLatestLocalTimestamp(aInfo);
			long? nLatestCloud = KeychainContainerFile.GetLatestCloudTimeStamp(aInfo, m_vCloudFiles);

			App.Singleton.Logging.Log("Merge: Latest Local  " + nLatestLocal.ToString());
			App.Singleton.Logging.Log("Merge: Latest Cloud  " + nLatestCloud.ToString());

			// step 1: create the container file from local and cloud
			if (nLatestLocal != null)
			{
				// Example: with local 100 and cloud 200, the cloud container is queued for pull
				// and planning stops; the pull handler extracts it and runs this method again.
				if ((nLatestCloud != null) && (nLatestCloud > nLatestLocal))
				{
					// local is old
					m_containerfile = new KeychainContainerFile(aInfo, m_aModifiedTimes, vDeletedEntries, (long)nLatestCloud);
					m_vFilesToPull.Add(m_containerfile.FilePath);
					return;
				}

				// Local is equal or newer, so the local entries are extracted into the container.
				// The container is pushed only when it is strictly newer or the cloud has none;
				// with 200 on both sides nothing is queued for it.
				m_containerfile = new KeychainContainerFile(aInfo, m_aModifiedTimes, vDeletedEntries, (long)nLatestLocal);

				// fill containerfile with all locally available entries
				m_containerfile.ExtractEntries();

				if ((nLatestCloud == null) || (nLatestLocal > nLatestCloud))
				{
					// local is newer 
					m_vFilesToPush.Add(m_containerfile.FilePath);
				}
			}
			else
			{
				// Nothing local but a container in the cloud: pull it and stop. When neither side
				// has one, a new container with timestamp 0 is started.
				if (nLatestCloud != null)
				{
					// no local file, but cloud has a container file
					m_containerfile = new KeychainContainerFile(aInfo, m_aModifiedTimes, vDeletedEntries, (long)nLatestCloud);
					m_vFilesToPull.Add(m_containerfile.FilePath);
					return;
				}

				// there is no container file yet at all, create a new one
				m_containerfile = new KeychainContainerFile(aInfo, m_aModifiedTimes, vDeletedEntries, 0);
			}

			// Local entry paths are built in the keychain file's folder.
			string sDirPath = Path.GetDirectoryName(aInfo.FilePath);

			// Go throug all entries
			List<CloudFile> aCloudFileList = GetKeychainCloudFiles(aInfo, bAddEntryFiles: true, bAddHeaderFile: true);

			// The cloud contains meta data (ModifiedTime) for all files even those that are not
			// downloaded to the Windows computer. To update the local cache we need to go
			// through every item in the cloud list and check if an identical file modified time
			// exists locally. If the modified time is newer than the local one we schedule a
			// pull, if its older we schedule a push.

			List<string> aLocalList = aInfo.GetLocalFiles(true, true, false, false);

			foreach (var aCloudFile in aCloudFileList)
			{
				// A cloud entry whose GUID is in the deleted list is removed from the cloud rather
				// than synced.
				string sCloudEntryGuid = GetEntryGuidFromFilename(aCloudFile.FileName, aInfo.WalletName);
				if ((sCloudEntryGuid != "") && vDeletedEntries.Contains(sCloudEntryGuid))
				{
					// it's marked as deleted, thus remove the cloud item from the cloud
					m_vFilesToDelete.Add(aCloudFile.FileName);
				}
				else
				{
					// it's not deleted, we proceed with normal processing

					string sLocalPath = Path.Combine(sDirPath, aCloudFile.FileName);

					DateTime dtLocal = m_aModifiedTimes[sLocalPath];

					// Times within WalletInfo.GLITCHSECONDS count as equal and need no transfer,
					// unless the local time is newer and FileModifiedTimes reports a quick save.
					// Outside that band the newer side wins: a newer local entry is pushed only if
					// it is newer than its version in the container, and an older one is pulled.
					if (!(Math.Abs((aCloudFile.Modified - dtLocal).TotalSeconds) <= WalletInfo.GLITCHSECONDS) ||
							(dtLocal > aCloudFile.Modified && m_aModifiedTimes.WasLocalQuickSave(sLocalPath))
					)
					{
						if (dtLocal > aCloudFile.Modified)
						{
							if (m_containerfile.IsNewerThanContainerEntryVersion(sLocalPath))
							{
								m_vFilesToPush.Add(sLocalPath);
							}
						}
						else if (dtLocal < aCloudFile.Modified)
						{
							m_vFilesToPull.Add(sLocalPath);
						}
					}
				}
			}

			// now iterate all locally available entry files and detect if we need to upload them (because they are new)
			foreach (string sLocalEntryFilename in aLocalList)
			{
				// The cloud listing is keyed by bare file name, so the path is cut down to the
				// name before the lookup.
				string sLocalEntryFile = Path.GetFileName(sLocalEntryFilename);
				string sLocalEntryGuid = GetEntryGuidFromFilename(sLocalEntryFile, aInfo.WalletName);

				// if the cloud list doesn't contain this local file then this is a new item and we are uploading it
				if (!m_vCloudFiles.ContainsKey(sLocalEntryFile) && !vDeletedEntries.Contains(sLocalEntryGuid))
				{
					if (m_containerfile.IsNewerThanContainerEntryVersion(sLocalEntryFilename))
					{
						m_vFilesToPush.Add(sLocalEntryFilename);
					}
				}
			}

			// When nothing needs pulling and the container is over its threshold, the container is
			// rewritten and replaces every planned push. Once it is uploaded,
			// Cloud_PushFileCompleted queues the other containers and entry files for deletion.
			if (m_vFilesToPull.Count == 0 && m_containerfile.IsThresholdExceeded())
			{
				m_containerfile.CreateFile();
				m_vFilesToPush.Clear();
				m_vFilesToPush.Add(m_containerfile.FilePath);
			}
		}


		/// <summary>
		/// Does the same planning for attachment files, without a container. A given
		/// vAttachmentEntries is stored on the keychain and acts as the set of wanted attachments:
		/// cloud attachments outside it, or deleted ones, are queued for deletion, and local ones
		/// outside it are not pushed.
		/// </summary>
		public void MergeKeychainAttachments(KeychainInfo aInfo = null, List<string> vDeletedEntries = null, List<string> vAttachmentEntries = null)
		{
			App.Singleton.Logging.Log("Merge: Start");
			if (m_aCloud != null)
			{
				App.Singleton.Logging.Log("CloudState " + m_aCloud.State.ToString());
			}

			if (CloudAvailable == false || CloudAuthorized == false || m_vCloudFiles == null)
			{
				App.Singleton.Logging.Log("MergeAttachments: Skip " +
				"CloudAvailable " + CloudAvailable.ToString() + " " +
				"CloudAuthorized " + CloudAuthorized.ToString() + " " +
				"m_vCloudFiles " + (m_vCloudFiles == null ? "null" : m_vCloudFiles.Count.ToString()));
				return;
			}

			// Clear all lists. We start from scratch.
			m_vFilesToPull.Clear();
			m_vFilesToPush.Clear();
			m_vFilesToDelete.Clear();

			// Set Source If provided.
			if (aInfo != null)
				m_aCloudMergeKeychainInfo = aInfo;
			else
				aInfo = m_aCloudMergeKeychainInfo;

			if (vDeletedEntries != null && vDeletedEntries.Count > 0)
				aInfo.Keychain.DeletedEntries = vDeletedEntries;
			else
				vDeletedEntries = aInfo.Keychain.DeletedEntries;

			aInfo.AttachmentEntries = vAttachmentEntries;

			aInfo.CleanupLocalDeletedEntries();

			if (vDeletedEntries == null)
				vDeletedEntries = new List<string>();

			App.Singleton.Logging.Log("MergeAttachments: DeletedEntries count: " + (vDeletedEntries == null ? "null" : vDeletedEntries.Count.ToString()));

			string sDirPath = Path.GetDirectoryName(aInfo.FilePath);

			RepairMissingModifiedTimes(aInfo.GetLocalFiles(false, true, false, true));

			// Go throug all entries
			var aCloudFiles = GetKeychainAttachmentCloudFiles(aInfo, listAttachmentEntries: null);

			foreach (KeyValuePair<string, CloudFile> aKeyValuePair in aCloudFiles)
			{
				CloudFile aCloudFile = aKeyValuePair.Value;
				string sAttachmentGuid = GetAttachmentGuidFromFilename(aCloudFile.FileName, aInfo.WalletName);

				if (vDeletedEntries.Contains(sAttachmentGuid) ||
					(vAttachmentEntries != null && !vAttachmentEntries.Contains(sAttachmentGuid)))
				{
					m_vFilesToDelete.Add(aCloudFile.FileName);
					continue;
				}


				string sLocalPath = Path.Combine(sDirPath, aCloudFile.FileName);

				DateTime dtLocal = m_aModifiedTimes[sLocalPath];

				// Same tolerance rule as for entries, but a newer local attachment is pushed with
				// no container check.
				if (!(Math.Abs((aCloudFile.Modified - dtLocal).TotalSeconds) <= WalletInfo.GLITCHSECONDS) ||
						(dtLocal > aCloudFile.Modified && m_aModifiedTimes.WasLocalQuickSave(sLocalPath))
				)
				{
					if (dtLocal > aCloudFile.Modified)
					{
						m_vFilesToPush.Add(sLocalPath);
					}
					else if (dtLocal < aCloudFile.Modified)
					{
						m_vFilesToPull.Add(sLocalPath);
					}
				}
			}

			// Local attachments missing from the cloud listing are uploaded when they are wanted.
			List<string> vLocalAttachments = aInfo.GetLocalFiles(false, false, false, true);

			// now iterate all locally available entry files and detect if we need to upload them (because they are new)
			foreach (string sLocalEntryFilename in vLocalAttachments)
			{
				string sLocalEntryFile = Path.GetFileName(sLocalEntryFilename);
				string sLocalAttachmentGuid = GetAttachmentGuidFromFilename(sLocalEntryFile, aInfo.WalletName);

				// if the cloud list doesn't contain this local file then this is a new item and we are uploading it
				if (!m_vCloudFiles.ContainsKey(sLocalEntryFile) &&
					(vAttachmentEntries == null || vAttachmentEntries.Contains(sLocalAttachmentGuid)))
				{
					m_vFilesToPush.Add(sLocalEntryFilename);
				}
			}
		}

		/// <summary>
		/// Total of the three queues; zero means the merge chain has nothing left to do.
		/// </summary>
		public int NumEntriesToSync
		{
			get { return m_vFilesToPull.Count + m_vFilesToPush.Count + m_vFilesToDelete.Count; }
		}

		public int NumEntriesToPull
		{
			get { return m_vFilesToPull.Count; }
		}

		public int NumEntriesToPush
		{
			get { return m_vFilesToPush.Count; }
		}

		public int NumEntriesToDelete
		{
			get { return m_vFilesToDelete.Count; }
		}


		public bool NeedsCloudSync
		{
			get { return NumEntriesToSync > 0; }
		}

		/// <summary>
		/// Starts one transfer from the queue heads: pulls first, then pushes, then deletes. It
		/// leaves the head in place; the matching completion handler removes it and calls this
		/// again, so the queues drain one file at a time. Returns false when offline, unauthorized,
		/// unlisted, with empty queues or with no merge keychain, and the handlers then save times
		/// and raise KeychainEntriesMerged.
		/// </summary>
		public bool CloudStartMergeKeychainEntries()
		{
			if (CloudAuthorized == false || IsOnline(fShowErrorMessage: false) == false)
			{
				return false;
			}

			if (m_vCloudFiles == null)
				return false;

			if (!NeedsCloudSync)
				return false;

			if (m_aCloudMergeKeychainInfo == null)
				return false;

			string sSourceDir = Path.GetDirectoryName(m_aCloudMergeKeychainInfo.FilePath);

			if (m_vFilesToPull.Count > 0)
			{
				string sPullPath = m_vFilesToPull[0];

				m_aCloud.PullFile(Path.GetFileName(sPullPath), sPullPath);
			}
			else if (m_vFilesToPush.Count > 0)
			{
				App.Singleton.Logging.Log("CloudStartMergeKeychainEntries " + m_aCloud.State.ToString());
				string sPushPath = m_vFilesToPush[0];
				// The push carries the recorded local modify time of the file.
				m_aCloud.PushFile(sPushPath, Path.GetFileName(sPushPath), m_aModifiedTimes[sPushPath]);
			}
			else if (m_vFilesToDelete.Count > 0)
			{
				m_aCloud.DeleteFile(m_vFilesToDelete[0]);
			}

			return true;
		}



		#region List Profiles

		/// <summary>
		/// Per-user registry path of the profiles key, built from the product base id and
		/// generation. Generations up to 20 are raised to 20, so 18 gives 20 and 23 stays 23.
		/// </summary>
		public string ProfilesRegPath
		{
			get
			{
				int nGeneration = App.Singleton.Manifest.GetGenerationByProdId();
				if (nGeneration <= 20)
					nGeneration = 20;

				var productBaseId = App.Singleton.Manifest.GetProdBaseId();
				string sAppName = productBaseId == "SPM" ? "PasswordManager" : "PrivacySuite";

				return $"Software\\Quatetec\\{sAppName}\\{nGeneration}\\Profiles\\";
			}
		}

		/// <summary>
		/// Opens the key read-only and returns the paths held in its values that point to existing
		/// .spm or .esf files. A missing key gives an empty array; an error is logged and the paths
		/// found before it are kept.
		/// </summary>
		private string[] GetKeychainsFromProfile()
		{
			List<string> res = new List<string>();

			bool writable = false;

			try
			{
				// open right registry path
				string profilesPath = ProfilesRegPath;
				App.Singleton.Logging.Message("Reading from Profile: " + profilesPath);

				RegistryKey r = Registry.CurrentUser.OpenSubKey(profilesPath, writable);
				if (r == null)
				{
					App.Singleton.Logging.Message("GetKeychainsFromProfile. Invalid key: " + profilesPath);
				}
				else
				{
					// get paths of the profile files
					foreach (string sValueName in r.GetValueNames())
					{
						string sKeyValue = r.GetValue(sValueName).ToString();

						// check if the file exists
						if (File.Exists(sKeyValue))
						{
							if (Path.GetExtension(sKeyValue) == ".spm" ||
								Path.GetExtension(sKeyValue) == ".esf")
							{
								res.Add(sKeyValue);
							}
						}
					}
					r.Close();
				}
			}
			catch (Exception ex)
			{
				App.Singleton.Logging.Exception(ex, "Reading prodiles");
			}

			return res.ToArray();
		}

		#endregion List Profiles

		/// <summary>
		/// Only names ending in lowercase ".spm" are added, each once. ".esf" and ".wlt" names
		/// return at the first check, and any other extension falls through without being added:
		/// "Home.spm" is added, but "Home.esf" and "notes.txt" are not.
		/// </summary>
		private void ProcessAddToCombinedList(string sFileName, List<string> listCombinedFilenames)
		{
			string sFileNameOnly = Path.GetFileNameWithoutExtension(sFileName);

			string sSpmFilename = sFileNameOnly + ".spm";
			string sWltFilename = sFileNameOnly + ".wlt";
			string sEsfExtension = ".esf";
			string sEsfFilename = sFileNameOnly + sEsfExtension;

			if (sFileName == sEsfFilename || sFileName == sWltFilename)
			{
				// .esf and .wlt are not used anymore so lets ignore them
				return;
			}

			// if the file is already processed skip it
			if (listCombinedFilenames.Contains(sFileName))
			{
				return;
			}

			// if the file is a keychain spm
			if (sFileName == sSpmFilename)
			{
				listCombinedFilenames.Add(sFileName);
				return;
			}

			// if the file is an esf, add it unless its keychain is already listed
			if (sFileName == sEsfFilename)
			{
				if (listCombinedFilenames.Contains(sSpmFilename))
				{
					// keychain: skip, perhap the keychain is flagged for deletion, we don't care
					return;
				}

				listCombinedFilenames.Add(sFileName);
				return;
			}
		}
		/// <summary>
		/// Rebuilds the list from three sources (registry profiles, files in MyDocumentsPath and
		/// the cloud listing), sorts it and raises WalletListChanged with fAfterFindAllFiles. Only
		/// one rebuild runs at a time across all instances.
		/// </summary>
		public void RefreshWalletList(bool fAfterFindAllFiles = false)
		{
			bool fLoop;

			do
			{
				lock (_locker_refresh_list)
				{
					// While another rebuild is busy, Monitor.Wait releases the lock for up to 500
					// ms and the loop checks again; the rebuild itself is guarded by the flag, not
					// by the lock.
					if (m_bRefreshingList)
					{
						fLoop = true;

						System.Threading.Monitor.Wait(_locker_refresh_list, 500);	// lets the running refresh take the lock to end

						App.Singleton.Logging.Message("*** Already in RefreshWalletList!");
					}
					else
					{
						m_bRefreshingList = true;
						App.Singleton.Logging.Info("*** RefreshWalletList locked.");

						fLoop = false;
					}
				}
			}
			while (fLoop);

			App.Singleton.Logging.Message("*** Clear and RefreshWalletList!");

			// The list is emptied before the rebuild, so readers see an empty or partial list
			// until the rebuild ends.
			m_vWalletList.Clear();

			try
			{
				// Get a list with all .spm and *.esf files in the MyDocuments folder.
				string sDirectoryPath = App.Singleton.MyDocumentsPath;

				// When creating a new profile, m_aModifiedTimes can still be null and we need to recreate it to keep saving to local
				if (m_aModifiedTimes == null) m_aModifiedTimes = new FileModifiedTimes();
				// Names keep the order they were first seen in: profile keychains, then local
				// files, then cloud files.
				List<string> vCombinedFilenames = new List<string>();

				// step 0: add all keychains (from the registry) to the combined list
				string[] aProfileKeychainFilepaths = GetKeychainsFromProfile();
				if (aProfileKeychainFilepaths != null)
				{
					foreach (var sKeyValue in aProfileKeychainFilepaths)
					{
						string sKeyValueFileName = Path.GetFileName(sKeyValue);
						ProcessAddToCombinedList(sKeyValueFileName, vCombinedFilenames);
					}
				}

				// step 1: add all local files to the combined list
				string[] aLocalFilenameArray = Directory.GetFiles(sDirectoryPath);
				if (aLocalFilenameArray != null)
				{
					foreach (var sFilePath in aLocalFilenameArray)
					{
						string sFilename = Path.GetFileName(sFilePath);
						ProcessAddToCombinedList(sFilename, vCombinedFilenames);
					}
				}

				// step 2: add all cloud files to the combined list
				if (m_vCloudFiles != null)
				{
					foreach (var aCloudFile in m_vCloudFiles.Values)
					{
						string sFileName = aCloudFile.FileName;
						if (Path.GetExtension(sFileName) != ".esf")
						{
							ProcessAddToCombinedList(sFileName, vCombinedFilenames);
						}
					}
				}

				// step 3: iterate through the combined list and add wallet/keychain info objects to the walletlist

				foreach (var sFileName in vCombinedFilenames)
				{
					// The path comes from the registry profile first, then from a file found
					// locally, and last from MyDocumentsPath for a file known only from the cloud.
					string sTmpPath = "";

					if (aProfileKeychainFilepaths != null)
					{
						foreach (string sProfileFilePath in aProfileKeychainFilepaths)
						{
							if (Path.GetFileName(sProfileFilePath) == sFileName)
							{
								sTmpPath = sProfileFilePath;
								break;
							}
						}
					}

					if (sTmpPath == "")
					{
						foreach (var sLocalFilePath in aLocalFilenameArray)
						{
							if (Path.GetFileName(sLocalFilePath) == sFileName)
							{
								sTmpPath = sLocalFilePath;
								break;
							}
						}
					}

					if (sTmpPath == "")
					{
						sTmpPath = Path.Combine(App.Singleton.MyDocumentsPath, sFileName);
					}

					var sFilePath = sTmpPath;

					WalletInfo aWalletInfo = null;

					if (Path.GetExtension(sFileName) == ".spm")
					{
						//		Check for deleted Keychains.
						//
						//		If a .deleted file exists for this keychain remove all local keychain entry files and the keychain file.

						string sKeychainName = Path.GetFileNameWithoutExtension(sFileName);
						// A deleted marker in the cloud listing means the keychain was removed. A
						// local marker is written, the local entry files and the keychain file are
						// deleted, and no list entry is created.
						string sDeleteMarkerPath = WalletInfo.GetDeletedMarkerFilename(sFileName);

						if ((m_vCloudFiles != null) && m_vCloudFiles.ContainsKey(sDeleteMarkerPath) && aLocalFilenameArray != null)
						{
							// we found a cloud file that indicates deletion
							WalletInfo.CreateDeletedMarkerFile(sFileName);

							// .. and then remove all associated files from local
							foreach (var sFileSystemPath in aLocalFilenameArray)
							{
								string sSingleFileName = Path.GetFileName(sFileSystemPath);

								if (IsKeychainEntryFile(sSingleFileName, sKeychainName))
								{
									File.Delete(sFileSystemPath);
								}
							}

							File.Delete(sFilePath);
						}
						else
						{
							aWalletInfo = new KeychainInfo(this, sFilePath);
						}
					}
					else
					{
						aWalletInfo = new WalletInfo(this, sFilePath, null);
					}

					if (aWalletInfo != null)
					{
						// Check if the wallets file is on the cloud.

						if (m_vCloudFiles != null && m_vCloudFiles.ContainsKey(sFileName))
						{
							aWalletInfo.CloudFile = m_vCloudFiles[sFileName];
						}

						m_vWalletList.Add(aWalletInfo);
					}
				}

				//	Sort the wallets by name and raise a Changed event so the user interface can update.

				m_vWalletList.Sort((WalletInfo x, WalletInfo y) => { return (x == null && y == null) ? 0 : (x == null ? -1 : (y == null ? 1 : (x.WalletName.CompareTo(y.WalletName)))); });

				OnWalletListChanged(new WalletListChangedEventArgs(fAfterFindAllFiles));
			}
			catch (Exception)
			{
			}

			// Reached even after an exception, because the catch above swallows it; clearing the
			// flag lets waiting refreshes go on.
			lock (_locker_refresh_list)
			{
				m_bRefreshingList = false;
				App.Singleton.Logging.Info("*** RefreshWalletList unlocked.");
			}
		}

		// basically same functionality as above to get a list, but just adds keychains
		public List<WalletInfo> GetKeychainList(bool fAddESF)
		{
			// Reads the list of the instance stored in Main.WalletManager and keeps keychains,
			// plus entries whose name ends in ".esf" when fAddESF is set.
			List<WalletInfo> walletList = Main.WalletManager.WalletList;

			List<WalletInfo> res = new List<WalletInfo>();

			foreach (WalletInfo info in walletList)
			{
				if (info is KeychainInfo || (fAddESF && Path.GetExtension(info.FileName) == ".esf"))
				{
					res.Add(info);
				}
			}

			return res;
		}

		#region Cloud

		/// <summary>
		/// Passing null while connected signs out: credentials are deleted and the .wlt files in
		/// MyDocumentsPath are removed. Switching services cancels running work, moves the five
		/// handlers to the new service, drops the listing and stores the service name, or "NONE",
		/// in settings. The list is refreshed in every case.
		/// </summary>
		public void ConnectCloud(ICloudService aCloud)
		{
			if (aCloud == null && m_aCloud != null)
			{
				// we are disconnecting to a cloud service by calling DeleteCredentials
				App.Singleton.Logging.Message("WalletManager.ConnectCloud Disconnect");
				m_aCloud.DeleteCredentials();

				// and cleanup the wallet files in our documents directory
				string[] aFileEntries = Directory.GetFiles(App.Singleton.MyDocumentsPath);
				foreach (string sFilename in aFileEntries)
				{
					if (sFilename.EndsWith(".wlt"))
					{
						File.Delete(sFilename);
					}
				}
			}

			// An unchanged service skips this block, and handlers are always detached before new
			// ones attach, so none is attached twice.
			if (aCloud != m_aCloud)
			{
				if (m_aCloud != null)
				{
					CloudCancel();

					m_aCloud.StateChanged -= Cloud_StateChanged;
					m_aCloud.FindAllFilesCompleted -= Cloud_FindAllFilesCompleted;
					m_aCloud.PullFileCompleted -= Cloud_PullFileCompleted;
					m_aCloud.PushFileCompleted -= Cloud_PushFileCompleted;
					m_aCloud.DeleteFileCompleted -= Cloud_DeleteFileCompleted;

					m_aCloud = null;
				}

				m_aCloud = aCloud;
				// The old listing belongs to the previous service; null makes the merges skip
				// until a new find-all completes.
				m_vCloudFiles = null;

				if (m_aCloud != null)
				{
					m_aCloud.StateChanged += Cloud_StateChanged;
					m_aCloud.FindAllFilesCompleted += Cloud_FindAllFilesCompleted;
					m_aCloud.PullFileCompleted += Cloud_PullFileCompleted;
					m_aCloud.PushFileCompleted += Cloud_PushFileCompleted;
					m_aCloud.DeleteFileCompleted += Cloud_DeleteFileCompleted;
				}

				if (m_aCloud != null)
				{
					// trigger sync check for cloud sync compoment
					OnCloudAuthorizedChanged(EventArgs.Empty);

					App.Singleton.Logging.Message("WalletManager.ConnectCloud Setting Cloud Service " + m_aCloud.Name);
				}
				else
				{
					App.Singleton.Logging.Message("WalletManager.ConnectCloud Setting Cloud Service NONE");
				}

				// save to settings
				App.Singleton.Settings.SetValue("WalletManager_CloudService", m_aCloud != null ? m_aCloud.Name : "NONE");
			}

			RefreshWalletList();
		}

		public ICloudService Cloud
		{
			get { return m_aCloud; }
		}

		/// <summary>
		/// Needs a service in any state other than Unavailable or Disposed.
		/// </summary>
		public bool CloudAvailable
		{
			get { return m_aCloud != null && m_aCloud.State != CloudState.Unavailable && m_aCloud.State != CloudState.Disposed; }
		}

		/// <summary>
		/// Like CloudAvailable but also false while Authorizing; every start method checks it.
		/// </summary>
		public bool CloudAuthorized
		{
			get { return m_aCloud != null && (m_aCloud.State != CloudState.Authorizing && m_aCloud.State != CloudState.Disposed && m_aCloud.State != CloudState.Unavailable); }
		}

		/// <summary>
		/// True once a listing exists; ConnectCloud and the Unavailable state clear it.
		/// </summary>
		public bool CloudHaveFileInfos
		{
			get { return m_vCloudFiles != null; }
		}

		/// <summary>
		/// Only starts the listing, whose result arrives in Cloud_FindAllFilesCompleted; an
		/// exception while starting gives false.
		/// </summary>
		public bool CloudStartFindAllFiles()
		{
			if (CloudAuthorized == false || IsOnline(fShowErrorMessage: false) == false)
			{
				return false;
			}

			try
			{
				m_aCloud.FindAllFiles();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Remembers the wallet so that Cloud_PullFileCompleted updates it instead of the merge
		/// queue; the field is cleared again if starting throws.
		/// </summary>
		public bool CloudStartPullFile(WalletInfo aWalletInfo)
		{
			if (CloudAuthorized == false || IsOnline(fShowErrorMessage: false) == false)
			{
				return false;
			}

			try
			{
				m_aCloudWalletInfo = aWalletInfo;
				m_aCloud.PullFile(Path.GetFileName(aWalletInfo.FilePath), aWalletInfo.FilePath);
				return true;
			}
			catch (Exception)
			{
				m_aCloudWalletInfo = null;
				return false;
			}
		}

		/// <summary>
		/// Sends the recorded modify time of the file; the completion handler stores the returned
		/// cloud record on the wallet.
		/// </summary>
		public bool CloudStartPushFile(WalletInfo aWalletInfo)
		{
			if (CloudAuthorized == false || IsOnline(fShowErrorMessage: false) == false)
			{
				return false;
			}

			try
			{
				m_aCloudWalletInfo = aWalletInfo;
				m_aCloud.PushFile(aWalletInfo.FilePath, Path.GetFileName(aWalletInfo.FilePath), m_aModifiedTimes[aWalletInfo.FilePath]);
				return true;
			}
			catch (Exception)
			{
				m_aCloudWalletInfo = null;
				return false;
			}
		}

		/// <summary>
		/// Cancels only while a listing, transfer, delete or recovery is running; in any other
		/// state nothing happens.
		/// </summary>
		public void CloudCancel()
		{
			if (m_aCloud != null)
			{
				CloudState aState = m_aCloud.State;
				if (
					aState == CloudState.FindingAllFiles
					|| aState == CloudState.PullingFile
					|| aState == CloudState.PushingFile
					|| aState == CloudState.DeletingFile
					|| aState == CloudState.RecoveringFiles)
				{
					m_aCloud.Cancel();
				}
			}
		}

		/// <summary>
		/// Only the Unavailable state acts: the listing is dropped, the list is rebuilt without
		/// cloud data and CloudAuthorizedChanged is raised.
		/// </summary>
		private void Cloud_StateChanged(object sender, EventArgs e)
		{
			m_fnInvoker(delegate ()
			{
				if (m_aCloud.State == CloudState.Unavailable)
				{
					m_vCloudFiles = null;
					RefreshWalletList();

					OnCloudAuthorizedChanged(EventArgs.Empty);
				}
			});
		}

		/// <summary>
		/// Builds the listing keyed by file name, where a later duplicate name replaces an earlier
		/// one, and shares it with the modify-time store, creating that store if needed. A null
		/// file list keeps the previous listing. The list is then rebuilt with fAfterFindAllFiles
		/// set.
		/// </summary>
		private void Cloud_FindAllFilesCompleted(object sender, CloudFindAllFilesAsyncCompletedEventArgs e)
		{
			m_fnInvoker(delegate ()
			{
				if (e.Files != null)
				{
					m_vCloudFiles = new Dictionary<string, CloudFile>();
					foreach (CloudFile aCloudFile in e.Files)
					{
						m_vCloudFiles[aCloudFile.FileName] = aCloudFile;
					}

					if (m_aModifiedTimes == null)
						m_aModifiedTimes = new FileModifiedTimes();

					m_aModifiedTimes.CloudFiles = m_vCloudFiles;
				}

				RefreshWalletList(true);

				OnAsyncCompleted(e);
			});

		}

		/// <summary>
		/// With m_aCloudWalletInfo set, the pulled wallet takes the cloud time; otherwise the head
		/// of m_vFilesToPull is taken to be the file just pulled.
		/// </summary>
		private void Cloud_PullFileCompleted(object sender, CloudPullFileAsyncCompletedEventArgs e)
		{
			m_fnInvoker(delegate ()
			{
				//	We've just pulled a keychain/wallet local file, possibly because the cloud file
				//	is newer. Our wallet list still references the keychain/wallet, so we update
				//	its state, or continue merging the keychain entries.

				WalletInfo aWalletInfo = m_aCloudWalletInfo;
				// Cleared before branching, so a transfer started from below runs with no
				// single-wallet target.
				m_aCloudWalletInfo = null;

				if (!e.Cancelled && e.Error == null)
				{
					if (aWalletInfo != null)
					{
						// update our wallet info size and time for the pulled file
						if (m_vCloudFiles.ContainsKey(aWalletInfo.FileName))
						{
							aWalletInfo.CloudFile = m_vCloudFiles[aWalletInfo.FileName];
							aWalletInfo.ModifiedTime = aWalletInfo.CloudFile.Modified;
							m_aModifiedTimes.Save(false);
						}

						OnWalletListChanged(new WalletListChangedEventArgs(false));
					}
					else
					{
						string sPullPath = m_vFilesToPull[0];

						// The cloud time becomes the local time, so the next merge sees both sides
						// equal and schedules nothing for this file.
						m_aModifiedTimes[sPullPath] = m_vCloudFiles[Path.GetFileName(sPullPath)].Modified;

						m_vFilesToPull.RemoveAt(0);

						// make sure the container matches with this pull
						if (KeychainContainerFile.IsContainerFile(sPullPath, m_containerfile.KeychainInfo))
						{
							m_containerfile.ExtractEntries();

							// we need to recalculate the sync requirements again
							MergeKeychainFiles();
						}

						// Same threshold rule as in MergeKeychainFiles, applied once the last pull
						// is done.
						if (m_vFilesToPull.Count == 0 && m_containerfile.IsThresholdExceeded())
						{
							m_containerfile.CreateFile();
							MergeKeychainFiles();
						}

						// Goes on with the next queued file; when none is left, the times are
						// saved and KeychainEntriesMerged is raised.
						if (!CloudStartMergeKeychainEntries())
						{
							m_aModifiedTimes.Save(false);
							OnKeychainEntriesMerged(EventArgs.Empty);
						}
					}
				}
				else
				{
					App.Singleton.Logging.Message("Error pulling file " + e.FileName + ": " + ((e.Cancelled == true) ? "Cancelled" : e.Error.ToString()));
					// A failed or cancelled merge pull still drops the head, so the chain moves on
					// instead of retrying the same file.
					if (aWalletInfo == null)
					{
						m_vFilesToPull.RemoveAt(0);

						if (!CloudStartMergeKeychainEntries())
						{
							m_aModifiedTimes.Save(false);
							OnKeychainEntriesMerged(EventArgs.Empty);
						}
					}
				}

				OnAsyncCompleted(e);
			});
		}

		/// <summary>
		/// Stamps a locally saved entry with the NTP time, which the next merge compares with the
		/// cloud time.
		/// </summary>
		public void OnKeychainEntrySaved(string sFilePath)
		{
			//set the local modified time
			DateTime appTime = Quatetec.NTPServerRequest.Get();

			m_aModifiedTimes[sFilePath] = appTime;
			m_aModifiedTimes.Save(false);
		}

		/// <summary>
		/// Position of the name in the dictionary's enumeration order, or -1 when it is absent or
		/// there is no listing.
		/// </summary>
		protected int _GetCloudFileIndex(string sFileName)
		{
			if (m_vCloudFiles == null)
				return -1;

			int i = 0;
			foreach (CloudFile aFileInfo in m_vCloudFiles.Values)
			{
				if (aFileInfo.FileName == sFileName)
					return i;

				i++;
			}

			return -1;
		}

		/// <summary>
		/// Exact, case-sensitive file-name match; -1 when absent.
		/// </summary>
		protected int _GetWalletFileIndex(string sFileName)
		{
			int i = 0;
			foreach (var aWalletInfo in m_vWalletList)
			{
				if (aWalletInfo.FileName == sFileName)
					return i;

				i++;
			}

			return -1;
		}

		/// <summary>
		/// For a single wallet, the returned cloud record is stored on the wallet and in the
		/// listing. For the merge chain, the head of m_vFilesToPush takes the cloud time and is
		/// removed.
		/// </summary>
		private void Cloud_PushFileCompleted(object sender, CloudPushFileAsyncCompletedEventArgs e)
		{
			m_fnInvoker(delegate ()
			{
				//	We've just pushed a keychain/wallet local file to the cloud. We update the
				//	state of the wallet, or continue merging the keychain entries.

				WalletInfo aWalletInfo = m_aCloudWalletInfo;
				m_aCloudWalletInfo = null;

				if (!e.Cancelled && e.Error == null)
				{
					if (aWalletInfo != null)
					{
						if (e.CloudFile != null)
						{
							aWalletInfo.CloudFile = e.CloudFile;
							aWalletInfo.ModifiedTime = e.CloudFile.Modified;
							m_aModifiedTimes.Save(false);

							m_vCloudFiles[e.CloudFile.FileName] = e.CloudFile;
						}

						OnWalletListChanged(new WalletListChangedEventArgs(false));
					}
					else
					{
						//we have to add this again because it is possible that we are in the middle of a find all and the result set that we have doesn't contain the file info for the file we just uploaded
						m_vCloudFiles[e.CloudFile.FileName] = e.CloudFile;

						// Keeps the list entry for this file in step with the new record.
						int i = _GetWalletFileIndex(e.CloudFile.FileName);
						if (i != -1)
						{
							m_vWalletList[i].CloudFile = e.CloudFile;
						}

						if (m_vFilesToPush.Count > 0)
						{
							// The local time is set to the cloud's, so both sides compare equal
							// afterwards.
							string sPushPath = m_vFilesToPush[0];

							//update the local modified time
							m_aModifiedTimes[sPushPath] = e.CloudFile.Modified;

							//update the cloud time to avoid findallfiles + resync
							m_vCloudFiles[e.CloudFile.FileName] = e.CloudFile;

							m_vFilesToPush.RemoveAt(0);
						}
						else
						{
							// An empty queue is logged and reported to Analytics; the chain still
							// goes on below.
							Analytics.TrackEvent("Cloud_PushFileCompleted", new Dictionary<string, string> { { "current file", e.CloudFile.FileName} });
							App.Singleton.Logging.Message("Cloud_PushFileCompleted " + e.CloudFile.FileName + " but list is empty");
						}

						// if we have pushed a container - remove all other containers and entries from the cloud
						if (KeychainContainerFile.IsContainerFile(e.CloudFile.FileName, m_aCloudMergeKeychainInfo))
						{
							// After a container upload, every other container and every entry file
							// of the keychain in the listing is queued for deletion; the header
							// file stays.
							var items = GetKeychainCloudFiles(m_aCloudMergeKeychainInfo, bAddEntryFiles: true, bAddHeaderFile: false, bAddContainerFile: true);

							foreach (var item in items)
							{
								if (item.FileName != e.CloudFile.FileName)
								{
									m_vFilesToDelete.Add(item.FileName);
									App.Singleton.Logging.Log("Container pushed: Delete " + item.FileName);
								}
							}
						}

						if (!CloudStartMergeKeychainEntries())
						{
							m_aModifiedTimes.Save(false);
							OnKeychainEntriesMerged(EventArgs.Empty);
						}
					}
				}
				else
				{
					App.Singleton.Logging.Message("Error pushing file " + (e.CloudFile == null ? "null" : e.CloudFile.FileName) + ": " + ((e.Cancelled == true) ? "Cancelled" : e.Error.ToString()));
					if (aWalletInfo == null)
					{
						// On failure the head is dropped so the chain is not stuck on one file.
						if (m_vFilesToPush.Count > 0)
						{
							m_vFilesToPush.RemoveAt(0);
						}
						else
						{
							Analytics.TrackEvent("Cloud_PushFileCompleted_OnErrorOrCancel", new Dictionary<string, string> { { "current file", (e.CloudFile == null ? "null" : e.CloudFile.FileName) } });
							App.Singleton.Logging.Message("Cloud_PushFileCompleted_OnErrorOrCancel " + (e.CloudFile == null ? "null" : e.CloudFile.FileName) + " but list is empty");
						}

						if (!CloudStartMergeKeychainEntries())
						{
							m_aModifiedTimes.Save(false);
							OnKeychainEntriesMerged(EventArgs.Empty);
						}
					}
				}

				OnAsyncCompleted(e);
			});
		}

		/// <summary>
		/// A wallet loses its cloud record. In the merge chain the head name is removed from the
		/// listing and from the queue, and the chain goes on. A failed merge delete is also dropped
		/// from the queue, while a failed wallet delete changes nothing.
		/// </summary>
		private void Cloud_DeleteFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			m_fnInvoker(delegate ()
			{
				//	We've just deleted a keychain/wallet file from the cloud. We update the
				//	state of the wallet, or continue merging the keychain entries.

				WalletInfo aWalletInfo = m_aCloudWalletInfo;
				m_aCloudWalletInfo = null;

				if (!e.Cancelled && e.Error == null)
				{
					if (aWalletInfo != null)
					{
						// Remove wallet from cloud for app.
						if (m_vCloudFiles.ContainsKey(aWalletInfo.FileName))
						{
							m_vCloudFiles.Remove(aWalletInfo.FileName);
							aWalletInfo.CloudFile = null;
						}

						OnWalletListChanged(new WalletListChangedEventArgs(false));
					}
					else
					{
						string sDeletePath = m_vFilesToDelete[0];
						string sDeleteFile = Path.GetFileName(sDeletePath);

						// Path.GetFileName leaves a bare name unchanged, so the queue works with
						// both names and paths.
						m_vCloudFiles.Remove(sDeleteFile);

						m_vFilesToDelete.RemoveAt(0);

						if (!CloudStartMergeKeychainEntries())
						{
							OnKeychainEntriesMerged(EventArgs.Empty);
						}
					}
				}
				else if (aWalletInfo == null)
				{
					m_vFilesToDelete.RemoveAt(0);

					if (!CloudStartMergeKeychainEntries())
					{
						OnKeychainEntriesMerged(EventArgs.Empty);
					}
				}

				OnAsyncCompleted(e);
			});
		}

		#endregion // Cloud


		#region AsyncCompleted Event

		/// <summary>
		/// Raised at the end of every cloud completion handler, for wallet and merge transfers
		/// alike.
		/// </summary>
		protected virtual void OnAsyncCompleted(AsyncCompletedEventArgs e)
		{
			if (AsyncCompleted != null)
				AsyncCompleted(this, e);
		}

		public event EventHandler<AsyncCompletedEventArgs> AsyncCompleted;

		#endregion // AsyncCompleted Event

		#region WalletListChanged Event

		/// <summary>
		/// Raised after a rebuild, a create and each finished single-wallet transfer.
		/// </summary>
		protected virtual void OnWalletListChanged(WalletListChangedEventArgs e)
		{
			if (WalletListChanged != null)
				WalletListChanged(this, e);
		}

		public event EventHandler<WalletListChangedEventArgs> WalletListChanged;

		#endregion // WalletListChanged Event

		#region KeychainEntriesMerged Event

		/// <summary>
		/// Raised when the merge chain finds nothing more to start.
		/// </summary>
		protected virtual void OnKeychainEntriesMerged(EventArgs e)
		{
			if (KeychainEntriesMerged != null)
				KeychainEntriesMerged(this, e);
		}

		public event EventHandler KeychainEntriesMerged;

		#endregion // KeychainEntriesMerged Event

		#region CloudAuthorizedChanged Event

		/// <summary>
		/// Raised when a service is connected and when the service becomes Unavailable.
		/// </summary>
		protected virtual void OnCloudAuthorizedChanged(EventArgs e)
		{
			if (CloudAuthorizedChanged != null)
				CloudAuthorizedChanged(this, e);
		}

		public event EventHandler CloudAuthorizedChanged;

		#endregion // CloudAuthorizedChanged Event

		/// <summary>
		/// Any change to a wallet info leads to a save of the shared modify-time store.
		/// </summary>
		internal void NotifyWalletInfoChanged(WalletInfo aWallet)
		{
			m_aModifiedTimes.Save(true);
		}

		/// <summary>
		/// Inserts at the sorted position. BinarySearch returns the bitwise complement of the
		/// insertion point when the item is not found, so -3 gives ~(-3) = 2; an item that is
		/// already present is not inserted again.
		/// </summary>
		private void _Insert(WalletInfo aWalletInfo)
		{
			int nIndex = m_vWalletList.BinarySearch(aWalletInfo);
			if (nIndex < 0)
			{
				m_vWalletList.Insert(~nIndex, aWalletInfo);
			}
		}

		/// <summary>
		/// Case-insensitive name search through the listing, unlike the exact-key lookups
		/// elsewhere; null without a listing.
		/// </summary>
		private CloudFile _FindCloudFile(WalletInfo aWallet)
		{
			if (m_vCloudFiles != null)
			{
				foreach (CloudFile aCloudFile in m_vCloudFiles.Values)
				{
					if (string.Compare(aWallet.FileName, aCloudFile.FileName, StringComparison.InvariantCultureIgnoreCase) == 0)
						return aCloudFile;
				}
			}

			return null;
		}

		#region IList<WalletInfo>

		public int IndexOf(WalletInfo aItem)
		{
			return m_vWalletList.IndexOf(aItem);
		}

		/// <summary>
		/// Read-only from outside: the mutating IList members throw NotSupportedException and
		/// IsReadOnly is true, so only RefreshWalletList and CreateWallet change the list.
		/// </summary>
		public void Insert(int nIndex, WalletInfo aItem)
		{
			throw new NotSupportedException();
		}

		public void RemoveAt(int nIndex)
		{
			throw new NotSupportedException();
		}

		public WalletInfo this[int nIndex]
		{
			get { return m_vWalletList[nIndex]; }

			set { throw new NotSupportedException(); }
		}

		public IEnumerator GetEnumerator()
		{
			return m_vWalletList.GetEnumerator();
		}

		public void Add(WalletInfo aItem)
		{
			throw new NotSupportedException();
		}

		public void Clear()
		{
			throw new NotSupportedException();
		}

		public bool Contains(WalletInfo aItem)
		{
			return m_vWalletList.Contains(aItem);
		}

		public void CopyTo(WalletInfo[] vArray, int nArrayIndex)
		{
			m_vWalletList.CopyTo(vArray, nArrayIndex);
		}

		public int Count
		{
			get { return m_vWalletList.Count; }
		}

		public bool IsReadOnly
		{
			get { return true; }
		}

		public bool KeychainEntryCloudOperationActive
		{
			get
			{
				// Same as NeedsCloudSync: true while any queue still holds a file.
				return NeedsCloudSync;
			}
		}

		// group: wallet/keychain sync
		internal List<WalletInfo> WalletList
		{
			// Returns the live list, not a copy, so callers see rebuilds as they happen.
			get { return m_vWalletList; }
		}

		// which local files have which modify times in cloud
		public FileModifiedTimes ModifiedTimes
		{
			get { return m_aModifiedTimes; }
		}

		public bool MergeAttachments
		{
			get { return m_bMergeAttachments; }
			set { m_bMergeAttachments = value; }
		}

		public bool Remove(WalletInfo aItem)
		{
			throw new NotSupportedException();
		}

		IEnumerator<WalletInfo> IEnumerable<WalletInfo>.GetEnumerator()
		{
			return m_vWalletList.GetEnumerator();
		}

		#endregion // IList<WalletInfo>

		/// <summary>
		/// Cached result and time of the last IsOnline check; DateTime.MinValue makes the first
		/// call check.
		/// </summary>
		bool m_fIsOnline;
		DateTime m_dtLastOnlineCheck = DateTime.MinValue;

		/// <summary>
		/// Returns the cached answer for 5 seconds after a check; after that it records true and
		/// the current UTC time.
		/// </summary>
		public bool IsOnline(bool fShowErrorMessage = false)
		{
			if ((DateTime.UtcNow - m_dtLastOnlineCheck).TotalSeconds < 5)
			{
				return m_fIsOnline;
			}

			m_fIsOnline = true;
			m_dtLastOnlineCheck = DateTime.UtcNow;

			return m_fIsOnline;
		}
	}
}
