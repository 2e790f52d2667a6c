/*
 * Declares the contract for a cloud file store. Authentication goes through a separate interface
 * that reports its outcome through an OAuth result event. Listing, upload, download and deletion
 * are started by methods that return nothing, and their outcomes arrive through the matching
 * Completed events. State reports the current operation or availability, and StateChanged signals
 * when it changes. Two capability flags report deletion support and millisecond modification
 * times.
 */
using System;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

namespace Galvira.Util
{
	public interface ICloudServiceAuth
	{
		event EventHandler<OAuthResultEventArgs> OAuthResultEvent;

		void DoAuth();
	}

	public interface ICloudService : IDisposable
	{
		#region Events

		event EventHandler StateChanged;
		event EventHandler<CloudFindAllFilesAsyncCompletedEventArgs> FindAllFilesCompleted;
		event EventHandler<CloudPullFileAsyncCompletedEventArgs> PullFileCompleted;
		event EventHandler<CloudPushFileAsyncCompletedEventArgs> PushFileCompleted;
		event EventHandler<CloudDeleteFileAsyncCompletedEventArgs> DeleteFileCompleted;

		#endregion
		#region Methods

		void DeleteCredentials();

		void FindAllFiles();
		void PushFile(string sLocalFilePath, string sCloudFileName, DateTime tModified);
		void PullFile(string sCloudFileName, string sLocalFilePath);
		void DeleteFile(string sFileName);

		void Cancel();

		#endregion
		#region Properties

		string Name { get; }

		string DisplayName { get; }

		CloudState State { get; }

		bool SupportsDeleteFile { get; }

		bool SupportsModifiedTimeMilliseconds { get; }

		#endregion
	}

	public enum CloudState
	{
		Null,
		Disposed,
		Authorized,
		Authorizing,
		FindingAllFiles,
		PushingFile,
		PullingFile,
		DeletingFile,
		Unavailable,
		RecoveringFiles
	}
}
