/*
 * Runs cloud wallet and keychain operations on a worker thread while the calling thread blocks
 * until they finish. Start spawns a thread that runs Run. Run calls a subclass's StartAction, then
 * waits on the static _locker_worker until an event handler sets m_bIsCompleted, RequestStop is
 * called, or about 60 seconds pass, and finally pulses _locker to release Start. The base class
 * also offers blocking Push, Pull, Find and Delete calls that wait the same way on completion
 * events from the manager's Cloud object. Results come back through Result and ErrorMessage;
 * subclasses subscribe to manager events in their constructors and detach them in Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime;
using System.Threading;
using System.Windows.Forms;
using Galvira;
using Galvira.AppBase;
using Galvira.Util;
using Quatetec;


namespace SPMExporter
{
	/// <summary>
	/// Base worker: subclasses override StartAction to begin an asynchronous operation, and signal
	/// its end by setting m_bIsCompleted and pulsing _locker_worker from an event handler.
	/// </summary>
	class Worker
	{
		/// <summary>
		/// Static, so one lock object is shared by every worker instance; Run pulses it when it
		/// ends so that Start, waiting on it, re-checks whether the thread is still alive.
		/// </summary>
		protected static readonly object _locker = new object();
		/// <summary>
		/// Shared by all instances, so a pulse raised by one worker's handler can wake another's
		/// waiter; each wait loop therefore re-checks its own flag and also wakes every 500 ms.
		/// </summary>
		protected static readonly object _locker_worker = new object();

		protected WalletManager m_aWalletManager;

		WalletInfo m_aWalletInfo;
		int m_nServiceId;

		/// <summary>
		/// Starts at Ok; Run overwrites it only on cancellation or timeout, so any other outcome is
		/// set by StartAction, ErrorResult or an event handler.
		/// </summary>
		protected Result m_iResult = Result.Ok;
		protected String m_sErrorMessage;

		protected KeychainManagerDLLImpl m_aExporter;

		/// <summary>
		/// Volatile so the wait loops on other threads see RequestStop's change; once set, nothing
		/// shown resets it on an existing instance.
		/// </summary>
		private volatile bool _shouldStop = false;
		private bool m_bIsPushFileCompleted =false;
		private bool m_bIsPullFileCompleted = false;
		private bool m_bIsDeleteFileCompleted = false;
		private bool m_bIsFindAllFilesCompleted = false;
		protected bool m_bIsCompleted = false;
		/// <summary>
		/// Holds the last find-all result delivered by Cloud_FindAllFilesCompleted, kept for
		/// reading after FindAllFiles returns.
		/// </summary>
		private CloudFindAllFilesAsyncCompletedEventArgs m_eFindAllFilesArgs;

		/// <summary>
		/// Records the error code and message when the manager is not cloud-authorized, so a
		/// StartAction that returns false has already left its reason in Result and ErrorMessage.
		/// </summary>
		protected bool CheckCloudConnection()
		{
			if (!m_aWalletManager.CloudAuthorized)
			{
				m_sErrorMessage = "no_cloud_connection_set_up";
				m_iResult = Result.Error;
				return false;
			}
			return true;
		}

		public Worker(WalletManager aWalletManager)
		{
			m_aWalletManager = aWalletManager;
			m_iResult = Result.Ok;
		}

		public bool Cancelled
		{
			get
			{
				return (_shouldStop);
			}
		}

		public string ErrorMessage
		{
			get
			{
				return (m_sErrorMessage);
			}
		}

		public Result Result
		{
			get
			{
				return (m_iResult);
			}
		}

		/// <summary>
		/// Exposes the shared _locker so code outside this class can wait for or pulse the same
		/// monitor.
		/// </summary>
		public static object GetLocker()
		{
			return _locker;
		}

		/// <summary>
		/// This constructor leaves m_aWalletManager unset; SetWalletManager must be called before
		/// any member that reaches the manager.
		/// </summary>
		public Worker()
		{
			_shouldStop = false;
			m_bIsCompleted = false;
		}

		internal void SetWalletManager(WalletManager aWalletManager)
		{
			m_aWalletManager = aWalletManager;
		}

		/// <summary>
		/// Returns false so a StartAction can return its value directly; the result becomes
		/// Timeout, not Error.
		/// </summary>
		protected bool OfflineResult()
		{
			App.Singleton.Logging.Message("KeychainManagerDLL: Offline!");
			m_sErrorMessage = "client_is_offline";
			m_iResult = Result.Timeout;
			return false;
		}

		/// <summary>
		/// Also returns false for direct returns; a later call overwrites an earlier message, so
		/// only the last error remains.
		/// </summary>
		protected bool ErrorResult(string sMessage)
		{
			m_sErrorMessage = sMessage;
			m_iResult = Result.Error;
			App.Singleton.Logging.Message("Completed with Error: " + sMessage);
			return false;
		}

		/// <summary>
		/// Must run before PushWallet, PullWallet, DeleteWallet or FindAllFiles block, otherwise no
		/// handler sets their completion flags and they wait until RequestStop.
		/// </summary>
		internal void RegisterCompleteCallbacks()
		{
			m_aWalletManager.Cloud.PushFileCompleted += new EventHandler<CloudPushFileAsyncCompletedEventArgs>(Cloud_PushFileCompleted);
			m_aWalletManager.Cloud.PullFileCompleted += new EventHandler<CloudPullFileAsyncCompletedEventArgs>(Cloud_PullFileCompleted);
			m_aWalletManager.Cloud.FindAllFilesCompleted += new EventHandler<CloudFindAllFilesAsyncCompletedEventArgs>(Cloud_FindAllFilesCompleted);
			m_aWalletManager.Cloud.DeleteFileCompleted += new EventHandler<CloudDeleteFileAsyncCompletedEventArgs>(Cloud_DeleteFileCompleted);
		}

		/// <summary>
		/// Removing a newly created delegate works because delegates compare equal by target and
		/// method, so this detaches the handlers added by RegisterCompleteCallbacks.
		/// </summary>
		internal void UnregisterCompleteCallbacks()
		{
			m_aWalletManager.Cloud.PushFileCompleted -= new EventHandler<CloudPushFileAsyncCompletedEventArgs>(Cloud_PushFileCompleted);
			m_aWalletManager.Cloud.PullFileCompleted -= new EventHandler<CloudPullFileAsyncCompletedEventArgs>(Cloud_PullFileCompleted);
			m_aWalletManager.Cloud.FindAllFilesCompleted -= new EventHandler<CloudFindAllFilesAsyncCompletedEventArgs>(Cloud_FindAllFilesCompleted);
			m_aWalletManager.Cloud.DeleteFileCompleted -= new EventHandler<CloudDeleteFileAsyncCompletedEventArgs>(Cloud_DeleteFileCompleted);
		}

		/// <summary>
		/// Sets the flag inside the lock before pulsing so a waiter cannot check the flag and miss
		/// the signal between its check and its Wait.
		/// </summary>
		private void Cloud_PullFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			App.Singleton.Logging.Message("*** Cloud_PullFile_Completed()...");
			lock (_locker_worker)
			{
				m_bIsPullFileCompleted = true;
				Monitor.Pulse(_locker_worker);
			}
		}

		private void Cloud_PushFileCompleted(object sender, CloudPushFileAsyncCompletedEventArgs e)
		{
			App.Singleton.Logging.Message(String.Format("Cloud_PushFileCompleted UserState:'{0}'", e.UserState));
			lock (_locker_worker)
			{
				m_bIsPushFileCompleted = true;
				Monitor.Pulse(_locker_worker);
			}
		}

		private void Cloud_DeleteFileCompleted(object sender, CloudDeleteFileAsyncCompletedEventArgs e)
		{
			App.Singleton.Logging.Message(String.Format("Cloud_PushFileCompleted UserState:'{0}'", e.UserState));
			lock (_locker_worker)
			{
				m_bIsDeleteFileCompleted = true;
				Monitor.Pulse(_locker_worker);
			}
		}


		/// <summary>
		/// Stores the event arguments under the lock so FindAllFiles' caller can read them once the
		/// wait ends.
		/// </summary>
		void Cloud_FindAllFilesCompleted(object sender, CloudFindAllFilesAsyncCompletedEventArgs e)
		{
			App.Singleton.Logging.Message("*** Cloud_FindAllFilesCompleted()...");
			lock (_locker_worker)
			{
				m_bIsFindAllFilesCompleted = true;
				m_eFindAllFilesArgs = e;
				Monitor.Pulse(_locker_worker);
			}
		}


		internal void SetWalletInfo(WalletInfo aWalletInfo)
		{
			m_aWalletInfo = aWalletInfo;
		}

		internal void PrepareSetService(int nServiceId, KeychainManagerDLLImpl aExporter)
		{
			m_nServiceId = nServiceId;
			m_aExporter = aExporter;
		}


		/// <summary>
		/// Starts an upload of the wallet set by SetWalletInfo and blocks until
		/// Cloud_PushFileCompleted, RequestStop, or a failed start.
		/// </summary>
		public void PushWallet()
		{
			m_bIsPushFileCompleted = false;
			// When the upload cannot start, no completion event will arrive, so the method returns
			// at once instead of waiting.
			if (!m_aWalletManager.CloudStartPushFile(m_aWalletInfo))
			{
				m_bIsPushFileCompleted = true;
				return;
			}
			Galvira.AppBase.App.Singleton.Logging.Info("*** Prelock_worker: PushWallet()...");
			lock (_locker_worker)
			{
				// Wait releases the lock so the handler can take it; the 500 ms timeout re-checks
				// _shouldStop, which RequestStop sets without pulsing.
				while (!m_bIsPushFileCompleted && !_shouldStop)
				{
					Monitor.Wait(_locker_worker, 500);
				}
			}
			Console.WriteLine("worker thread: PushWallet terminating.");
			Galvira.AppBase.App.Singleton.Logging.Info("*** Prelock: PushWallet()...");
			// Pulses _locker so Start, if it is waiting, re-checks the thread state.
			lock (_locker)
			{
				Monitor.Pulse(_locker);
			}
		}

		public void DeleteWallet()
		{
			m_bIsDeleteFileCompleted = false;
			uint iRetry = 0;
			// Uses the file name of the wallet set by SetWalletInfo.
			m_aWalletManager.Cloud.DeleteFile(m_aWalletInfo.FileName);
			
			if (iRetry == 0)
			{
				m_bIsDeleteFileCompleted = true;
				return;
			}
			Galvira.AppBase.App.Singleton.Logging.Info("*** Prelock_worker: DeleteWallet()...");
			lock (_locker_worker)
			{
				while (!m_bIsDeleteFileCompleted && !_shouldStop)
				{
					Monitor.Wait(_locker_worker, 500);
				}
			}
			Console.WriteLine("worker thread: DeleteWallet terminating.");
			Galvira.AppBase.App.Singleton.Logging.Info("*** Prelock: DeleteWallet()...");
			lock (_locker)
			{
				Monitor.Pulse(_locker);
			}
		}


		/// <summary>
		/// Same pattern as PushWallet, downloading the wallet set by SetWalletInfo and logging each
		/// 500 ms wait.
		/// </summary>
		public void PullWallet()
		{
			m_bIsPullFileCompleted = false;
			if (!m_aWalletManager.CloudStartPullFile(m_aWalletInfo))
			{
				m_bIsPullFileCompleted = true;
				return;
			}
			Galvira.AppBase.App.Singleton.Logging.Info("*** Prelock_worker: PullWallet()...");
			lock (_locker_worker)
			{
				while (!m_bIsPullFileCompleted && !_shouldStop)
				{
					Galvira.AppBase.App.Singleton.Logging.Info("*** Pull, wait...");
					Monitor.Wait(_locker_worker, 500);
				}
			}
			Console.WriteLine("worker thread: PullWallet terminating.");
			Galvira.AppBase.App.Singleton.Logging.Info("*** Prelock: PullWallet()...");
			lock (_locker)
			{
				Monitor.Pulse(_locker);
			}
		}

		/// <summary>
		/// Blocks until the file listing completes; the listing arrives in m_eFindAllFilesArgs
		/// through Cloud_FindAllFilesCompleted.
		/// </summary>
		public void FindAllFiles()
		{
			m_bIsFindAllFilesCompleted = false;
			if (!m_aWalletManager.CloudStartFindAllFiles())
			{
				m_bIsFindAllFilesCompleted = true;
				return;
			}
			Galvira.AppBase.App.Singleton.Logging.Info("*** Prelock_worker: FindAllFiles()...");
			lock (_locker_worker)
			{
				while (!m_bIsFindAllFilesCompleted && !_shouldStop)
				{
					Monitor.Wait(_locker_worker, 500);
				}
			}
			Console.WriteLine("worker thread: FindAllFiles terminating.");
			Galvira.AppBase.App.Singleton.Logging.Info("*** Prelock: FindAllFiles()...");
			lock (_locker)
			{
				Galvira.AppBase.App.Singleton.Logging.Info("*** FindAllFiles, sending Pulse...");
				Monitor.Pulse(_locker);
			}
		}


		/// <summary>
		/// Base version starts nothing and returns true, so Run then waits until RequestStop or the
		/// 60-second limit.
		/// </summary>
		virtual protected bool StartAction()
		{
			return (true);
		}

		public virtual void Dispose()
		{
		}

		virtual protected void FinishAction()
		{
		}

		/// <summary>
		/// Thread body started by Start.
		/// </summary>
		protected void Run()
		{
			m_bIsCompleted = false;

			// A false return means nothing was started or nothing is needed; Run ends without
			// waiting, keeping whatever Result StartAction left, which is Ok if it set none.
			if (!StartAction())
			{
				Galvira.AppBase.App.Singleton.Logging.Message("+++ Run: Don't continue, sending Pulse...");
				m_bIsCompleted = true;
				lock (_locker)
				{
					Monitor.Pulse(_locker);
				}
				return;
			}

			// Cleared only after a successful start, so a message written by StartAction before a
			// false return is kept.
			m_sErrorMessage = "";

			Galvira.AppBase.App.Singleton.Logging.Info("*** Prelock_worker: Run()...");
			int iRefresh = 0;
			lock (_locker_worker)
			{
				// The counter caps the wait at 120 waits of 500 ms, about 60 seconds; pulses from
				// other workers' handlers also end a wait early and use up a count.
				while (!m_bIsCompleted && !_shouldStop && iRefresh++ < 120)
				{
					Monitor.Wait(_locker_worker, 500);
				}
			}
			// Cancellation takes priority: if RequestStop and completion both happen, Result is
			// Canceled; a result set by a handler is kept only when completed and not stopped.
			if (_shouldStop)
				m_iResult = Result.Canceled;
			else if (!m_bIsCompleted)
				m_iResult = Result.Timeout;

			FinishAction();
			Galvira.AppBase.App.Singleton.Logging.Info("worker thread: terminating.");
			Galvira.AppBase.App.Singleton.Logging.Info("*** Prelock: Run()...");

			
			// The final pulse lets Start stop waiting at once rather than at its next 500 ms
			// check.
			lock (_locker)
			{
				Galvira.AppBase.App.Singleton.Logging.Info("*** Sending Pulse...");

				Monitor.Pulse(_locker);
			}
		}

		/// <summary>
		/// Blocks the caller until the worker thread ends; Wait releases _locker so Run can acquire
		/// it to pulse.
		/// </summary>
		public void Start()
		{
			Thread workerThread = new Thread(this.Run);

			workerThread.Start();

			Galvira.AppBase.App.Singleton.Logging.Info("*** Prelock: Start()...");
			lock (_locker)
			{
				Galvira.AppBase.App.Singleton.Logging.Info(String.Format("*** workerThread.IsAlive: {0}", workerThread.IsAlive));
				// Checking IsAlive and not only the pulse covers a pulse sent before this thread
				// began waiting.
				while (workerThread.IsAlive)
				{
					Monitor.Wait(_locker, 500);
				}
			}
		}

		/// <summary>
		/// Only sets the flag; waiting loops see it at their next 500 ms timeout.
		/// </summary>
		public void RequestStop()
		{
			lock (_locker_worker)
			{
				_shouldStop = true;
			}
		}

		internal bool IsOnline()
		{
			return true;
		}
	}

	/// <summary>
	/// Refreshes the manager's wallet list: completes when WalletListChanged fires after the cloud
	/// listing started in StartAction.
	/// </summary>
	class UpdateListWorker : Worker
	{
		internal UpdateListWorker(WalletManager aWalletManager)
			: base (aWalletManager)
		{
			// Subscribed for the instance's lifetime; Dispose removes it, so a worker not disposed
			// stays attached to the manager.
			m_aWalletManager.WalletListChanged += new EventHandler<WalletListChangedEventArgs>(WalletManager_WalletListChanged);
		}

		public override void Dispose()
		{
			base.Dispose();
			m_aWalletManager.WalletListChanged -= new EventHandler<WalletListChangedEventArgs>(WalletManager_WalletListChanged);
		}


		override protected bool StartAction()
		{
			if (!CheckCloudConnection())
				return false;
			if (!IsOnline())
			{
				return (OfflineResult());
			}
			// Returns false without setting an error, so a listing that fails to start ends Run
			// with Result still Ok.
			if (!m_aWalletManager.CloudStartFindAllFiles())
			    return (false);
			return (true);
		}

		override protected void FinishAction()
		{
		}

		/// <summary>
		/// Runs on the thread that raises the event; setting completion under the lock is what ends
		/// Run's wait.
		/// </summary>
		void WalletManager_WalletListChanged(object sender, System.EventArgs e)
		{
			App.Singleton.Logging.Message("DLL: UpdateListWorker: WalletManager_WalletListChanged completed");
			lock (Worker._locker_worker)
			{
				m_bIsCompleted = true;
				App.Singleton.Logging.Info("*** UpdateList: Sending Pulse...");
				Monitor.Pulse(Worker._locker_worker);
			}
		}
	}

	/// <summary>
	/// Syncs the header of the keychain named in the constructor and records whether local data
	/// will change.
	/// </summary>
	class MergeKeychainHeaderWorker : Worker
	{
		private string m_sKeychainName;
		private bool m_bLocalModified = false;

		public bool LocalModified
		{
			get { return (m_bLocalModified);  }
		}

		internal MergeKeychainHeaderWorker(WalletManager aWalletManager, string sKeychainName)
			: base(aWalletManager)
		{
			m_sKeychainName = sKeychainName;
			m_aWalletManager.AsyncCompleted += new EventHandler<AsyncCompletedEventArgs>(WalletManager_AsyncCompleted);
		}

		public override void Dispose()
		{
			base.Dispose();
			m_aWalletManager.AsyncCompleted -= new EventHandler<AsyncCompletedEventArgs>(WalletManager_AsyncCompleted);
		}

		override protected bool StartAction()
		{
			if (!CheckCloudConnection())
			{
				Galvira.AppBase.App.Singleton.Logging.Message("### MergeHeader: No cloud connection, sending Pulse...");
				return (false);
			}
			if (!IsOnline())
			{
				return (OfflineResult());
			}
			// Keychains are looked up by name plus the ".spm" extension; a missing wallet or a
			// plain wallet both give keychain_not_found.
			String sFileName = m_sKeychainName + ".spm";
			WalletInfo wi = m_aWalletManager.FindWallet(sFileName);
			if (!(wi is KeychainInfo))
			{
				m_iResult = Result.Error;
				m_sErrorMessage = "keychain_not_found";
				return (false);
			}
			// Local data changes when the keychain exists only remotely or the local copy is
			// outdated.
			m_bLocalModified = wi.SyncState == WalletSyncState.RemoteOnly || wi.SyncState == WalletSyncState.LocalOutdated;
			// A false return here means no sync is needed; Run then ends immediately with Result
			// Ok.
			if (!m_aWalletManager.SyncKeychainHeader(wi, false))
			{
				Galvira.AppBase.App.Singleton.Logging.Message("*** MergeHeader: No action required, sending Pulse...");
				return (false);
			}
			return (true);
		}

		/// <summary>
		/// Any AsyncCompleted event other than a find-all completion ends the wait; pull and push
		/// completions first record cancellation or an error.
		/// </summary>
		void WalletManager_AsyncCompleted(object sender, System.EventArgs e)
		{
			if (e is CloudFindAllFilesAsyncCompletedEventArgs)
				return;		// the list asked for before this merge completes after its WalletListChanged
			if (e is CloudPullFileAsyncCompletedEventArgs)
			{
				CloudPullFileAsyncCompletedEventArgs ea = (e as CloudPullFileAsyncCompletedEventArgs);
				if (ea.Cancelled)
					ErrorResult("Cancelled");
				// When both cancelled and failed, the error's message replaces "Cancelled".
				if (ea.Error != null)
					ErrorResult(ea.Error.Message);
			}
			else if (e is CloudPushFileAsyncCompletedEventArgs)
			{
				CloudPushFileAsyncCompletedEventArgs ea = (e as CloudPushFileAsyncCompletedEventArgs);
				if (ea.Cancelled)
					ErrorResult("Cancelled");
				if (ea.Error != null)
					ErrorResult(ea.Error.Message);
			}
			else
			    App.Singleton.Logging.Message("WalletManager_CloudKeychainMerged completed");
			lock (Worker._locker_worker)
			{
				m_bIsCompleted = true;
				App.Singleton.Logging.Info("*** MergeHeader: Sending Pulse...");
				Monitor.Pulse(Worker._locker_worker);
			}
		}
	}

	/// <summary>
	/// Merges entries of the named keychain with the cloud, passing the names in vDeletedEntries,
	/// and waits for KeychainEntriesMerged when a cloud sync is needed.
	/// </summary>
	class MergeKeychainEntriesWorker : Worker
	{
		private string m_sKeychainName;
		private List<string> m_vDeletedEntries;
		private bool m_bLocalModified = false;

		public bool LocalModified
		{
			get { return (m_bLocalModified); }
		}


		internal MergeKeychainEntriesWorker(WalletManager aWalletManager, string sKeychainName, List<string> vDeletedEntries)
			: base(aWalletManager)
		{
			m_sKeychainName = sKeychainName;
			m_vDeletedEntries = vDeletedEntries;
			m_aWalletManager.KeychainEntriesMerged += new EventHandler(WalletManager_CloudKeychainEntriesMerged);
		}

		public override void Dispose()
		{
			base.Dispose();
			m_aWalletManager.KeychainEntriesMerged -= new EventHandler(WalletManager_CloudKeychainEntriesMerged);
		}


		override protected bool StartAction()
		{
			if (!CheckCloudConnection())
				return (false);
			if (!IsOnline())
			{
				return (OfflineResult());
			}
			String sFileName = m_sKeychainName + ".spm";
			WalletInfo wi = m_aWalletManager.FindWallet(sFileName);
			if (!(wi is KeychainInfo))
			{
				m_iResult = Result.Error;
				m_sErrorMessage = "keychain_not_found";
				return (false);
			}
			if (m_aWalletManager.Cloud == null)
			{
				m_iResult = Result.Error;
				m_sErrorMessage = "No Cloud-Connection";
				return (false);
			}

			App.Singleton.Logging.Log("DLL: StartAction 1 " + m_aWalletManager.Cloud.State);

			// The merge runs here; the NumEntriesToPull and NeedsCloudSync read next are taken
			// from the manager after it.
			m_aWalletManager.MergeKeychainFiles(wi as KeychainInfo, m_vDeletedEntries);

			App.Singleton.Logging.Log("DLL: StartAction 2 " + m_aWalletManager.Cloud.State);

			// Local data changes when at least one entry must be pulled, for example 3 entries to
			// pull gives true, 0 gives false.
			m_bLocalModified = m_aWalletManager.NumEntriesToPull > 0;

			// Only a needed cloud sync makes Run wait; otherwise Run ends with Result Ok and
			// LocalModified already set.
			if (m_aWalletManager.NeedsCloudSync)
			{
				m_aWalletManager.CloudStartMergeKeychainEntries();
				return (true);
			}
			else
				return (false);
		}

		void WalletManager_CloudKeychainEntriesMerged(object sender, System.EventArgs e)
		{
			App.Singleton.Logging.Message("WalletManager_CloudKeychainEntriesMerged completed");
			lock (Worker._locker_worker)
			{
				m_bIsCompleted = true;
				App.Singleton.Logging.Info("*** MergeEntries: Sending Pulse...");
				Monitor.Pulse(Worker._locker_worker);
			}
		}
	}


	/// <summary>
	/// Same flow as MergeKeychainEntriesWorker, but the merge also takes the list of attachment
	/// entries.
	/// </summary>
	class MergeKeychainAttachmentsWorker : Worker
	{
		private string m_sKeychainName;
		private List<string> m_vDeletedEntries;
		private List<string> m_vAttachmentEntries;
		private bool m_bLocalModified = false;

		public bool LocalModified
		{
			get { return (m_bLocalModified); }
		}


		internal MergeKeychainAttachmentsWorker(WalletManager aWalletManager, string sKeychainName, List<string> vDeletedEntries, List<string> vAttachmentEntries)
			: base(aWalletManager)
		{
			m_sKeychainName = sKeychainName;
			m_vDeletedEntries = vDeletedEntries;
			m_vAttachmentEntries = vAttachmentEntries;
			m_aWalletManager.KeychainEntriesMerged += new EventHandler(WalletManager_CloudKeychainEntriesMerged);
		}

		public override void Dispose()
		{
			base.Dispose();
			m_aWalletManager.KeychainEntriesMerged -= new EventHandler(WalletManager_CloudKeychainEntriesMerged);
		}

		override protected bool StartAction()
		{
			if (!CheckCloudConnection())
				return (false);
			if (!IsOnline())
			{
				return (OfflineResult());
			}
			String sFileName = m_sKeychainName + ".spm";
			WalletInfo wi = m_aWalletManager.FindWallet(sFileName);
			if (!(wi is KeychainInfo))
			{
				m_iResult = Result.Error;
				m_sErrorMessage = "keychain_not_found";
				return (false);
			}
			if (m_aWalletManager.Cloud == null)
			{
				m_iResult = Result.Error;
				m_sErrorMessage = "No Cloud-Connection";
				return (false);
			}

			App.Singleton.Logging.Log("DLL: StartAction 1 " + m_aWalletManager.Cloud.State);

			// Both lists are passed as given to the manager.
			m_aWalletManager.MergeKeychainAttachments(wi as KeychainInfo, m_vDeletedEntries, m_vAttachmentEntries);

			App.Singleton.Logging.Log("DLL: StartAction 2 " + m_aWalletManager.Cloud.State);

			m_bLocalModified = m_aWalletManager.NumEntriesToPull > 0;

			if (m_aWalletManager.NeedsCloudSync)
			{
				m_aWalletManager.CloudStartMergeKeychainEntries();
				return (true);
			}
			else
				return (false);
		}

		void WalletManager_CloudKeychainEntriesMerged(object sender, System.EventArgs e)
		{
			App.Singleton.Logging.Message("WalletManager_CloudKeychainEntriesMerged completed");
			lock (Worker._locker_worker)
			{
				m_bIsCompleted = true;
				App.Singleton.Logging.Info("*** MergeAttachments: Sending Pulse...");
				Monitor.Pulse(Worker._locker_worker);
			}
		}
	}

	/// <summary>
	/// Deletes the named keychain locally, and from the cloud when fDeleteAlsoFromCloud is true,
	/// waiting for KeychainEntriesMerged when a cloud sync follows.
	/// </summary>
	class DeleteKeychainWorker : Worker
	{
		string m_sKeychainName;
		bool m_fDeleteAlsoFromCloud;

		internal DeleteKeychainWorker(WalletManager aWalletManager, string sKeychainName, bool fDeleteAlsoFromCloud)
			: base(aWalletManager)
		{
			m_sKeychainName = sKeychainName;
			m_fDeleteAlsoFromCloud = fDeleteAlsoFromCloud;
			m_aWalletManager.KeychainEntriesMerged += new EventHandler(WalletManager_CloudKeychainEntriesMerged);
		}

		public override void Dispose()
		{
			base.Dispose();
			m_aWalletManager.KeychainEntriesMerged -= new EventHandler(WalletManager_CloudKeychainEntriesMerged);
		}

		override protected bool StartAction()
		{
			// Cloud checks apply only when deleting from the cloud, so a local-only delete works
			// without a cloud connection.
			if (m_fDeleteAlsoFromCloud)
			{
				if (!CheckCloudConnection())
					return (false);
				if (!IsOnline())
				{
					return (OfflineResult());
				}
			}

			String sFileName = m_sKeychainName + ".spm";
			WalletInfo wi = m_aWalletManager.FindWallet(sFileName);
			if (!(wi is KeychainInfo))
			{
				m_iResult = Result.Error;
				m_sErrorMessage = "keychain_not_found";
				return (false);
			}
			KeychainInfo ki = wi as KeychainInfo;

			m_aWalletManager.DeleteWallet(ki, m_fDeleteAlsoFromCloud);

			// Returning NeedsCloudSync makes Run wait only if the delete left a cloud sync
			// pending.
			return (m_aWalletManager.NeedsCloudSync);
		}

		void WalletManager_CloudKeychainEntriesMerged(object sender, System.EventArgs e)
		{
			App.Singleton.Logging.Message("Delete: WalletManager_CloudKeychainEntriesMerged completed");
			lock (Worker._locker_worker)
			{
				m_bIsCompleted = true;
				App.Singleton.Logging.Info("*** DeleteKeychain: Sending Pulse...");
				Monitor.Pulse(Worker._locker_worker);
			}
		}
	}

	/// <summary>
	/// Switches the manager to the cloud service with the given id, authenticating a new service
	/// instance before connecting it.
	/// </summary>
	class SetServiceWorker : Worker
	{
		private Int32 m_iServiceId;
		private ICloudService m_aTempCloud;

		internal SetServiceWorker(WalletManager aWalletManager, Int32 iServiceId)
			: base(aWalletManager)
		{
			m_iServiceId = iServiceId;
		}


		override protected bool StartAction()
		{
			if (!IsOnline())
			{
				return (OfflineResult());
			}

			string sServiceName = ServiceId.GetName(m_iServiceId);
			if (sServiceName == "")
			{
				m_sErrorMessage = "Invalid service id";
				m_iResult = Result.Error;
				return (false);
			}

			ICloudService cloud = null;
			// A new service instance is created only when no cloud is connected or a different one
			// is; requesting the current service leaves cloud null and Run ends with Result Ok.
			if (m_aWalletManager.Cloud == null ||
				m_aWalletManager.Cloud.Name != sServiceName)
			{
				cloud = CloudFactory.Create(sServiceName);
			}
				
			// The instance is kept in m_aTempCloud until the authentication result arrives, so
			// FinishAction can cancel it.
			if (cloud != null)
			{
				m_aTempCloud = cloud;
				(cloud as ICloudServiceAuth).OAuthResultEvent += new EventHandler<OAuthResultEventArgs>(OAuthActivity_OAuthResultEvent);
				App.Singleton.Logging.Message("KeychainManagerDLL: Start Auth");
				(cloud as ICloudServiceAuth).DoAuth();
				return (true);
			}
			return (false);
		}

		/// <summary>
		/// Cancels only an authentication still pending: the result handler clears m_aTempCloud, so
		/// after it has run nothing is cancelled.
		/// </summary>
		override protected void FinishAction()
		{
			if (Cancelled && m_aTempCloud != null)
			{
				m_aTempCloud.Cancel();
			}
		}

		/// <summary>
		/// Connects the service according to the authentication result, copies that result into
		/// Result, and signals completion.
		/// </summary>
		private void OAuthActivity_OAuthResultEvent(object sender, OAuthResultEventArgs e)
		{
			OAuthActivity.OAuthResultEvent -= new EventHandler<OAuthResultEventArgs>(OAuthActivity_OAuthResultEvent);
			switch (e.OAuthResult)
			{
			case Result.Ok:
				Main.WalletManager.ConnectCloud(m_aTempCloud);
				break;
			// FirstUser connects no cloud; any other result besides Ok leaves the manager's
			// connection unchanged.
			case Result.FirstUser:
				Main.WalletManager.ConnectCloud(null);
				break;
			}
			m_aTempCloud = null;
			m_iResult = e.OAuthResult;
			lock (Worker._locker_worker)
			{
				m_bIsCompleted = true;
				App.Singleton.Logging.Info("*** SetServiceWorker: Sending Pulse...");
				Monitor.Pulse(Worker._locker_worker);
			}
		}
	}
}
