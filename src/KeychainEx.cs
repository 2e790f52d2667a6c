using System;
using System.Collections.Generic;
using System.Linq;

using Quatetec.Encryption;

namespace Quatetec
{
	/// <summary>
	/// KeychainEx - the app's view of a keychain: its entries, the entries deleted elsewhere
	/// (kept in memory, handed in by the plug-in) and the entries' categories.
	/// </summary>
	public class KeychainEx : Keychain
	{
		public const string CATEGORY = "category";

		private List<string> m_vDeletedEntries;

		public Dictionary<string, GenericEntry> Entries
		{
			get { return GetEntries(); }
		}

		public List<string> DeletedEntries
		{
			get { return m_vDeletedEntries; }
			set { m_vDeletedEntries = value; }
		}

		public List<string> GetCategories()
		{
			return Entries.Values.Select(aEntry => aEntry.GetData(CATEGORY, "")).Where(s => s != "").Distinct().OrderBy(s => s).ToList();
		}

		public IEnumerable<GenericEntry> GetEntriesByCategory(string sCategory)
		{
			return Entries.Values.Where(aEntry => aEntry.GetData(CATEGORY, "") == sCategory);
		}
	}
}
