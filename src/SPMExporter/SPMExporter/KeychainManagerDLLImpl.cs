using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using Galvira;
using Galvira.AppBase;
using Galvira.Util;
using Newtonsoft.Json;


namespace SPMExporter
{
	/// <summary>
	/// The keychain sync plug-in as the password-manager host calls it: each call runs its Worker
	/// through the WalletManager and keeps the Worker's result and error text.
	/// Strings cross as pointers to zero-terminated UTF-16 text.
	/// </summary>
	[ComVisible(true)]
	public class KeychainManagerDLLImpl : IKeychainManagerDLL
	{
		public const int RES_OK = (int)Result.Ok;

		private WalletManager m_aWalletManager;
		private volatile Worker m_aWorker;
		private Result m_nLastResult = Result.Ok;
		private string m_sLastError = "";
		private IntPtr m_pString = IntPtr.Zero;

		public void Init(string[] args)
		{
			App.CreateAppSingleton(args);
			m_aWalletManager = new WalletManager(fnAction => fnAction());
			m_aWalletManager.RefreshWalletList();
		}

		public int SetService(int serviceId)
		{
			SetServiceWorker aWorker = new SetServiceWorker(m_aWalletManager, serviceId);
			aWorker.PrepareSetService(serviceId, this);
			return _Run(aWorker);
		}

		public int GetServiceId()
		{
			return m_aWalletManager.Cloud == null ? ServiceId.NONE : ServiceId.GetId(m_aWalletManager.Cloud.Name);
		}

		public void Cancel()
		{
			Worker aWorker = m_aWorker;
			if (aWorker != null)
				aWorker.RequestStop();
		}

		public IntPtr GetServicename()
		{
			return _String(m_aWalletManager.Cloud == null ? "" : m_aWalletManager.Cloud.Name);
		}

		public IntPtr GetServiceDisplayName()
		{
			return _String(m_aWalletManager.Cloud == null ? "" : m_aWalletManager.Cloud.DisplayName);
		}

		public int UploadFile(IntPtr file)
		{
			return _Transfer(Marshal.PtrToStringUni(file), fPush: true);
		}

		public int DownloadFile(IntPtr file)
		{
			return _Transfer(Marshal.PtrToStringUni(file), fPush: false);
		}

		public IntPtr GetList()
		{
			List<string> vsNames = m_aWalletManager.GetKeychainList(false).Select(aInfo => aInfo.WalletName).ToList();
			vsNames.Sort(StringComparer.Ordinal);
			return _String(JsonConvert.SerializeObject(vsNames));
		}

		public IntPtr UpdateList()
		{
			if (_Run(new UpdateListWorker(m_aWalletManager)) != RES_OK)
				return IntPtr.Zero;
			return GetList();
		}

		public int MergeKeychainHeader(IntPtr name)
		{
			return _Run(new MergeKeychainHeaderWorker(m_aWalletManager, Marshal.PtrToStringUni(name)));
		}

		public int MergeKeychainEntries(IntPtr name, IntPtr jsonDeletedEntries)
		{
			return _Run(new MergeKeychainEntriesWorker(m_aWalletManager, Marshal.PtrToStringUni(name), _List(jsonDeletedEntries)));
		}

		public int MergeKeychainAttachments(IntPtr name, IntPtr jsonDeletedEntries, IntPtr jsonAttachmentEntries)
		{
			return _Run(new MergeKeychainAttachmentsWorker(m_aWalletManager, Marshal.PtrToStringUni(name), _List(jsonDeletedEntries), _List(jsonAttachmentEntries)));
		}

		public void OnEntrySaved(IntPtr filepath)
		{
			m_aWalletManager.OnKeychainEntrySaved(Marshal.PtrToStringUni(filepath));
			_SetResult(Result.Ok, "");
		}

		public int DeleteKeychain(IntPtr name, int bDeleteAlsoFromCloud)
		{
			return _Run(new DeleteKeychainWorker(m_aWalletManager, Marshal.PtrToStringUni(name), bDeleteAlsoFromCloud != 0));
		}

		public IntPtr GetLastErrorInfo()
		{
			return _String(m_sLastError);
		}

		public int GetLastResultCode()
		{
			return (int)m_nLastResult;
		}

		/// <summary>
		/// Runs the worker until it is done and keeps its result; a cloud request that failed on the way makes it an error.
		/// </summary>
		private int _Run(Worker aWorker, Action fnRun = null)
		{
			string sError = null;
			EventHandler<AsyncCompletedEventArgs> fnCompleted = (sender, e) =>
			{
				if (e.Error != null)
					sError = e.Error.Message;
			};
			m_aWalletManager.AsyncCompleted += fnCompleted;
			m_aWorker = aWorker;
			try
			{
				(fnRun ?? aWorker.Start)();
			}
			finally
			{
				m_aWalletManager.AsyncCompleted -= fnCompleted;
				aWorker.Dispose();
				m_aWorker = null;
			}
			if (aWorker.Cancelled)
				return _SetResult(Result.Canceled, "Cancelled");
			if (aWorker.Result == Result.Ok && sError != null)
				return _SetResult(Result.Error, sError);
			return _SetResult(aWorker.Result, aWorker.ErrorMessage ?? "");
		}

		/// <summary>
		/// Pushes or pulls the header file of a keychain.
		/// </summary>
		private int _Transfer(string sName, bool fPush)
		{
			WalletInfo aInfo = m_aWalletManager.FindWallet(sName + ".spm");
			if (!(aInfo is KeychainInfo))
				return _SetResult(Result.Error, "keychain_not_found");
			if (!m_aWalletManager.CloudAuthorized)
				return _SetResult(Result.Error, "no_cloud_connection_set_up");

			Worker aWorker = new Worker(m_aWalletManager);
			aWorker.SetWalletInfo(aInfo);
			return _Run(aWorker, () =>
			{
				aWorker.RegisterCompleteCallbacks();
				try
				{
					if (fPush)
						aWorker.PushWallet();
					else
						aWorker.PullWallet();
				}
				finally
				{
					aWorker.UnregisterCompleteCallbacks();
				}
			});
		}

		private int _SetResult(Result nResult, string sError)
		{
			m_nLastResult = nResult;
			m_sLastError = sError;
			return (int)nResult;
		}

		private static List<string> _List(IntPtr pJson)
		{
			string sJson = Marshal.PtrToStringUni(pJson);
			return string.IsNullOrEmpty(sJson) ? null : JsonConvert.DeserializeObject<List<string>>(sJson);
		}

		/// <summary>
		/// The string as zero-terminated UTF-16; it stays valid until the next string is returned.
		/// </summary>
		private IntPtr _String(string s)
		{
			if (m_pString != IntPtr.Zero)
				Marshal.FreeHGlobal(m_pString);
			m_pString = Marshal.StringToHGlobalUni(s);
			return m_pString;
		}
	}
}
