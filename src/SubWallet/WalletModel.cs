/*
 * Holds the install, history, user schema and user icon paths, and builds the icon and schema
 * managers on first use. Static helpers define the reserved folder OIDs and classify object types
 * into folders and their content types. They also generate OIDs, timestamps and GUIDs through
 * SubUtil, convert between stored timestamps and DateTime, and run the lower-case substring test
 * used for searching. Dispose releases only the icon manager.
 */
using System;

using Galvira.SubFileSystem;

namespace Galvira.SubWallet.Model
{
	/////////////////////////////////////////////////////////////////////

	public class WalletModel: IDisposable
	{
		////

		private string        m_sInstallPath;
		private string        m_sHistoryFolderPath;
		private string        m_sUserSchemasPath;
		private string        m_sUserIconsPath;
		private WalletIcons   m_aIcons;
		private WalletSchemas m_aSchemas;

		/// <summary>
		/// OID 0 is the root, and 1 to 3 are the history, search and categories meta folders; -1
		/// marks no object.
		/// </summary>
		public const int INVALIDOID          = -1;
		public const int ROOTFOLDEROID       = 0;
		public const int HISTORYFOLDEROID    = 1;
		public const int SEARCHFOLDEROID     = 2;
		public const int CATEGORIESFOLDEROID = 3;

		/// <summary>
		/// Shared by all WalletModel instances in the process, so OIDs keep increasing across them.
		/// </summary>
		private static int g_nLastOID = 0;

		/////////////////////////////////////////////////////////////////
	
		public static bool IsMetaFolderOID(int nOID, bool bIncludeRoot = false)
		{
			// The root counts as a meta folder only when bIncludeRoot is true.
			return (
				nOID == HISTORYFOLDEROID    ||
				nOID == SEARCHFOLDEROID     ||
				nOID == CATEGORIESFOLDEROID ||
			  (bIncludeRoot && nOID == ROOTFOLDEROID));
		}

		/////////////////////////////////////////////////////////////////

		public static bool IsCategoriesSubFolder(WalletFolder aFolder)
		{
			return aFolder.ParentOID == WalletModel.CATEGORIESFOLDEROID;
		}

		/////////////////////////////////////////////////////////////////

		public WalletModel(string sInstallPath, string sHistoryFolderPath, string sUserSchemasPath, string sUserIconsPath)
		{
			m_sInstallPath       = sInstallPath;
			m_sHistoryFolderPath = sHistoryFolderPath;
			m_sUserSchemasPath   = sUserSchemasPath;
			m_sUserIconsPath     = sUserIconsPath;
		}

		/////////////////////////////////////////////////////////////////

		public static bool IsFolderObjectType(WalletObjectType nObjectType)
		{
			switch (nObjectType)
			{
				case WalletObjectType.Folder:
				case WalletObjectType.Table:
				case WalletObjectType.TextNotes:
				case WalletObjectType.Links: return true;

				case WalletObjectType.Record:
				case WalletObjectType.TextNote:
				case WalletObjectType.Link: return false;
			}
			// Any type not listed above, such as Unknown, is not a folder type.
			return false;
		}
	
		/////////////////////////////////////////////////////////////////

		public static WalletObjectType GetContentType(WalletObjectType nFolderType)
		{
			switch (nFolderType)
			{
				// A plain folder has no single content type and is reported as Unknown, like any
				// non-folder type.
				case WalletObjectType.Folder    : return WalletObjectType.Unknown;
				case WalletObjectType.Table     : return WalletObjectType.Record;
				case WalletObjectType.TextNotes : return WalletObjectType.TextNote;
				case WalletObjectType.Links     : return WalletObjectType.Link;
			}

			return WalletObjectType.Unknown;
		}

		/////////////////////////////////////////////////////////////////

		public void Dispose()
		{
			if (m_aIcons != null)
			{
				m_aIcons.Dispose();
				m_aIcons = null;
			}
		}

		/////////////////////////////////////////////////////////////////

		public WalletIcons Icons
		{
			get
			{
				if (m_aIcons == null)
				{
					// Created on first access from the paths given to the constructor, and
					// released by Dispose.
					m_aIcons = new WalletIcons(m_sInstallPath, m_sUserIconsPath);
				}
				return m_aIcons;
			}
		}

		/////////////////////////////////////////////////////////////////

		public WalletSchemas Schemas
		{
			get
			{
				if (m_aSchemas == null)
				{
					// Also created lazily, but Dispose leaves it alone.
					m_aSchemas = new WalletSchemas(m_sUserSchemasPath);
				}
				return m_aSchemas;
			}
		}

		/////////////////////////////////////////////////////////////////

		internal string HistoryFolderPath
		{
			get
			{
				return m_sHistoryFolderPath;
			}
		}

		/////////////////////////////////////////////////////////////////

		internal static int GenerateOID()
		{
			int nOID = SubUtil.GetTimeStamp();
			// Keeps OIDs strictly increasing even when the timestamp repeats or goes back. For
			// example, with g_nLastOID at 1000 and a timestamp of 1000 on two calls, they return
			// 1001 and 1002.
			if (nOID <= g_nLastOID)
			{
				nOID = g_nLastOID +1;
			}
			g_nLastOID = nOID;

			return nOID;
		}
	
		/////////////////////////////////////////////////////////////////

		internal static int GenerateTimeStamp()
		{
			return SubUtil.GetTimeStamp();
		}
		
		/////////////////////////////////////////////////////////////////

		internal static string GenerateGUID()
		{
			return SubUtil.GenerateGUID().ToString();
		}
		
		/////////////////////////////////////////////////////////////////

		internal static DateTime ConvertTimeStamp(int nTimeStamp)
		{
			// Zero or negative stamps mean no time and map to DateTime.MinValue, the reverse of
			// ConvertDateTime.
			if (nTimeStamp > 0)
			{
				return SubUtil.ConvertTimeStamp(nTimeStamp);
			}

			return DateTime.MinValue;
		}

		/////////////////////////////////////////////////////////////////

		internal static int ConvertDateTime(DateTime tDateTime)
		{
			if (tDateTime == DateTime.MinValue)
			{
				// MinValue is stored as 0 so that it round-trips through ConvertTimeStamp.
				return 0;
			}
			else
			{
				return SubUtil.ConvertDateTime(tDateTime);
			}
		}
		
		/////////////////////////////////////////////////////////////////

		internal static bool MatchSearchPattern(string sData, string sSearchPattern)
		{
			if (sData == null) return false;

			// Only the data is lowered, so sSearchPattern must already be lower case to match
			// case-insensitively. An empty pattern matches any non-null data.
			sData = sData.ToLower();

			return (sData.IndexOf(sSearchPattern) >= 0);
		}
	}

	/////////////////////////////////////////////////////////////////////
}
