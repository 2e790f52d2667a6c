using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Threading;

using Galvira.AppBase;
using Quatetec.Helper;

namespace Galvira.Util {

	//==== class OAuth2CloudService ==============================================

	/// <summary>
	/// Base of the OAuth 2.0 cloud storage services: sign-in and tokens (the refresh token is kept in
	/// the settings as "<Name>_RefreshToken"), and WebClient requests whose user token routes each
	/// completion to the On...Completed overrides. A failed or cancelled request completes the running
	/// operation with its error through OnCancelledComplete.
	/// </summary>
	public abstract class OAuth2CloudService : ICloudService, ICloudServiceAuth {

		public const string SERVICENAME = "";
		public const string SERVICEDISPLAYNAME = "";

		private string m_sServiceName;
		private string m_sDisplayName;
		private bool m_bSupportsModifiedTimeMilliseconds;

		protected string m_sClientId;
		protected string m_sClientSecret;
		protected string m_sRequestedScope;
		protected string m_sDiscoveryUrl;
		protected bool m_bUseForwardUri;
		protected bool m_bUseCodeVerifier;
		protected Dictionary<string, string> m_aUrls;
		protected string m_sRedirectUrl;
		protected string m_sAccessToken;
		protected string m_sRefreshToken;
		protected WebClient m_aWebClient;
		protected CloudState m_nState;

		protected List<CloudFile> m_vFindAllFiles = new List<CloudFile>();
		protected string m_sFileToPush;
		protected string m_sFileNameToPush;
		protected DateTime? m_tFileToPushModified;
		protected string m_sFileToPull;
		protected string m_sFileNameToPull;
		protected string m_sFileNameToDelete;
		protected string m_sFilenameToFind;
		protected string m_sCurrentAction;

		//-- Events -------------------------------------------------------------

		public event EventHandler StateChanged;
		public event EventHandler<CloudFindAllFilesAsyncCompletedEventArgs> FindAllFilesCompleted;
		public event EventHandler<CloudPullFileAsyncCompletedEventArgs> PullFileCompleted;
		public event EventHandler<CloudPushFileAsyncCompletedEventArgs> PushFileCompleted;
		public event EventHandler<CloudDeleteFileAsyncCompletedEventArgs> DeleteFileCompleted;

		/// <summary>
		/// The sign-in result; handlers are kept by OAuthActivity.
		/// </summary>
		public event EventHandler<OAuthResultEventArgs> OAuthResultEvent {
			add { OAuthActivity.OAuthResultEvent += value; }
			remove { OAuthActivity.OAuthResultEvent -= value; }
		}

		//-- Constructors -------------------------------------------------------

		protected OAuth2CloudService(string sServiceName, string sDisplayName, string sClientId, string sClientSecret,
																bool bSupportsModifiedTimeMilliseconds, bool bReserved) {
			m_sServiceName = sServiceName;
			m_sDisplayName = sDisplayName;
			m_sClientId = sClientId;
			m_sClientSecret = sClientSecret;
			m_bSupportsModifiedTimeMilliseconds = bSupportsModifiedTimeMilliseconds;

			m_sRefreshToken = App.Singleton.Settings.GetValue(RefreshTokenSetting);
			if (m_sRefreshToken == "")
				m_sRefreshToken = null;
			m_nState = GetAuthState();

			m_aWebClient = new WebClient();
			m_aWebClient.DownloadStringCompleted += (s, e) => _Completed(e, () => OnDownloadStringCompleted(s, e));
			m_aWebClient.UploadStringCompleted += (s, e) => _Completed(e, () => OnUploadStringCompleted(s, e));
			m_aWebClient.UploadDataCompleted += (s, e) => _Completed(e, () => OnUploadDataCompleted(s, e));
			m_aWebClient.DownloadFileCompleted += (s, e) => _Completed(e, () => OnDownloadFileCompleted(s, e));
		}

		//-- Properties ---------------------------------------------------------

		public string Name {
			get { return m_sServiceName; }
		}

		public string DisplayName {
			get { return m_sDisplayName; }
		}

		public CloudState State {
			get { return m_nState; }
			protected set {
				if (m_nState != value) {
					m_nState = value;
					if (StateChanged != null)
						StateChanged(this, EventArgs.Empty);
				}
			}
		}

		public bool SupportsDeleteFile {
			get { return true; }
		}

		public bool SupportsModifiedTimeMilliseconds {
			get { return m_bSupportsModifiedTimeMilliseconds; }
		}

