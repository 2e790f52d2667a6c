/*
 * Talks to OneDrive through the OAuth2 cloud-service base class, working only inside the app's
 * special "approot" folder. Every request goes out asynchronously on the shared web client with an
 * action tag as its user state, and the completion handlers switch on that tag to either start the
 * next request in the chain or raise the finished event. Listing follows "@odata.nextLink" pages
 * into one accumulated list. Pushing creates an upload session and then PUTs the whole file to the
 * returned URL. Pulling looks the item up by name, downloads its "@content.downloadUrl" to a temp
 * file and moves it into place. The current State records which operation is running, and
 * OnCancelledComplete uses it to route errors to the matching completed event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

using Quatetec.Helper;

namespace Galvira.Util {

	//==== class CloudMicrosoft ==================================================

	public class CloudMicrosoft : OAuth2CloudService {

		/// <summary>
		/// "new" hides the base class constants, and the constructor passes these values to the
		/// base.
		/// </summary>
		public new const string SERVICENAME = "Microsoft";
		public new const string SERVICEDISPLAYNAME = "OneDrive";


        // Root url
        private string m_sRootUrl = Galvira.AppBase.App.Singleton.Settings.GetValue("CloudMicrosoft_RootUrl") ?? "https://api.onedrive.com/v1.0";
        // Login url
        private string m_sLoginUrl = Galvira.AppBase.App.Singleton.Settings.GetValue("CloudMicrosoft_LoginUrl") ?? "https://login.live.com";
        // JSON folder object
        protected string m_sAppFolderId = "approot";

        // for multipart requests
        private string _boundary = DateTime.Now.Ticks.ToString("x");

		//-- Constructors -------------------------------------------------------

		public CloudMicrosoft(string sClientId, string sClientSecret)
															: base(SERVICENAME, SERVICEDISPLAYNAME, sClientId, sClientSecret, false, false) {
            // The requested scopes give access to the app folder, which is why every item path
            // below is rooted at /drive/special/approot.
            m_sRequestedScope = "wl.signin wl.offline_access onedrive.appfolder";
            m_sDiscoveryUrl = "";
            m_bUseForwardUri = true;
			m_bUseCodeVerifier = false;
			// The dictionary must exist before SetUrls writes into it. The login and root URLs
			// used there are field initializers, so they are already set by the time this
			// constructor body runs.
			m_aUrls = new Dictionary<string, string>();
            SetUrls();
            SetRedirectUrl();
		}

        //-- Properties --------------------------------------------------------

        /// <summary>
        /// Set oAuth2 authorization (and other service) URLs.
        /// </summary>
        protected override void SetUrls()
        {
            // The authorize, token and sign-out endpoints are built by appending the page names to
            // the login URL, which comes from settings or falls back to the built-in default.
            m_aUrls["authnz.oauth2.authorize"] = m_sLoginUrl + "/oauth20_authorize.srf";
            m_aUrls["authnz.oauth2.tokens"] = m_sLoginUrl + "/oauth20_token.srf";
            m_aUrls["authnz.signout"] = m_sLoginUrl + "/oauth20_logout.srf";
            // The folder and upload keys both point at the special-folder base under the root URL.
            m_aUrls["res.folder"] = m_sRootUrl  + "/drive/special/";
            
            m_aUrls["res.upload"] = m_sRootUrl  + "/drive/special/";
        }
		//-- Protected methods --------------------------------------------------

		protected override void ExtendRefreshTokenParams(Dictionary<string, string> postParameters) {
			// The refresh request also carries the redirect URI and client secret. The content
			// type is set on the shared web client, so it applies to the next request sent.
			postParameters["redirect_uri"] = m_sRedirectUrl;
			postParameters["client_secret"] = m_sClientSecret;
			m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
		}

		protected override void ExtendCheckForAccessTokenParams(Dictionary<string, string> postParameters) {
			postParameters["client_secret"] = m_sClientSecret;
		}

        //-- Inherited methods --------------------------------------------------
        
        public override void Dispose() {
			base.Dispose();
		}

		protected override void SetupWebClientAuthHeaders() {
			// The access token goes out as a bearer Authorization header. It is re-applied before
			// each request because other calls change headers on the same shared client.
			m_aWebClient.Headers[HttpRequestHeader.Authorization] = "bearer " + m_sAccessToken;
		}

        // The following cloud service methods are implemented:

        public override void FindAllFiles() {
			// State is set before _Prepare, so the later handlers and OnCancelledComplete know
			// that a listing is in progress.
			m_nState = CloudState.FindingAllFiles;
			_Prepare();
		}

		protected override void _FindAllFiles_AfterPrepare() {
			_FindAllFiles_FindAllFiles();
		}

        private void _FindAllFiles_FindAllFiles() {

            SetupWebClientAuthHeaders();
            // Only the first page of approot's children is requested here; further pages are
            // followed in OnDownloadStringCompleted.
            string sFirstUri = m_sRootUrl + "/drive/special/approot/children";
            // Results accumulate across pages in m_vFindAllFiles, so it is cleared before the
            // first request.
            m_vFindAllFiles.Clear();
            _DownloadString(new Uri(sFirstUri), "FIND_ALL_FILES");
        }

		protected override void _PushFile_AfterPrepare() {
			_PushFile_PushFile();
		}

        private void _PushFile_PushFile()
        {
            _PushFile_PostSession();
        }

        private void _PushFile_PostSession()
        {
            // The name is percent-encoded for the URL path and JSON-escaped separately for the
            // request body.
            string sFilename = UrlQueryParam.PercentEncode(m_sFileNameToPush);
            string sEscapedName = WebHelper.JsonEscapeString(m_sFileNameToPush);
            string url = m_sRootUrl + "/drive/special/approot:/" + sFilename + ":/upload.createSession";
            string modifiedDate = JsonParser.DateTimeToString((DateTime)m_tFileToPushModified, true);
            // The session metadata asks the service to replace an existing item of the same name
            // and sets the item's last-modified time.
            string param = "{ \"item\": { \"name\" : \"" + sEscapedName + "\",\"@microsoft.graph.conflictBehavior\": \"replace\", \"fileSystemInfo\": {  \"lastModifiedDateTime\": \"" + modifiedDate + "\" } } }";
            MemoryStream ms = new System.IO.MemoryStream();
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write(System.Text.UTF8Encoding.UTF8.GetBytes(param));

            SetupWebClientAuthHeaders();
            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";
            // OnUploadDataCompleted handles the reply to this tag: it reads "uploadUrl" from the
            // JSON and passes it to _PushFile_Upload.
            _UploadData(new Uri(url), "POST", ms.ToArray(), "UPLOAD_FILE_CREATE_SESSION");
        }

        private void _PushFile_Upload(string sUploadUrl)
        {
            byte[] bytes = File.ReadAllBytes(m_sFileToPush);
            int len = bytes.Length;
            // The whole file is sent in a single range. For a 1000-byte file this gives "bytes
            // 0-999/1000".
            string contentRange = "bytes 0-" + (len -1).ToString() + "/" + len.ToString();
            m_aWebClient.Headers[HttpRequestHeader.ContentRange] = contentRange;

            MemoryStream ms = new System.IO.MemoryStream();
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write(bytes);

            // The "UPLOAD_FILE" reply is the created item, which OnUploadDataCompleted turns into
            // a CloudFile for the push-completed event.
            _UploadData(new Uri(sUploadUrl), "PUT", ms.ToArray(), "UPLOAD_FILE");
        }

        private void _PushFile_PushFile(string sId)
        {
            byte[] bytes = File.ReadAllBytes(m_sFileToPush);
            SetupWebClientAuthHeaders();
            _boundary = "e5994346-7313-423b-8cfa-2272ae22dc6f";
            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "multipart/related; boundary=\"" + _boundary +"\"";

            // use fixed url for debugging purposes
            string url = m_aUrls["res.upload"];
            url = m_sRootUrl + "/drive/special/approot/children";      
            url = "https://api.onedrive.com/v1.0/drive/special/approot/children";
            m_tFileToPushModified = DateTime.Now.AddDays(-300);

            // The body below follows the multipart/related layout: each part opens with "--" plus
            // the boundary, then its headers, a blank line and the content, and the body closes
            // with the boundary followed by "--". All lines end in CRLF.
            string boundaryRet = "\r\n"; 
            StringBuilder sb = new StringBuilder();

            sb.Append("--" + _boundary +"" + boundaryRet);
            sb.Append("Content-ID: <metadata>" + boundaryRet);
            sb.Append("Content-Type: application/json" + boundaryRet);
            sb.Append(boundaryRet);
            sb.Append("{ \"item\": { \"name\": \"test.txt\", \"@microsoft.graph.conflictBehavior\": \"rename\", \"fileSystemInfo\": {  \"lastModifiedDateTime\": \"2016-02-17T06:29:39.000Z\" } } }" + boundaryRet);
            sb.Append(boundaryRet);
            sb.Append("--" + _boundary +"" + boundaryRet);
            sb.Append("Content-ID: <content>" + boundaryRet);
            sb.Append("Content-Type: text/plain" + boundaryRet);
            sb.Append(boundaryRet);
            sb.Append("test data" + boundaryRet);
            sb.Append(boundaryRet);
            sb.Append("--" + _boundary + "--" + boundaryRet);

            MemoryStream ms = new System.IO.MemoryStream();
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write(System.Text.UTF8Encoding.UTF8.GetBytes(sb.ToString()));

            _UploadData(new Uri(url), "POST", ms.ToArray(), "UPLOAD_FILE");
        }

        private void _PushFile_PushFile_simple(string sId)
        {
            string sFilename = UrlQueryParam.PercentEncode(m_sFileNameToPush);
            SetupWebClientAuthHeaders();
            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/octet-stream";

            string url = m_aUrls["res.upload"];
            // Puts the file straight to the item's ":/content" path, with the query asking the
            // service to replace an existing item.
            url = m_sRootUrl + "/drive/special/approot:/" + sFilename + ":/content";
            url += "?@name.conflictBehavior=replace";

            byte[] bytes = File.ReadAllBytes(m_sFileToPush);
            
            MemoryStream ms = new System.IO.MemoryStream();
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write(bytes);

            _UploadData(new Uri(url), "PUT", ms.ToArray(), "UPLOAD_FILE");
        }

        protected override void _PullFile_AfterPrepare() {
            // A pull starts by looking the item up by name; the reply supplies the download URL
            // used by _PullFile_PullFile.
            _FindFileByName(m_sFileNameToPull);
        }

        public void _PullFile_PullFile(string sUri) {
            SetupWebClientAuthHeaders();
			string sTempFile = Path.GetTempFileName();
			m_sCurrentAction = "DOWNLOAD_FILE";
            // The download goes to a fresh temp file. The user-state array {temp, destination}
            // tells OnDownloadFileCompleted what to move where.
            _DownloadFile(new Uri(sUri), sTempFile, new string[] {sTempFile, m_sFileToPull});
        }

        private void _FindFileByName(string sFilename) {
            SetupWebClientAuthHeaders();
			m_sFilenameToFind = sFilename;
            // Path-style addressing ("approot:/name") fetches the item's metadata by its name
            // without needing its id.
            string sUri = m_sRootUrl + "/drive/special/approot:/" + UrlQueryParam.PercentEncode(m_sFilenameToFind);
			m_sCurrentAction = "FIND_FILE";
            _DownloadString(new Uri(sUri), "FIND_FILE");
        }

        private void _FindFileByName_Finish(string sId, string sDownloadUri)
        {
            // The next step is chosen from the current operation; for any other state the lookup
            // result is dropped.
            switch (State)
            {
                case CloudState.PushingFile:
                    _PushFile_PushFile(sId);
                    break;
                case CloudState.PullingFile:
                    _PullFile_PullFile(sDownloadUri);
                    break;
            }
        }

        protected override void _DeleteFile_AfterPrepare() {
            _DeleteFile_DeleteFile();
        }

        private void _DeleteFile_DeleteFile() {
            SetupWebClientAuthHeaders();
            string sUri = m_sRootUrl + "/drive/special/approot:/" + UrlQueryParam.PercentEncode(m_sFileNameToDelete);
            // DELETE is sent through the string-upload call with an empty body, so its completion
            // arrives in OnUploadStringCompleted.
            _UploadString(new Uri(sUri), "DELETE", "", "DELETE_FILE");
        }

		//-- Inherited event handlers -------------------------------------------

		protected override void OnUploadStringCompleted(object sender, UploadStringCompletedEventArgs e) {
			AsyncCompletedEventArgs aAsyncArgs = null;
			// UserState is the action tag given when the request was started.
			string sAction = e.UserState.ToString();

			try {
                // A tag other than "DELETE_FILE" falls through without raising any event.
                if (sAction == "DELETE_FILE") {
				    CloudDeleteFileAsyncCompletedEventArgs aArgs = new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, e);
				    State = CloudState.Authorized;
				    OnDeleteFileCompleted(aArgs);
				    return;
                }
            } catch(Exception ex) {
				Console.WriteLine(ex.Message);
				// A failure while finishing is wrapped as error arguments and routed through
				// OnCancelledComplete to the event for the current operation.
				aAsyncArgs = new AsyncCompletedEventArgs(ex, false, e.UserState);
			}

			if (aAsyncArgs != null) {
				OnCancelledComplete(aAsyncArgs);
			}
		}

		protected override void OnDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e) {
			AsyncCompletedEventArgs aAsyncArgs = null;
			string sAction = e.UserState.ToString();

			try {

				if (sAction == "FIND_ALL_FILES") {
					CloudFindAllFilesAsyncCompletedEventArgs aArgs = null;
					    JsonParser jp = new JsonParser(e.Result);
					    var item = jp.Parse().Value as Dictionary<string, JsonValue>;

					    // Each page is a JSON object whose "value" array holds the folder's child
					    // items.
					    var aFiles = item["value"].ValueAsArray;

					    foreach (var file in aFiles) {
						    var fileObj = (file.Value as Dictionary<string, JsonValue>);
						    // Only entries with a "file" facet are kept, so folders are skipped.
						    // Entries that _GetFileInfo cannot read come back null and are skipped
						    // too.
						    if (fileObj.ContainsKey("file")) {
							    var info = _GetFileInfo(file);
							    if (info != null) {
								    m_vFindAllFiles.Add(info);
							    }
						    }
					    }

						// read next part
					    if (item.ContainsKey("@odata.nextLink")) {
						    string nextLink = item["@odata.nextLink"].ValueAsString;
						    // Follows the next-page link with the same tag, so this handler runs
						    // again. The completed event fires only after the last page has been
						    // read.
						    _DownloadString(new Uri(nextLink), "FIND_ALL_FILES");
						    return;
					    }

					    // finish
					    aArgs = new CloudFindAllFilesAsyncCompletedEventArgs(m_vFindAllFiles.ToArray(), e);
					    State = CloudState.Authorized;
					    OnFindAllFilesCompleted(aArgs);
					    return;

				} else if (sAction == "FIND_FILE") {

				    JsonParser jp = new JsonParser(e.Result);
				    var obj = jp.Parse().Value as Dictionary<string, JsonValue>;

				    // If the reply lacks "@content.downloadUrl" or "id", the lookup throws and the
				    // catch below reports it as an error for the current operation.
				    var sDownloadUri = obj["@content.downloadUrl"].ValueAsString;
				    var sId = obj["id"].ValueAsString;
                    _FindFileByName_Finish(sId, sDownloadUri);

				    return;
				}

			} catch (Exception aException) {
				Console.WriteLine(aException.Message);
				aAsyncArgs = new AsyncCompletedEventArgs(aException, false, e.UserState);
			}

			if (aAsyncArgs != null) {
				OnCancelledComplete(aAsyncArgs);
			}
		}

		protected override void OnCancelledComplete(AsyncCompletedEventArgs aAsyncArgs) {
			// The previous state is captured before it is reset, so the switch below still knows
			// which operation failed.
			CloudState nPrev = State;
			State = GetAuthState();

			EventArgs aArgs = null;
			switch (nPrev) {
				case CloudState.FindingAllFiles:
					aArgs = new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsyncArgs);
					break;
				case CloudState.PullingFile:
					aArgs = new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, aAsyncArgs);
					break;
				case CloudState.PushingFile:
					aArgs = new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs);
					break;
				case CloudState.DeletingFile:
					aArgs = new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, aAsyncArgs);
					break;
			}
			if (aArgs != null) {
				switch (nPrev) {
					case CloudState.FindingAllFiles:
						OnFindAllFilesCompleted(aArgs as CloudFindAllFilesAsyncCompletedEventArgs);
						return;
					case CloudState.PullingFile:
						OnPullFileCompleted(aArgs as CloudPullFileAsyncCompletedEventArgs);
						return;
					case CloudState.PushingFile:
						OnPushFileCompleted(aArgs as CloudPushFileAsyncCompletedEventArgs);
						return;
					case CloudState.DeletingFile:
						OnDeleteFileCompleted(aArgs as CloudDeleteFileAsyncCompletedEventArgs);
						return;
				}
			}

			// States not handled above (no operation running) fall through to the base handling.
			base.OnCancelledComplete(aAsyncArgs);
		}

		protected override void OnUploadDataCompleted(object sender, UploadDataCompletedEventArgs e) {
			CloudPushFileAsyncCompletedEventArgs aArgs = null;

			string sAction = e.UserState.ToString();
            if (sAction == "UPLOAD_FILE_CREATE_SESSION") {
				// The session reply is parsed without a guard, and its "uploadUrl" is passed
				// straight on to the chunk upload.
				string sUploadUrl = JsonValue.Parse(System.Text.UTF8Encoding.UTF8.GetString(e.Result))["uploadUrl"].ValueAsString;
				_PushFile_Upload(sUploadUrl);
				return;
			} else if (sAction == "UPLOAD_FILE") {
				try {
					// A reply that cannot be parsed is turned into error arguments instead of
					// throwing out of the handler.
					aArgs = new CloudPushFileAsyncCompletedEventArgs(_GetFileInfo(JsonValue.Parse(Encoding.UTF8.GetString(e.Result))), e);
				} catch (Exception ex) {
					AsyncCompletedEventArgs aAsyncArgs = new AsyncCompletedEventArgs(ex, false, e.UserState);
					aArgs = new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs);
				}
			}
			State = GetAuthState();
			OnPushFileCompleted(aArgs);
		}

		protected override void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e) {
			string[] aParams = e.UserState as string[];
			string sFrom = aParams[0];
			string sTo = aParams[1];
			// Any existing destination file is deleted first so that File.Move can place the temp
			// file under its name.
			File.Delete(sTo);
			File.Move(sFrom, sTo);
			State = GetAuthState();
			OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, e));
		}

		// Returns the file info from the root folder object or file object.
		private static CloudFile _GetFileInfo(JsonValue aFileObject) {
			try {
				CloudFile aFile = new CloudFile();
                aFile.FileName = aFileObject["name"].ValueAsString;
				// The size is read as a JSON number and narrowed to int.
				aFile.FileSize = (int)aFileObject["size"].ValueAsNumber;
				string sModified = aFileObject["fileSystemInfo"]["lastModifiedDateTime"].ValueAsString;
				try {
					// A modified time in an unexpected format yields DateTime.MinValue instead of
					// discarding the whole entry.
					aFile.Modified = DateTime.ParseExact(sModified, "yyyy-MM-ddTHH:mm:ss.FFFZ", System.Globalization.CultureInfo.InvariantCulture);
					aFile.Modified = aFile.Modified.ToUniversalTime();
				} catch (FormatException) {
					aFile.Modified = DateTime.MinValue;
				}
				aFile.RevisionID = aFileObject["id"].ValueAsString;
				return aFile;
			} catch (Exception) {
				// Any missing or mistyped field makes the whole entry null, and callers skip null
				// entries.
				return null;
			}
		}

	}
}
