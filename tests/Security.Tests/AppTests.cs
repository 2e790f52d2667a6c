using System;
using System.Diagnostics;
using System.IO;
using System.Text;

using Galvira.AppBase;
using Xunit;

namespace Security.Tests
{
	public class AppTests
	{
		private static AppManifest LoadManifest(string sManifest)
		{
			string sPath = Path.Combine(TestApp.Start().AppPath, "Manifest.xml");
			string sSaved = File.ReadAllText(sPath);
			try
			{
				File.WriteAllText(sPath, sManifest);
				AppManifest aManifest = new AppManifest();
				return aManifest.LoadManifestXml(App.Singleton) ? aManifest : null;
			}
			finally
			{
				File.WriteAllText(sPath, sSaved);
			}
		}

		[Fact]
		public void D1_CreateAppSingleton_LoadsManifestAndUsesTheFolders()
		{
			App aApp = TestApp.Start();

			Assert.Equal("Quatetec", aApp.Manifest.AppPublisher);
			Assert.Equal("quatetec-security-keychain-sync", aApp.Manifest.AppParameters["CloudMicrosoft_ClientId"]);
			Assert.Equal(TestApp.AppData, aApp.AppDataPath);
			Assert.Equal(TestApp.Keychains, aApp.MyDocumentsPath);
			Assert.IsType<AppSettingsFile>(aApp.Settings);
			Assert.Same(aApp, App.CreateAppSingleton(new string[0]));

			aApp.Settings.SetValue("AppTests_Value", "kept");
			string sSettings = Path.Combine(TestApp.AppData, "Settings.xml");
			Assert.Equal("kept", new AppSettingsFile(sSettings).GetValue("AppTests_Value"));
			Assert.Null(aApp.Settings.GetValue("AppTests_Missing"));
		}

		[Fact]
		public void U4_Manifest_ProductIds_And_Args()
		{
			AppManifest aManifest = TestApp.Start().Manifest;
			Assert.Equal(700, aManifest.GetGenerationByProdId("SPM700"));
			Assert.Equal("SPM", aManifest.GetProdBaseId("spm700"));
			Assert.Equal(TestApp.Start().AssemblyName.Version.ToString(), TestApp.Start().AppBuild);

			AppArgs aArgs = new AppArgs(new[] { "-Portable", "-SpmLanguage", "de", "file.spm" });
			Assert.True(aArgs.GetBoolOption("-Portable"));
			Assert.Equal("de", aArgs.GetStringOption("-SpmLanguage"));
			Assert.Equal(new[] { "file.spm" }, aArgs.FileArgs);
		}

		[Fact]
		public void Manifest_ChangedAfterHashing_IsRefused_MissingOptional_GivesDefault()
		{
			string sManifest = File.ReadAllText(Path.Combine(TestApp.Start().AppPath, "Manifest.xml"));

			Assert.Null(LoadManifest(sManifest.Replace("<AppBaseName>Security<", "<AppBaseName>Other<")));
			Assert.Null(LoadManifest(sManifest.Replace("<Hash>", "<NoHash>").Replace("</Hash>", "</NoHash>")));

			AppManifest aManifest = LoadManifest(sManifest);
			Assert.Equal("", aManifest.AppIcon);
			Assert.False(aManifest.AppRoaming);
			Assert.Equal("Quatetec Security\nKeychains and their sync.", aManifest.AppAbout);
		}

		[Fact]
		public void Settings_FileKeepsValuesAcrossInstances_RegistryReadsBack()
		{
			using (TempFolder aTemp = new TempFolder())
			{
				string sPath = Path.Combine(aTemp.Path, "Settings.xml");
				new AppSettingsFile(sPath).SetValue("Name", "a <value> & more");
				Assert.Equal("a <value> & more", new AppSettingsFile(sPath).GetValue("Name"));

				AppSettingsRegistry aRegistry = new AppSettingsRegistry("QuatetecTests", Guid.NewGuid().ToString("N"));
				Assert.Null(aRegistry.GetValue("Name"));
				aRegistry.SetValue("Name", "value");
				Assert.Equal("value", aRegistry.GetValue("Name"));
			}
		}

		[Fact]
		public void Logging_AppendsTheLineToTheLogFile()
		{
			App aApp = TestApp.Start();
			aApp.Logging.Info("AppTests info line");
			aApp.Logging.Exception(new InvalidOperationException("broken"), "AppTests context");

			string sLog = File.ReadAllText(Path.Combine(TestApp.AppData, "Security.log"));
			Assert.Contains("INFO AppTests info line", sLog);
			Assert.Contains("EXCEPTION AppTests context: InvalidOperationException: broken", sLog);
		}
	}
}