		private string RefreshTokenSetting {
			get { return m_sServiceName + "_RefreshToken"; }
		}

		//-- Sign-in ------------------------------------------------------------

		/// <summary>
		/// Signs in: with the saved refresh token, else interactively in the browser. Raises OAuthResultEvent.
		/// </summary>
		public void DoAuth() {
			State = CloudState.Authorizing;
			ThreadPool.QueueUserWorkItem(delegate {
				Result nResult = Result.Error;
				try {
					if (m_sRefreshToken != null) {
						_RequestToken("refresh_token", "refresh_token", m_sRefreshToken);
						nResult = Result.Ok;
					} else {
						string sCode = OAuthActivity.SignIn(_BuildAuthorizeUrl(), m_sRedirectUrl);
						if (sCode != null) {
							_RequestToken("authorization_code", "code", sCode);
							nResult = Result.Ok;
						} else {
							nResult = Result.Canceled;
						}
					}
				} catch (Exception ex) {
					App.Singleton.Logging.Exception(ex, "DoAuth");
				}
				State = GetAuthState();
				OAuthActivity.OnOAuthResult(this, nResult);
			});
		}

		private string _BuildAuthorizeUrl() {
			return m_aUrls["authnz.oauth2.authorize"] + "?client_id=" + UrlQueryParam.PercentEncode(m_sClientId)
				+ "&scope=" + UrlQueryParam.PercentEncode(m_sRequestedScope)
				+ "&response_type=code&redirect_uri=" + UrlQueryParam.PercentEncode(m_sRedirectUrl);
		}

		/// <summary>
		/// Asks the token URL for tokens and keeps them.
		/// </summary>
		private void _RequestToken(string sGrantType, string sGrantName, string sGrant) {
			Dictionary<string, string> vParams = new Dictionary<string, string>();
			vParams["grant_type"] = sGrantType;
			vParams[sGrantName] = sGrant;
			vParams["client_id"] = m_sClientId;
			if (sGrantType == "refresh_token") {
				ExtendRefreshTokenParams(vParams);
			} else {
				vParams["redirect_uri"] = m_sRedirectUrl;
				ExtendCheckForAccessTokenParams(vParams);
			}
			m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
			string sResponse = m_aWebClient.UploadString(m_aUrls["authnz.oauth2.tokens"], "POST", WebHelper.GetQueryString(vParams));
			m_aWebClient.Headers.Clear();

			Dictionary<string, object> vTokens = WebHelper.FromJson<Dictionary<string, object>>(sResponse);
			m_sAccessToken = (string)vTokens["access_token"];
			if (vTokens.ContainsKey("refresh_token")) {
				m_sRefreshToken = (string)vTokens["refresh_token"];
				App.Singleton.Settings.SetValue(RefreshTokenSetting, m_sRefreshToken);
			}
		}

		protected CloudState GetAuthState() {
			return (m_sAccessToken != null || m_sRefreshToken != null) ? CloudState.Authorized : CloudState.Null;
		}

		/// <summary>
		/// The redirect URL of the sign-in: a loopback address on a free port, where OAuthActivity listens.
		/// </summary>
		protected void SetRedirectUrl() {
			m_sRedirectUrl = OAuthActivity.GetLoopbackUrl();
		}

		public void DeleteCredentials() {
			m_sAccessToken = null;
			m_sRefreshToken = null;
			App.Singleton.Settings.SetValue(RefreshTokenSetting, "");
			State = CloudState.Null;
		}

		//-- Operations ---------------------------------------------------------

		public virtual void FindAllFiles() {
			State = CloudState.FindingAllFiles;
			_Prepare();
		}

		public void PushFile(string sLocalFilePath, string sCloudFileName, DateTime tModified) {
			m_sFileToPush = sLocalFilePath;
			m_sFileNameToPush = sCloudFileName;
			m_tFileToPushModified = tModified;
			State = CloudState.PushingFile;
			_Prepare();
		}

		public void PullFile(string sCloudFileName, string sLocalFilePath) {
			m_sFileNameToPull = sCloudFileName;
			m_sFileToPull = sLocalFilePath;
			State = CloudState.PullingFile;
			_Prepare();
		}

		public void DeleteFile(string sFileName) {
			m_sFileNameToDelete = sFileName;
			State = CloudState.DeletingFile;
			_Prepare();
		}

		public void Cancel() {
			m_aWebClient.CancelAsync();
		}

