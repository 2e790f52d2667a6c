using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Galvira.AppBase;
using Galvira.Util;

namespace Galvira
{
	// Keeps track of the modified filetimes for the local version of
	// the files; retrieves these times instead of the ones 
	// provided by the OS, which can be inaccurate at times.
	// Stores the modified times in a JSON file.
	internal class FileModifiedTimeInfo
	{
		public DateTime Modified;
		public DateTime PrevLocalModified;
		public string FilePath;	// Full path

		public string Key
		{
			get
			{
				return FileModifiedTimes.GetKey(FilePath);
			}
		}

		public string FileName
		{
			get
			{
				return Path.GetFileName(FilePath);
			}
		}

		public bool WasLocalQuickSave
		{
			get
			{
				double nSeconds = (Modified - PrevLocalModified).TotalSeconds;
				// Counts as a quick save only when Modified is strictly later than
				// PrevLocalModified and at most 34 seconds after it. For example, 10:00:00 then
				// 10:00:30 gives 30 seconds, which is true. Equal times, or a PrevLocalModified
				// still at MinValue, give false.
				return ((nSeconds > 0) && (nSeconds <= 34));
			}
		}

		public FileModifiedTimeInfo(string sFilePath)
		{
			FilePath = sFilePath;
			Modified = DateTime.MinValue;
			PrevLocalModified = DateTime.MinValue;	// Use same timezone as Modified!
		}
	}

	// Main class
	internal class FileModifiedTimes
	{
		// Maintains a list of the modified times of local files
		private Dictionary<string, FileModifiedTimeInfo> m_vModifiedTimes;
		private Dictionary<string, CloudFile> m_vCloudFiles;	// Only used by cloud services

		private bool m_fDirty;

		// You must call this to provide a list of the cloud files, so that destroyed
		// local files can be matched up with them
		public Dictionary<string, CloudFile> CloudFiles
		{
			set { m_vCloudFiles = value; }
		}

		public FileModifiedTimes()
		{
			m_vModifiedTimes = new Dictionary<string, FileModifiedTimeInfo>();
			m_vCloudFiles = null;
			Load();			// Sets m_fDirty = false if it succeeds
		}

		public static string GetKey(string sFilePath)
		{
			// Returns the unique key to use for sFilePath
			return Path.GetFileName(sFilePath).Replace("\\", "/");
		}

		// Gets/sets the modified time of the specified file
		// setter sets modified time in the file's OS last modified property as well                
		public DateTime this[string sFilePath]
		{
			get
			{
				// A missing file reports MinValue even if a record for it is still stored.
				if (!File.Exists(sFilePath))
				{
					return DateTime.MinValue;
				}
				string sKey = GetKey(sFilePath);

				// Special handling for files with the entries extension -- use timestamp as the modified date
				List<string> viEntryExtensions = new List<string>();
				viEntryExtensions.Add("entries");
				string sExtension = Path.GetExtension(sKey);
				// The extension is compared without its leading dot. For these files, a timestamp
				// parsed from the name takes precedence over the stored time, and the stored time
				// is used only when parsing fails.
				if (viEntryExtensions.Contains(sExtension.Trim(new char[] { '.' })))
				{
					long? nTimestamp = TimeHelper.GetTimestampFromFilename(sKey);
					if (nTimestamp != null)
					{
						return TimeHelper.GetDateTime((long)nTimestamp, false);
					}
				}

				if (m_vModifiedTimes.ContainsKey(sKey))
				{
					return m_vModifiedTimes[sKey].Modified;
				}
				return DateTime.MinValue;
			}
			set
			{
				string sKey = GetKey(sFilePath);
				// The value goes through the JSON string form and back, so the time written to the
				// OS and compared below has the same form that Save and Load handle.
				DateTime date = Galvira.Util.JsonParser.StringToDateTime(Galvira.Util.JsonParser.DateTimeToString(value, true));
				// The OS time is set only when the file exists, but the dictionary is updated
				// either way.
				if (File.Exists(sFilePath)) File.SetLastWriteTimeUtc(sFilePath, date);

				// Update our dictionary to reflect the new value
				FileModifiedTimeInfo info;
				bool fDirty = false;
				if (!m_vModifiedTimes.ContainsKey(sKey))
				{
					info = new FileModifiedTimeInfo(sFilePath);
					m_vModifiedTimes[sKey] = info;
					// Create and initialize record
					info.Modified = date;
					fDirty = true;
				}
				else
				{
					info = m_vModifiedTimes[sKey];
					if (info.Modified != date)
					{
						// PrevLocalModified moves forward only when the time actually changes.
						// Setting the same time twice does not mark the store dirty.
						info.PrevLocalModified = info.Modified;
						info.Modified = date;
						fDirty = true;
					}
				}
				if (fDirty)
				{
					m_fDirty = true;
				}
			}
		}

