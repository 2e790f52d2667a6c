using System;
using System.IO;

using Galvira.AppBase;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
	/// <summary>
	/// The App of the test run: one per process, started once on temp folders.
	/// </summary>
	static class TestApp
	{
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "SecurityTests_" + Guid.NewGuid().ToString("N"));
		public static readonly string AppData = Path.Combine(Root, "AppData");
		public static readonly string Keychains = Path.Combine(Root, "Keychains");

		static TestApp()
		{
			Directory.CreateDirectory(AppData);
			Directory.CreateDirectory(Keychains);
			Environment.SetEnvironmentVariable("U3_DEVICE_PATH", Root);
			Environment.SetEnvironmentVariable("U3_APP_DATA_PATH", AppData);
			Environment.SetEnvironmentVariable("U3_DEVICE_DOCUMENT_PATH", Keychains);
			App.CreateAppSingleton(new string[0]);
		}

		public static App Start()
		{
			return App.Singleton;
		}
	}

	/// <summary>
	/// A new temp folder that is the current folder while the test runs.
	/// </summary>
	sealed class TempFolder : IDisposable
	{
		private readonly string m_sPrevious = Environment.CurrentDirectory;

		public TempFolder()
		{
			Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SecurityTest_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path);
			Environment.CurrentDirectory = Path;
		}

		public string Path { get; }

		public void Dispose()
		{
			Environment.CurrentDirectory = m_sPrevious;
			try { Directory.Delete(Path, true); } catch (IOException) { }
		}
	}

	static class ConsoleOutput
	{
		public static string Of(Action fnAction)
		{
			TextWriter aPrevious = Console.Out;
			StringWriter aWriter = new StringWriter();
			Console.SetOut(aWriter);
			try
			{
				fnAction();
			}
			finally
			{
				Console.SetOut(aPrevious);
			}
			return aWriter.ToString();
		}
	}
}
