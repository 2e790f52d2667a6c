using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

using Galvira;
using Quatetec.Encryption;
using SPMExporter;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The plug-in as the host calls it, with the stand-in cloud; a second device is a second keychain folder
	/// that takes the place of the first.
	/// </summary>
	public class PluginTests : IDisposable
	{
		private readonly TestCloud m_aCloud = new TestCloud();
		private readonly string m_sDevice1 = TestApp.Keychains;
		private readonly string m_sOther = Path.Combine(TestApp.Root, "Device_" + Guid.NewGuid().ToString("N"));
		private IKeychainManagerDLL m_aPlugin;

		public PluginTests()
		{
			Directory.Delete(TestApp.Keychains, true);
			Directory.CreateDirectory(TestApp.Keychains);
			Directory.CreateDirectory(m_sOther);
			TestApp.Start().Settings.SetValue("WalletManager_CloudService", "NONE");
			TestApp.Start().Settings.SetValue("Microsoft_RefreshToken", "");
			m_aPlugin = NewPlugin();
		}

		public void Dispose()
		{
			m_aCloud.Dispose();
		}

		private static IKeychainManagerDLL NewPlugin()
		{
			IKeychainManagerDLL aPlugin = new KeychainManagerDLLImpl();
			aPlugin.Init(new string[0]);
			return aPlugin;
		}

		private static IntPtr P(string s)
		{
			return Marshal.StringToHGlobalUni(s);
		}

		private string Error
		{
			get { return Marshal.PtrToStringUni(m_aPlugin.GetLastErrorInfo()); }
		}

		private string UpdateList()
		{
			return Marshal.PtrToStringUni(m_aPlugin.UpdateList());
		}

		/// <summary>
		/// Swaps the keychain folder with the other device's and starts the plug-in there.
		/// </summary>
		private void SwitchDevice()
		{
			string sStash = m_sOther + "_";
			Directory.Move(TestApp.Keychains, sStash);
			Directory.Move(m_sOther, TestApp.Keychains);
			Directory.Move(sStash, m_sOther);
			m_aPlugin = NewPlugin();
			Assert.NotNull(UpdateList());
		}

		private static Keychain NewKeychain(string sName, int nEntries, string sAttachment = null)
		{
			Keychain aKeychain = new Keychain();
			aKeychain.Create();
			aKeychain.Name = sName;
			aKeychain.Path = TestApp.Keychains;
			aKeychain.SetPassword("pw");
			if (File.Exists(aKeychain.HeaderFilePath))
				aKeychain.Open(false, false);
			for (int i = 0; i < nEntries; i++)
			{
				Keychain.PasswordEntry aEntry = new Keychain.PasswordEntry();
				aKeychain.AttachEntry(aEntry);
				aEntry.Title = "Entry " + i;
				if (sAttachment != null)
					aEntry.AttachFile(sAttachment);
			}
			aKeychain.Close();
			return aKeychain;
		}

		private string[] CloudFiles(string sPattern)
		{
			return Directory.GetFiles(m_aCloud.Folder, sPattern).Select(Path.GetFileName).OrderBy(s => s).ToArray();
		}

		private static string[] LocalFiles(string sPattern)
		{
			return Directory.GetFiles(TestApp.Keychains, sPattern).Select(Path.GetFileName).OrderBy(s => s).ToArray();
		}

		private void Connect()
		{
			Assert.Equal(-1, m_aPlugin.SetService(1));
		}

		[Fact]
		public void D1_D2_SetService_ConnectsAndReports()
		{
			Assert.Equal(0, m_aPlugin.GetServiceId());
			Assert.Equal(3, m_aPlugin.SetService(9));
			Assert.Equal("Invalid service id", Error);

			Connect();
			Assert.Equal(-1, m_aPlugin.GetLastResultCode());
			Assert.Equal(1, m_aPlugin.GetServiceId());
			Assert.Equal("Microsoft", Marshal.PtrToStringUni(m_aPlugin.GetServicename()));
			Assert.Equal("OneDrive", Marshal.PtrToStringUni(m_aPlugin.GetServiceDisplayName()));

			Assert.Equal(1, NewPlugin().GetServiceId());
		}

		[Fact]
		public void D3_Lists_LocalAndCloudKeychains()
		{
			Assert.Null(UpdateList());
			Assert.Equal("no_cloud_connection_set_up", Error);
			Assert.Equal(3, m_aPlugin.MergeKeychainEntries(P("Any"), P("[]")));
			Assert.Equal("no_cloud_connection_set_up", Error);

			Connect();
			NewKeychain("Local", 1);
			File.WriteAllText(Path.Combine(m_aCloud.Folder, "Remote.spm"), "header");
			File.WriteAllText(Path.Combine(m_aCloud.Folder, "Alpha.spm"), "header");

			Assert.Equal("[\"Alpha\",\"Local\",\"Remote\"]", UpdateList());
			Assert.Equal("[\"Alpha\",\"Local\",\"Remote\"]", Marshal.PtrToStringUni(m_aPlugin.GetList()));
			Assert.Equal(3, m_aPlugin.MergeKeychainEntries(P("Nope"), P("[]")));
			Assert.Equal("keychain_not_found", Error);
		}

		[Fact]
		public void D4_Upload_Then_DownloadOnAnotherDevice()
		{
			Connect();
			Keychain aKeychain = NewKeychain("K", 1);
			Assert.NotNull(UpdateList());

			Assert.Equal(-1, m_aPlugin.UploadFile(P("K")));
			Assert.Equal(File.ReadAllBytes(aKeychain.HeaderFilePath), File.ReadAllBytes(Path.Combine(m_aCloud.Folder, "K.spm")));

			SwitchDevice();
			Assert.Empty(LocalFiles("K*"));
			Assert.Equal(-1, m_aPlugin.DownloadFile(P("K")));
			Assert.Equal(File.ReadAllBytes(Path.Combine(m_aCloud.Folder, "K.spm")), File.ReadAllBytes(Path.Combine(TestApp.Keychains, "K.spm")));
		}

		[Fact]
		public void D5_MergeHeader_PushesPullsOrLeavesAlone()
		{
			Connect();
			Keychain aKeychain = NewKeychain("K", 1);
			string sCloudHeader = Path.Combine(m_aCloud.Folder, "K.spm");
			Assert.NotNull(UpdateList());

			Assert.Equal(-1, m_aPlugin.MergeKeychainHeader(P("K")));
			Assert.True(File.Exists(sCloudHeader));

			File.WriteAllText(sCloudHeader, "changed in the cloud, unseen");
			Assert.NotNull(UpdateList());
			Assert.Equal(-1, m_aPlugin.MergeKeychainHeader(P("K")));
			Assert.NotEqual(File.ReadAllBytes(aKeychain.HeaderFilePath), File.ReadAllBytes(sCloudHeader));

			File.SetLastWriteTimeUtc(sCloudHeader, DateTime.UtcNow.AddHours(1));
			Assert.NotNull(UpdateList());
			Assert.Equal(-1, m_aPlugin.MergeKeychainHeader(P("K")));
			Assert.Equal("changed in the cloud, unseen", File.ReadAllText(aKeychain.HeaderFilePath));

			File.WriteAllText(sCloudHeader, "older");
			File.SetLastWriteTimeUtc(sCloudHeader, DateTime.UtcNow.AddHours(-1));
			Assert.NotNull(UpdateList());
			Assert.Equal(-1, m_aPlugin.MergeKeychainHeader(P("K")));
			Assert.Equal("changed in the cloud, unseen", File.ReadAllText(sCloudHeader));
		}

		[Fact]
		public void D6_MergeEntries_BothWays_DeletedEntries_Container()
		{
			Connect();
			NewKeychain("K", 2);
			Assert.NotNull(UpdateList());
			Assert.Equal(-1, m_aPlugin.MergeKeychainHeader(P("K")));
			Assert.Equal(-1, m_aPlugin.MergeKeychainEntries(P("K"), P("[]")));
			Assert.Equal(2, CloudFiles("K_*.spe").Length);

			SwitchDevice();
			Assert.Equal(-1, m_aPlugin.MergeKeychainHeader(P("K")));
			Assert.Equal(-1, m_aPlugin.MergeKeychainEntries(P("K"), P("[]")));
			Assert.Equal(CloudFiles("K_*.spe"), LocalFiles("K_*.spe"));
			NewKeychain("K", 1);
			Assert.Equal(-1, m_aPlugin.MergeKeychainEntries(P("K"), P("[]")));
			Assert.Equal(3, CloudFiles("K_*.spe").Length);

			SwitchDevice();
			Assert.Equal(-1, m_aPlugin.MergeKeychainEntries(P("K"), P("[]")));
			Assert.Equal(CloudFiles("K_*.spe"), LocalFiles("K_*.spe"));

			string sDeleted = LocalFiles("K_*.spe")[0];
			string sGuid = WalletManager.GetEntryGuidFromFilename(sDeleted, "K");
			Assert.Equal(-1, m_aPlugin.MergeKeychainEntries(P("K"), P("[\"" + sGuid + "\"]")));
			Assert.DoesNotContain(sDeleted, CloudFiles("K_*.spe"));
			Assert.DoesNotContain(sDeleted, LocalFiles("K_*.spe"));

			NewKeychain("K", 9);
			Assert.NotNull(UpdateList());
			Assert.Equal(-1, m_aPlugin.MergeKeychainEntries(P("K"), P("[]")));
			Assert.Single(CloudFiles("K_*.entries"));
			Assert.Empty(CloudFiles("K_*.spe"));

			SwitchDevice();
			Assert.Equal(-1, m_aPlugin.MergeKeychainEntries(P("K"), P("[\"" + sGuid + "\"]")));
			Assert.Equal(11, LocalFiles("K_*.spe").Length);
			Assert.DoesNotContain(sDeleted, LocalFiles("K_*.spe"));
		}

		[Fact]
		public void D7_MergeAttachments_FollowTheListedEntries()
		{
			Connect();
			File.WriteAllBytes(Path.Combine(m_sOther, "file.png"), new byte[] { 1, 2, 3 });
			Keychain aKeychain = NewKeychain("K", 2, Path.Combine(m_sOther, "file.png"));
			string[] vsGuids = aKeychain.GetEntries().Keys.ToArray();
			Assert.NotNull(UpdateList());
			Assert.Equal(-1, m_aPlugin.MergeKeychainHeader(P("K")));
			Assert.Equal(-1, m_aPlugin.MergeKeychainEntries(P("K"), P("[]")));

			Assert.Equal(-1, m_aPlugin.MergeKeychainAttachments(P("K"), P("[]"), P("[\"" + vsGuids[0] + "\"]")));
			Assert.Equal(new[] { "K_" + vsGuids[0] + ".bin" }, CloudFiles("K_*.bin"));

			Assert.True(-1 == m_aPlugin.MergeKeychainAttachments(P("K"), P("[]"), P("[\"" + vsGuids[0] + "\", \"" + vsGuids[1] + "\"]")), Error);
			Assert.Equal(2, CloudFiles("K_*.bin").Length);

			SwitchDevice();
			Assert.Equal(-1, m_aPlugin.MergeKeychainHeader(P("K")));
			Assert.Equal(-1, m_aPlugin.MergeKeychainEntries(P("K"), P("[]")));
			Assert.True(-1 == m_aPlugin.MergeKeychainAttachments(P("K"), P("[]"), P("[\"" + vsGuids[1] + "\"]")), Error);
			Assert.Equal(new[] { "K_" + vsGuids[1] + ".bin" }, CloudFiles("K_*.bin"));
			Assert.Equal(CloudFiles("K_*.bin"), LocalFiles("K_*.bin"));

			// Without a list of attachment entries the attachments of all entries are kept.
			SwitchDevice();
			Assert.Equal(-1, m_aPlugin.MergeKeychainEntries(P("K"), P("[]")));
			Assert.Equal(-1, m_aPlugin.MergeKeychainAttachments(P("K"), P("[]"), IntPtr.Zero));
			Assert.Equal(2, CloudFiles("K_*.bin").Length);
		}

		[Fact]
		public void D8_OnEntrySaved_RecordsTheModifiedTime()
		{
			Keychain aKeychain = NewKeychain("K", 1);
			string sEntry = aKeychain.GetEntries().Values.Single().FilePath;

			m_aPlugin.OnEntrySaved(P(sEntry));

			Assert.Equal(-1, m_aPlugin.GetLastResultCode());
			Assert.Contains(Path.GetFileName(sEntry), File.ReadAllText(Path.Combine(TestApp.Keychains, "FileModifiedTimes.json")));
		}

		[Fact]
		public void D9_DeleteKeychain_LocallyOrAlsoFromTheCloud()
		{
			Connect();
			NewKeychain("K", 2);
			NewKeychain("L", 1);
			Assert.NotNull(UpdateList());
			foreach (string sName in new[] { "K", "L" })
			{
				Assert.Equal(-1, m_aPlugin.MergeKeychainHeader(P(sName)));
				Assert.Equal(-1, m_aPlugin.MergeKeychainEntries(P(sName), P("[]")));
			}

			Assert.Equal(-1, m_aPlugin.DeleteKeychain(P("K"), 0));
			Assert.Empty(LocalFiles("K*.sp?"));
			Assert.Equal(3, CloudFiles("K*").Length);

			Assert.Equal(-1, m_aPlugin.DeleteKeychain(P("L"), 1));
			Assert.Empty(LocalFiles("L*.sp?"));
			Assert.Equal(new[] { "L.deleted" }, CloudFiles("L*"));
		}

		[Fact]
		public void D10_StoppedServer_GivesAnError_CancelStopsACall()
		{
			Connect();
			NewKeychain("K", 1);
			Assert.NotNull(UpdateList());
			m_aCloud.Stop();

			Assert.Equal(3, m_aPlugin.MergeKeychainHeader(P("K")));
			Assert.Equal(3, m_aPlugin.GetLastResultCode());
			Assert.NotEqual("", Error);

			TcpListener aSilent = new TcpListener(IPAddress.Loopback, 0);
			aSilent.Start();
			TestApp.Start().Settings.SetValue("CloudMicrosoft_RootUrl", "http://127.0.0.1:" + ((IPEndPoint)aSilent.LocalEndpoint).Port + "/v1.0");
			TestApp.Start().Settings.SetValue("WalletManager_CloudService", "NONE");
			TestApp.Start().Settings.SetValue("Microsoft_RefreshToken", "");
			m_aCloud.Restart();
			m_aPlugin = NewPlugin();
			Connect();
			new Timer(_ => m_aPlugin.Cancel(), null, 1000, Timeout.Infinite);
			Assert.Null(UpdateList());
			Assert.Equal(0, m_aPlugin.GetLastResultCode());

			m_aPlugin = NewPlugin();
			Assert.Null(UpdateList());
			Assert.Equal(4, m_aPlugin.GetLastResultCode());
			ManualResetEvent aLate = new ManualResetEvent(false);
			Main.WalletManager.AsyncCompleted += (sender, e) => aLate.Set();
			aSilent.Stop();
			Assert.True(aLate.WaitOne(TimeSpan.FromSeconds(30)));
		}

		[Fact]
		public void DeleteWallet_AlsoFromTheCloud()
		{
			Connect();
			WalletInfo aWallet = Main.WalletManager.CreateWallet("W.wlt", "pw");
			aWallet.Close(false);
			Assert.NotNull(UpdateList());
			AsyncCompletedEventArgs aCompleted = null;
			ManualResetEvent aDone = new ManualResetEvent(false);
			Main.WalletManager.AsyncCompleted += (sender, e) => { if (!(e is Galvira.Util.CloudFindAllFilesAsyncCompletedEventArgs)) { aCompleted = e; aDone.Set(); } };
			Assert.True(Main.WalletManager.CloudStartPushFile(aWallet));
			Assert.True(aDone.WaitOne(TimeSpan.FromSeconds(30)));
			Assert.Equal(new[] { "W.wlt" }, CloudFiles("W*"));

			aDone.Reset();
			Main.WalletManager.DeleteWallet(aWallet, true);
			Assert.True(aDone.WaitOne(TimeSpan.FromSeconds(30)));
			Assert.Null(aCompleted.Error);
			Assert.Empty(CloudFiles("W*"));
			Assert.Empty(LocalFiles("W*"));
		}

		[Fact]
		public void Container_OfItsOwnKeychain_WholeOrNone()
		{
			NewKeychain("K", 10);
			File.WriteAllText(Path.Combine(TestApp.Keychains, "K_X_1234567890.entries"), "the container of keychain K_X");
			Main.WalletManager.RefreshWalletList();
			KeychainInfo aInfo = (KeychainInfo)Main.WalletManager.FindWallet("K.spm");
			KeychainContainerFile aContainer = new KeychainContainerFile(aInfo, Main.WalletManager.ModifiedTimes);

			using (new FileStream(aInfo.GetLocalFiles()[3], FileMode.Open, FileAccess.Read, FileShare.None))
				Assert.False(aContainer.CreateFile());
			Assert.Equal(new[] { "K_X_1234567890.entries" }, LocalFiles("*.entries"));

			Assert.True(aContainer.CreateFile());
			Assert.Equal(2, LocalFiles("*.entries").Length);

			File.WriteAllBytes(aContainer.FilePath, new byte[] { 2, 0, 0, 0, (byte)'{', (byte)'}' });
			KeychainContainerFile aRead = new KeychainContainerFile(aInfo, Main.WalletManager.ModifiedTimes, null, KeychainContainerFile.GetTimestampFromFilename(aContainer.FileName, "K").Value);
			Assert.False(aRead.ExtractEntries());
			Assert.False(aRead.ExtractEntries());
		}

		[Fact]
		public void EntryAndAttachmentNames_AreRecognised()
		{
			string sGuid = Guid.NewGuid().ToString();
			Assert.Equal(sGuid, WalletManager.GetEntryGuidFromFilename("K_" + sGuid + ".spe", "K"));
			Assert.Equal(sGuid, WalletManager.GetAttachmentGuidFromFilename("K_" + sGuid + ".bin", "K"));
			Assert.Equal("", WalletManager.GetEntryGuidFromFilename("K_" + sGuid + ".bin", "K"));
			Assert.Equal("", WalletManager.GetEntryGuidFromFilename("KK_" + sGuid + ".spe", "K"));
			Assert.Equal("", WalletManager.GetEntryGuidFromFilename("K_x_" + sGuid + ".spe", "K"));
			Assert.Equal("", WalletManager.GetAttachmentGuidFromFilename("K_" + sGuid + "0.bin", "K"));
			Assert.Equal("", WalletManager.GetAttachmentGuidFromFilename("L_" + sGuid + ".bin", "K"));
		}

		[Fact]
		public void SyncState_OfEachCase()
		{
			NewKeychain("K", 1);
			Main.WalletManager.RefreshWalletList();
			Assert.Equal(WalletSyncState.NoCloud, Main.WalletManager.FindWallet("K.spm").SyncState);

			Connect();
			File.WriteAllText(Path.Combine(m_aCloud.Folder, "R.spm"), "header");
			Assert.NotNull(UpdateList());
			Assert.Equal(WalletSyncState.LocalOnly, Main.WalletManager.FindWallet("K.spm").SyncState);
			Assert.Equal(WalletSyncState.RemoteOnly, Main.WalletManager.FindWallet("R.spm").SyncState);

			Assert.Equal(-1, m_aPlugin.MergeKeychainHeader(P("K")));
			string sCloudHeader = Path.Combine(m_aCloud.Folder, "K.spm");
			DateTime tPushed = File.GetLastWriteTimeUtc(sCloudHeader);
			foreach (var aCase in new[] { Tuple.Create(0, WalletSyncState.InSync), Tuple.Create(17, WalletSyncState.InSync),
				Tuple.Create(18, WalletSyncState.LocalOutdated), Tuple.Create(-18, WalletSyncState.RemoteOutdated) })
			{
				File.SetLastWriteTimeUtc(sCloudHeader, tPushed.AddSeconds(aCase.Item1));
				Assert.NotNull(UpdateList());
				Assert.Equal(aCase.Item2, Main.WalletManager.FindWallet("K.spm").SyncState);
			}
		}

		[Fact]
		public void MergeEntries_17SecondWindow_QuickSave_ContainerThreshold()
		{
			Connect();
			Keychain aKeychain = NewKeychain("K", 1);
			string sLocal = aKeychain.GetEntries().Values.Single().FilePath;
			string sCloud = Path.Combine(m_aCloud.Folder, Path.GetFileName(sLocal));
			Assert.NotNull(UpdateList());
			Assert.Equal(-1, m_aPlugin.MergeKeychainEntries(P("K"), P("[]")));
			DateTime tPushed = File.GetLastWriteTimeUtc(sCloud);
			byte[] vbLocal = File.ReadAllBytes(sLocal);

			File.WriteAllText(sCloud, "newer in the cloud");
			File.SetLastWriteTimeUtc(sCloud, tPushed.AddSeconds(15));
			Assert.NotNull(UpdateList());
			Assert.Equal(-1, m_aPlugin.MergeKeychainEntries(P("K"), P("[]")));
			Assert.Equal(vbLocal, File.ReadAllBytes(sLocal));

			File.SetLastWriteTimeUtc(sCloud, tPushed.AddSeconds(20));
			Assert.NotNull(UpdateList());
			Assert.Equal(-1, m_aPlugin.MergeKeychainEntries(P("K"), P("[]")));
			Assert.Equal("newer in the cloud", File.ReadAllText(sLocal));

			File.WriteAllBytes(sLocal, vbLocal);
			m_aPlugin.OnEntrySaved(P(sLocal));
			Thread.Sleep(100);
			m_aPlugin.OnEntrySaved(P(sLocal));
			File.SetLastWriteTimeUtc(sCloud, DateTime.UtcNow.AddSeconds(-5));
			Assert.NotNull(UpdateList());
			Assert.Equal(-1, m_aPlugin.MergeKeychainEntries(P("K"), P("[]")));
			Assert.Equal(vbLocal, File.ReadAllBytes(sCloud));

			NewKeychain("K", 8);
			Assert.Equal(-1, m_aPlugin.MergeKeychainEntries(P("K"), P("[]")));
			Assert.Empty(CloudFiles("K_*.entries"));
			Assert.Equal(9, CloudFiles("K_*.spe").Length);
			NewKeychain("K", 1);
			Assert.Equal(-1, m_aPlugin.MergeKeychainEntries(P("K"), P("[]")));
			Assert.Single(CloudFiles("K_*.entries"));

			// The same time set again leaves the quick save as it was.
			DateTime tSaved = new DateTime(2026, 5, 6, 7, 8, 9, DateTimeKind.Utc).AddTicks(1234);
			Main.WalletManager.ModifiedTimes[sLocal] = tSaved.AddSeconds(-10);
			Main.WalletManager.ModifiedTimes[sLocal] = tSaved;
			Main.WalletManager.ModifiedTimes[sLocal] = tSaved;
			Assert.True(Main.WalletManager.ModifiedTimes.WasLocalQuickSave(sLocal));
		}
	}
}
