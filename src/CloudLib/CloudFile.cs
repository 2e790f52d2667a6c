/*
 * Holds a cloud file's name, size, modification time and revision identifier in CloudFile, and
 * wraps the results of asynchronous find-all, push, pull and delete operations in
 * AsyncCompletedEventArgs subclasses. Each args class has an internal constructor that takes its
 * outcome from another AsyncCompletedEventArgs. The other constructor reports success, with no
 * error, no cancellation and no user state.
 */
using System;
using System.ComponentModel;

namespace Galvira.Util
{
	public class CloudFile
	{
		public string FileName;
		public int FileSize;
		public DateTime Modified;
		public string RevisionID;

		public CloudFile()
		{
		}
		/// <summary>
		/// The revision identifier defaults to an empty string when omitted.
		/// </summary>
		public CloudFile(string sFileName, int nFileSize, DateTime dtModified, string sRevisionID = "")
		{
			FileName = sFileName;
			FileSize = nFileSize;
			Modified = dtModified;
			RevisionID = sRevisionID;
		}
		/// <summary>
		/// Copies each field from aSource; a null source throws when its first field is read.
		/// </summary>
		public CloudFile(CloudFile aSource)
		{
			FileName = aSource.FileName;
			FileSize = aSource.FileSize;
			Modified = aSource.Modified;
			RevisionID = aSource.RevisionID;
		}
	};

	public class CloudFindAllFilesAsyncCompletedEventArgs : AsyncCompletedEventArgs
	{
		private CloudFile[]	m_vFiles;

		/// <summary>
		/// Carries over Error, Cancelled and UserState from aArgs, so the completion reports the
		/// same outcome and adds only the file list.
		/// </summary>
		internal CloudFindAllFilesAsyncCompletedEventArgs(CloudFile[] vFiles, AsyncCompletedEventArgs aArgs)
			: base(aArgs.Error, aArgs.Cancelled, aArgs.UserState)
		{
			m_vFiles = vFiles;
		}
		internal CloudFindAllFilesAsyncCompletedEventArgs(CloudFile[] vFiles)
			: base(null, false, null)
		{
			m_vFiles = vFiles;
		}
		public CloudFile[] Files
		{
			get
			{
				return m_vFiles;
			}
		}
	}
	;

	public class CloudPushFileAsyncCompletedEventArgs : AsyncCompletedEventArgs
	{
		private CloudFile m_aCloudFile;

		internal CloudPushFileAsyncCompletedEventArgs(CloudFile aCloudFile, AsyncCompletedEventArgs aArgs)
			: base(aArgs.Error, aArgs.Cancelled, aArgs.UserState)
		{
			m_aCloudFile = aCloudFile;
		}
		internal CloudPushFileAsyncCompletedEventArgs(CloudFile aCloudFile)
			: base(null, false, null)
		{
			m_aCloudFile = aCloudFile;
		}
		public CloudFile CloudFile
		{
			get
			{
				return m_aCloudFile;
			}
		}
	}
	;

	public class CloudPullFileAsyncCompletedEventArgs : AsyncCompletedEventArgs
	{
		private string m_sFile;

		internal CloudPullFileAsyncCompletedEventArgs(string sFile, AsyncCompletedEventArgs aArgs)
			: base(aArgs.Error, aArgs.Cancelled, aArgs.UserState)
		{
			m_sFile = sFile;
		}
		internal CloudPullFileAsyncCompletedEventArgs(string sFile)
			: base(null, false, null)
		{
			m_sFile = sFile;
		}

		public string FileName
		{
			get
			{
				// Returns only the last component of the stored path, while File returns the path
				// as it was given.
				return System.IO.Path.GetFileName(m_sFile);
			}
		}
		public string File
		{
			get
			{
				return m_sFile;
			}
		}
	}
	;

	public class CloudDeleteFileAsyncCompletedEventArgs : AsyncCompletedEventArgs
	{
		private string	m_sFileName;

		public string FileName
		{
			get
			{
				 return m_sFileName;
			}
		}

		internal CloudDeleteFileAsyncCompletedEventArgs(string sFileName, AsyncCompletedEventArgs aArgs)
			: base(aArgs.Error, aArgs.Cancelled, aArgs.UserState)
		{
			m_sFileName = sFileName;
		}
		/// <summary>
		/// Leaves FileName null, since no name is passed.
		/// </summary>
		internal CloudDeleteFileAsyncCompletedEventArgs()
			: base(null, false, null)
		{
		}
	}
	;
}
