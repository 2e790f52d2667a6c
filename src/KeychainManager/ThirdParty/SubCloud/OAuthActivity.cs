using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Galvira.Util {

	//==== class OAuthActivity ===================================================

	/// <summary>
	/// The interactive OAuth 2.0 sign-in: opens the authorize URL in the user's browser and waits on the
	/// loopback redirect URL for the authorization code. Keeps the handlers of the services' OAuthResultEvent.
	/// </summary>
	public static class OAuthActivity {

		public const int TIMEOUTSECONDS = 55;

		public static event EventHandler<OAuthResultEventArgs> OAuthResultEvent;

		internal static void OnOAuthResult(object sender, Result nResult) {
			EventHandler<OAuthResultEventArgs> fnHandler = OAuthResultEvent;
			if (fnHandler != null)
				fnHandler(sender, new OAuthResultEventArgs(nResult));
		}

		/// <summary>
		/// A loopback URL on a port that is free now.
		/// </summary>
		internal static string GetLoopbackUrl() {
			TcpListener aListener = new TcpListener(IPAddress.Loopback, 0);
			aListener.Start();
			int nPort = ((IPEndPoint)aListener.LocalEndpoint).Port;
			aListener.Stop();
			return "http://127.0.0.1:" + nPort + "/";
		}

		/// <summary>
		/// Opens sAuthorizeUrl in the browser and returns the code the redirect brings, null when none comes.
		/// </summary>
		internal static string SignIn(string sAuthorizeUrl, string sRedirectUrl) {
			using (HttpListener aListener = new HttpListener()) {
				aListener.Prefixes.Add(sRedirectUrl);
				aListener.Start();

				if (Environment.OSVersion.Platform == PlatformID.Unix)
					Process.Start("xdg-open", "\"" + sAuthorizeUrl + "\"");
				else
					Process.Start(sAuthorizeUrl);

				var aContextTask = aListener.GetContextAsync();
				if (!aContextTask.Wait(TimeSpan.FromSeconds(TIMEOUTSECONDS)))
					return null;

				HttpListenerContext aContext = aContextTask.Result;
				string sCode = aContext.Request.QueryString["code"];
				byte[] vbPage = System.Text.Encoding.UTF8.GetBytes(sCode != null ? "Signed in. You can close this window." : "Sign-in failed.");
				aContext.Response.OutputStream.Write(vbPage, 0, vbPage.Length);
				aContext.Response.Close();
				return sCode;
			}
		}
	}
}
