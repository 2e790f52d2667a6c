using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Galvira.Util;
using Quatetec;
using Xunit;

namespace Security.Tests
{
	public class CloudTests
	{
		private static T Wait<T>(Action<EventHandler<T>> fnSubscribe, Action fnStart) where T : AsyncCompletedEventArgs
		{
			T aArgs = null;
			ManualResetEvent aDone = new ManualResetEvent(false);
			fnSubscribe((sender, e) => { aArgs = e; aDone.Set(); });
			fnStart();
			Assert.True(aDone.WaitOne(TimeSpan.FromSeconds(30)), "no completion");
			return aArgs;
		}

		[Fact]
		public void SignIn_Interactively_Then_WithTheSavedRefreshToken()
		{
			using (TestCloud aServer = new TestCloud())
			{
				ICloudService aCloud = TestCloud.SignIn();
				Assert.Equal(CloudState.Authorized, aCloud.State);
				Assert.Equal("OneDrive", aCloud.DisplayName);

				ICloudService aSecond = CloudFactory.Create("Microsoft");
				string sPath = Environment.GetEnvironmentVariable("PATH");
				Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
				try
				{
					Assert.Equal(Result.Ok, TestCloud.Auth(aSecond));
				}
				finally
				{
					Environment.SetEnvironmentVariable("PATH", sPath);
				}
				Assert.Null(CloudFactory.Create("Dropbox"));
			}
		}

		[Fact]
		public void Files_Push_Find_Pull_Delete()
		{
			using (TestCloud aServer = new TestCloud())
			using (TempFolder aTemp = new TempFolder())
			{
				ICloudService aCloud = TestCloud.SignIn();
				File.WriteAllBytes("local.spm", new byte[] { 0, 1, 2, 255 });
				DateTime tModified = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);

				var aPushed = Wait<CloudPushFileAsyncCompletedEventArgs>(h => aCloud.PushFileCompleted += h, () => aCloud.PushFile("local.spm", "My keychain.spm", tModified));
				Assert.Null(aPushed.Error);
				Assert.Equal("My keychain.spm", aPushed.CloudFile.FileName);
				Assert.Equal(CloudState.Authorized, aCloud.State);

				var aFound = Wait<CloudFindAllFilesAsyncCompletedEventArgs>(h => aCloud.FindAllFilesCompleted += h, aCloud.FindAllFiles);
				Assert.Null(aFound.Error);
				CloudFile aFile = aFound.Files.Single();
				Assert.Equal(4, aFile.FileSize);
				Assert.Equal(tModified, aFile.Modified);

				var aPulled = Wait<CloudPullFileAsyncCompletedEventArgs>(h => aCloud.PullFileCompleted += h, () => aCloud.PullFile("My keychain.spm", Path.GetFullPath("pulled.spm")));
				Assert.Null(aPulled.Error);
				Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes("pulled.spm"));

				var aDeleted = Wait<CloudDeleteFileAsyncCompletedEventArgs>(h => aCloud.DeleteFileCompleted += h, () => aCloud.DeleteFile("My keychain.spm"));
				Assert.Null(aDeleted.Error);
				Assert.Empty(Directory.GetFiles(aServer.Folder));
				Assert.Equal(CloudState.Authorized, aCloud.State);
			}
		}

		[Fact]
		public void RefusedToken_CompletesWithError_CancelStopsARequest()
		{
			using (TestCloud aServer = new TestCloud())
			{
				ICloudService aCloud = TestCloud.SignIn();
				aServer.Restart();

				var aFound = Wait<CloudFindAllFilesAsyncCompletedEventArgs>(h => aCloud.FindAllFilesCompleted += h, aCloud.FindAllFiles);
				Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)((WebException)aFound.Error).Response).StatusCode);
				Assert.Null(aFound.Files);

				TcpListener aSilent = new TcpListener(IPAddress.Loopback, 0);
				aSilent.Start();
				TestApp.Start().Settings.SetValue("CloudMicrosoft_RootUrl", "http://127.0.0.1:" + ((IPEndPoint)aSilent.LocalEndpoint).Port + "/v1.0");
				ICloudService aHanging = TestCloud.SignIn();
				var aCancelled = Wait<CloudFindAllFilesAsyncCompletedEventArgs>(h => aHanging.FindAllFilesCompleted += h, () => { aHanging.FindAllFiles(); Thread.Sleep(300); aHanging.Cancel(); });
				Assert.True(aCancelled.Cancelled);
				aSilent.Stop();
			}
		}

		[Fact]
		public void NTPServerRequest_AsksTheTimeServer_ElseTheMachine()
		{
			using (TestCloud aServer = new TestCloud())
			{
				DateTime tNow = NTPServerRequest.Get();
				Assert.Equal(DateTimeKind.Utc, tNow.Kind);
				Assert.InRange((tNow - DateTime.UtcNow).TotalSeconds, -2, 2);

				aServer.Stop();
				DateTime tFallback = NTPServerRequest.Get();
				Assert.Equal(DateTimeKind.Utc, tFallback.Kind);
				Assert.InRange((tFallback - DateTime.UtcNow).TotalSeconds, -2, 2);
			}
		}
	}
}
