using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Galvira.Util;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The stand-in cloud server on free loopback ports, the app pointed at it by its settings,
	/// and stubs/ (the browser stand-in) on PATH.
	/// </summary>
	sealed class TestCloud : IDisposable
	{
		public readonly int Port = FreePort();
		public readonly int NtpPort = FreePort();
		public readonly string Folder = Path.Combine(TestApp.Root, "Cloud_" + Guid.NewGuid().ToString("N"));
		private CloudServer m_aServer;

		public TestCloud()
		{
			string sStubs = FindStubs();
			string sPath = Environment.GetEnvironmentVariable("PATH");
			if (!sPath.StartsWith(sStubs))
				Environment.SetEnvironmentVariable("PATH", sStubs + Path.PathSeparator + sPath);

			TestApp.Start().Settings.SetValue("CloudMicrosoft_RootUrl", "http://127.0.0.1:" + Port + "/v1.0");
			TestApp.Start().Settings.SetValue("CloudMicrosoft_LoginUrl", "http://127.0.0.1:" + Port);
			TestApp.Start().Settings.SetValue("NTPServer", "127.0.0.1:" + NtpPort);
			Restart();
		}

		/// <summary>
		/// A new server on the same port and folder: the tokens it issued before are gone.
		/// </summary>
		public void Restart()
		{
			if (m_aServer != null)
				m_aServer.Stop();
			m_aServer = new CloudServer(Port, Folder, NtpPort);
			m_aServer.Start();
		}

		public void Stop()
		{
			m_aServer.Stop();
		}

		public void Dispose()
		{
			m_aServer.Stop();
			TestApp.Start().Settings.SetValue("NTPServer", "");
		}

		public static int FreePort()
		{
			TcpListener aListener = new TcpListener(IPAddress.Loopback, 0);
			aListener.Start();
			int nPort = ((IPEndPoint)aListener.LocalEndpoint).Port;
			aListener.Stop();
			return nPort;
		}

		private static string FindStubs()
		{
			for (DirectoryInfo aDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); aDir != null; aDir = aDir.Parent)
			{
				if (File.Exists(Path.Combine(aDir.FullName, "stubs", "xdg-open")))
					return Path.Combine(aDir.FullName, "stubs");
			}
			throw new FileNotFoundException("stubs/xdg-open");
		}

		/// <summary>
		/// Forgets the saved sign-in and signs a new service in through the browser stand-in.
		/// </summary>
		public static ICloudService SignIn()
		{
			TestApp.Start().Settings.SetValue("Microsoft_RefreshToken", "");
			ICloudService aCloud = CloudFactory.Create(CloudMicrosoft.SERVICENAME);
			Assert.Equal(Result.Ok, Auth(aCloud));
			return aCloud;
		}

		public static Result Auth(ICloudService aCloud)
		{
			Result nResult = Result.Timeout;
			ManualResetEvent aDone = new ManualResetEvent(false);
			EventHandler<OAuthResultEventArgs> fnHandler = (sender, e) => { nResult = e.OAuthResult; aDone.Set(); };
			((ICloudServiceAuth)aCloud).OAuthResultEvent += fnHandler;
			((ICloudServiceAuth)aCloud).DoAuth();
			aDone.WaitOne(TimeSpan.FromSeconds(60));
			((ICloudServiceAuth)aCloud).OAuthResultEvent -= fnHandler;
			return nResult;
		}
	}
}