		public virtual void Dispose() {
			m_aWebClient.Dispose();
			State = CloudState.Disposed;
		}

		/// <summary>
		/// Makes sure an access token is at hand, then continues the operation of the current State.
		/// </summary>
		protected void _Prepare() {
			try {
				if (m_sAccessToken == null) {
					if (m_sRefreshToken == null)
						throw new UnauthorizedAccessException("Not signed in to " + m_sDisplayName + ".");
					_RequestToken("refresh_token", "refresh_token", m_sRefreshToken);
				}
				switch (m_nState) {
					case CloudState.FindingAllFiles:
						_FindAllFiles_AfterPrepare();
						break;
					case CloudState.PushingFile:
						_PushFile_AfterPrepare();
						break;
					case CloudState.PullingFile:
						_PullFile_AfterPrepare();
						break;
					case CloudState.DeletingFile:
						_DeleteFile_AfterPrepare();
						break;
				}
			} catch (Exception ex) {
				OnCancelledComplete(new AsyncCompletedEventArgs(ex, false, null));
			}
		}

		protected void _DownloadString(Uri aUri, string sUserToken) {
			m_aWebClient.DownloadStringAsync(aUri, sUserToken);
		}

		protected void _DownloadFile(Uri aUri, string sLocalFile, object aUserToken) {
			m_aWebClient.DownloadFileAsync(aUri, sLocalFile, aUserToken);
		}

		protected void _UploadString(Uri aUri, string sMethod, string sData, string sUserToken) {
			m_aWebClient.UploadStringAsync(aUri, sMethod, sData, sUserToken);
		}

		protected void _UploadData(Uri aUri, string sMethod, byte[] vbData, string sUserToken) {
			m_aWebClient.UploadDataAsync(aUri, sMethod, vbData, sUserToken);
		}

		private void _Completed(AsyncCompletedEventArgs e, Action fnOnCompleted) {
			m_aWebClient.Headers.Clear();
			try {
				if (e.Error == null && !e.Cancelled) {
					fnOnCompleted();
					return;
				}
				HttpWebResponse aResponse = e.Error is WebException ? (e.Error as WebException).Response as HttpWebResponse : null;
				if (aResponse != null && aResponse.StatusCode == HttpStatusCode.Unauthorized)
					m_sAccessToken = null;
				OnCancelledComplete(e);
			} catch (Exception ex) {
				App.Singleton.Logging.Exception(ex, "Cloud request completed", true);
				OnCancelledComplete(new AsyncCompletedEventArgs(ex, false, e.UserState));
			}
		}

		//-- Overridables -------------------------------------------------------

		protected virtual void SetUrls() {
		}

		protected virtual void ExtendRefreshTokenParams(Dictionary<string, string> postParameters) {
		}

		protected virtual void ExtendCheckForAccessTokenParams(Dictionary<string, string> postParameters) {
		}

		protected virtual void SetupWebClientAuthHeaders() {
		}

		protected virtual void _FindAllFiles_AfterPrepare() {
		}

		protected virtual void _PushFile_AfterPrepare() {
		}

		protected virtual void _PullFile_AfterPrepare() {
		}

		protected virtual void _DeleteFile_AfterPrepare() {
		}

		protected virtual void OnUploadStringCompleted(object sender, UploadStringCompletedEventArgs e) {
		}

		protected virtual void OnDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e) {
		}

		protected virtual void OnUploadDataCompleted(object sender, UploadDataCompletedEventArgs e) {
		}

		protected virtual void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e) {
		}

		protected virtual void OnCancelledComplete(AsyncCompletedEventArgs e) {
		}

		//-- Event raisers ------------------------------------------------------

		protected void OnFindAllFilesCompleted(CloudFindAllFilesAsyncCompletedEventArgs e) {
			if (FindAllFilesCompleted != null)
				FindAllFilesCompleted(this, e);
		}

		protected void OnPullFileCompleted(CloudPullFileAsyncCompletedEventArgs e) {
			if (PullFileCompleted != null)
				PullFileCompleted(this, e);
		}

		protected void OnPushFileCompleted(CloudPushFileAsyncCompletedEventArgs e) {
			if (PushFileCompleted != null)
				PushFileCompleted(this, e);
		}

		protected void OnDeleteFileCompleted(CloudDeleteFileAsyncCompletedEventArgs e) {
			if (DeleteFileCompleted != null)
				DeleteFileCompleted(this, e);
		}
	}
}