		public bool WasLocalQuickSave(string sFilePath)
		{
			string sKey = GetKey(sFilePath);
			if (!m_vModifiedTimes.ContainsKey(sKey))
			{
				return false;
			}
			return m_vModifiedTimes[sKey].WasLocalQuickSave;
		}

		private string StoragePath
		{
			get
			{
				return Path.Combine(App.Singleton.MyDocumentsPath, "FileModifiedTimes.json");
			}
		}

		// Remove values for files that don't exist
		public void CleanUp()
		{
			List<string> viRemoveKeys = new List<string>();
			foreach (KeyValuePair<string, FileModifiedTimeInfo> keypair in m_vModifiedTimes)
			{
				string sKey = keypair.Key;
				string sFilePath = keypair.Value.FilePath;
				if (!File.Exists(sFilePath))
				{
					viRemoveKeys.Add(sKey);
				}
			}
			foreach (string sKey in viRemoveKeys)
			{
				m_vModifiedTimes.Remove(sKey);
			}
		}

		public void Save(bool fForce = false)
		{
			if (!fForce && !m_fDirty)
			{
				return;
			}
			CleanUp();
			List<FileModifiedTimeInfo> vInfoArray = new List<FileModifiedTimeInfo>();
			foreach (KeyValuePair<string, FileModifiedTimeInfo> keypair in m_vModifiedTimes)
			{
				FileModifiedTimeInfo info = keypair.Value;
				// Make sure the file still exists
				if (File.Exists(info.FilePath))
				{
					vInfoArray.Add(info);
				}
			}
			// Build JSON dictionary
			JsonValue[] values = new JsonValue[vInfoArray.Count];
			int i = 0;
			foreach (FileModifiedTimeInfo info in vInfoArray)
			{
				if (File.Exists(info.FilePath) || ((m_vCloudFiles != null) && m_vCloudFiles.ContainsKey(info.FileName)))
				{
					JsonValue jinfo = new JsonValue(JsonType.Object);
					jinfo["path"] = new JsonValue(JsonType.String, info.FilePath.Replace("\\", "/"));
					jinfo["modified"] = new JsonValue(info.Modified);
					jinfo["prevlocal_modified"] = new JsonValue(info.PrevLocalModified);
					values[i] = jinfo;
					++i;
				}
			}
			JsonValue jroot = new JsonValue(JsonType.Array, values);
			try
			{
				string sResult = jroot.ToString();
				File.WriteAllText(StoragePath, sResult);
				// The dirty flag is cleared only after a successful write, so a failed save is
				// attempted again on the next Save.
				m_fDirty = false;
			}
			catch (Exception e)
			{
				App.Singleton.Logging.Exception(e, "FileModifiedTimes.Save", true);
			}
		}

		public void Load()
		{
			try
			{
				if (File.Exists(StoragePath))
				{
					string sJson = "";
					int nRetries = 0;
					// The read is attempted up to three times. If all attempts fail, sJson stays
					// empty and is logged below.
					do
					{
						try
						{
							sJson = File.ReadAllText(StoragePath);
							break;
						}
						catch (Exception)
						{
							++nRetries;
						}
					} while (nRetries < 3);
					if (sJson.Equals(""))
					{
						App.Singleton.Logging.Message("FileModifiedTimes.Load, Cannot read file " + StoragePath);
					}
					JsonValue jroot = JsonValue.Parse(sJson);
					// Existing entries are cleared only after the parse has succeeded.
					m_vModifiedTimes.Clear();
					JsonValue[] jarray = jroot.ValueAsArray;
					if (jarray == null)
					{
						App.Singleton.Logging.Message("Error loading modifiedtimes. No Array");
						return;
					}
					for (int i = 0; i < jarray.Length; i++)
					{
						IDictionary<string, JsonValue> jinfo = jarray[i].ValueAsObject;
						string sFilePath = jinfo["path"].ValueAsString;
						// Paths are stored with forward slashes and converted back to the platform
						// separator here.
						sFilePath = sFilePath.Replace('/', Path.DirectorySeparatorChar);
						// If the file holds duplicate keys, the first entry wins.
						if (!m_vModifiedTimes.ContainsKey(GetKey(sFilePath)))
						{
							// Create and initialize record
							FileModifiedTimeInfo info = new FileModifiedTimeInfo(sFilePath);
							info.Modified = jinfo["modified"].ValueAsDateTime;
							info.PrevLocalModified = jinfo["prevlocal_modified"].ValueAsDateTime;

							m_vModifiedTimes[info.Key] = info;
						}
					}
				}
			}
			catch (Exception e)
			{
				App.Singleton.Logging.Exception(e, "FileModifiedTimes.Load", true);
			}
		}
	}
}
