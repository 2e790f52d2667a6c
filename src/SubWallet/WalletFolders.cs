/*
 * Keeps a wallet's folders in a list sorted for binary search by OID, and loads or saves them as
 * one record per folder through the Csv library. _Find and _InsertFolder maintain that order: a
 * new folder goes to the complement index that a failed search returns, and an existing OID is
 * replaced in place. Create, Delete and Read change the list and set or clear the dirty flag,
 * which Write also clears, so callers can tell whether unsaved changes exist. Through IList the
 * collection is read-only, and every mutating interface member throws NotSupportedException.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

using Galvira.Csv;
using Galvira.SubFileSystem;

namespace Galvira.SubWallet.Model
{
	/////////////////////////////////////////////////////////////////////

	public class WalletFolders: IList
	{
		////
	
		private WalletModel m_aModel;
		/// <summary>
		/// Sorted by folder OID. Every insertion must go through _InsertFolder, or _Find's binary
		/// search gives wrong answers.
		/// </summary>
		protected ArrayList m_vaFolders;
		protected Wallet m_aWallet;
		private bool m_fDirty;

		/////////////////////////////////////////////////////////////////
	
		public WalletFolders(WalletModel aModel, Wallet aWallet)
		{
			m_aModel = aModel;
			m_aWallet = aWallet;
			m_vaFolders = new ArrayList();
			// A new collection starts dirty; Read and Write clear the flag.
			m_fDirty = true;
		}

		/////////////////////////////////////////////////////////////////

		public int Count
		{
			get
			{
				return m_vaFolders.Count;
			}
		}

		/////////////////////////////////////////////////////////////////

		public bool IsDirty
		{
			get
			{
				return m_fDirty;
			}
		}

		/////////////////////////////////////////////////////////////////

		internal void SetDirty()
		{
			m_fDirty = true;
		}

		/////////////////////////////////////////////////////////////////

		public WalletFolder this[int nIndex]
		{
			get
			{
				return (WalletFolder)m_vaFolders[nIndex];
			}
		}

		/////////////////////////////////////////////////////////////////

		public WalletRecordFolder[] GetAllRecordFolders(string sSchemaGUID)
		{
			ArrayList vaRFolders = new ArrayList();

			// Only Table folders whose SchemaGUID equals the argument are kept, using ordinal
			// string equality.
			foreach (WalletFolder aFolder in m_vaFolders)
			{
				if (aFolder.ObjectType == WalletObjectType.Table &&
					aFolder.SchemaGUID == sSchemaGUID)
				{
					vaRFolders.Add(aFolder);
				}
			}

			// ToArray with a target type requires each matched folder to actually be a
			// WalletRecordFolder, otherwise it throws InvalidCastException.
			return (WalletRecordFolder[])vaRFolders.ToArray(typeof(WalletRecordFolder));
		}

		public void RemoveAllCategoryFolders()
		{
			bool done = true;
			do
			{
				done = true;
				// Removing from an ArrayList during a foreach invalidates the enumerator. So each
				// removal breaks out, and the scan restarts until a full pass finds no folder
				// under CATEGORIESFOLDEROID.
				foreach (WalletFolder aFolder in m_vaFolders)
				{
					if (aFolder.ParentOID == WalletModel.CATEGORIESFOLDEROID)
					{
						m_vaFolders.Remove(aFolder);
						done = false;
						break;
					}
				}
			}
			while (!done);
		}

		/////////////////////////////////////////////////////////////////
	
		public WalletFolder[] GetAllSubFolders(int nParentOID)
		{
			ArrayList vaSubFolders = new ArrayList();

			foreach (WalletFolder aFolder in m_vaFolders)
			{
				// The root folder is never returned, even when its ParentOID matches the argument.
				if (aFolder.ParentOID == nParentOID && aFolder.OID != WalletModel.ROOTFOLDEROID)
				{
					vaSubFolders.Add(aFolder);
				}
			}

			return (WalletFolder[])vaSubFolders.ToArray(typeof(WalletFolder));
		}

		/////////////////////////////////////////////////////////////////

		public WalletFolder Create(WalletFolderInfo aFolderInfo)
		{
			WalletFolder aNewFolder = WalletFolderFactory.CreateFolder(m_aWallet, aFolderInfo);
			if (aNewFolder != null)
			{
				// Every folder type other than a plain Folder gets a freshly generated table GUID
				// before insertion.
				if (aNewFolder.ObjectType != WalletObjectType.Folder)
				{
					aNewFolder.SetTableGUID(WalletModel.GenerateGUID());
				}

				_InsertFolder(aNewFolder);

				string sSchemaGUID = aNewFolder.SchemaGUID;
				// When the folder names a schema the model knows, that schema is saved into the
				// wallet alongside it. An unknown GUID is skipped without error.
				if (sSchemaGUID != null && sSchemaGUID != "")
				{
					WalletSchema aSchema = m_aModel.Schemas.GetSchema(sSchemaGUID);
					if (aSchema != null)
					{
						m_aWallet.SaveSchema(aSchema);
					}
				}
			}

			return aNewFolder;
		}

		/////////////////////////////////////////////////////////////////
		
		public void Delete(WalletFolder aFolder)
		{
			// The folder's contents are deleted and its parent reset to INVALIDOID before it is
			// removed from the list.
			aFolder.DeleteAllObjects();
			aFolder.SetParentOID(WalletModel.INVALIDOID);

			// The folder must be in the list. Otherwise _Find returns a negative value and
			// RemoveAt throws ArgumentOutOfRangeException.
			int nIndex = _Find(aFolder.OID);
			m_vaFolders.RemoveAt(nIndex);
			m_fDirty = true;
		}

		/////////////////////////////////////////////////////////////////
		
		public WalletFolder GetFolder(int nFolderOID)
		{
			int nIndex = _Find(nFolderOID);

			if (nIndex >= 0)
			{
				return (WalletFolder)m_vaFolders[nIndex];
			}

			return null;
		}

		/////////////////////////////////////////////////////////////////

		internal void Read(Stream aStream)
		{
			// Reading replaces the whole collection rather than merging into it.
			m_vaFolders.Clear();
			CsvFile aCsvFile = new CsvFile();
			// Asv is set the same way in Write, so both sides use one format.
			aCsvFile.Asv = true;
			StreamReader aReader = new StreamReader(aStream, Encoding.UTF8);
			CsvReader aCsvReader = new CsvReader(aCsvFile, aReader);

			// One CsvRecord sized for WALLETFOLDER_COUNT_VALUES is refilled for every row, and
			// ReadRecord returning 0 ends the loop.
			CsvRecord aRecord = new CsvRecord(WalletFolder.WALLETFOLDER_COUNT_VALUES);
			for (;;)
			{
				int nCountRead = aCsvReader.ReadRecord(aRecord);
				if (nCountRead == 0) break;

				WalletFolder aNewFolder = WalletFolderFactory.CreateFolder(m_aWallet, aRecord);
				// Rows the factory cannot turn into a folder yield null and are skipped.
				if (aNewFolder != null)
				{
					_InsertFolder(aNewFolder);
				}
			}

			//remove empty folders
			if (!(this is Quatetec.KeychainWalletFolders))
			{
				// Instances of Quatetec.KeychainWalletFolders keep their empty folders. For all
				// others the loop restarts after each removal for the same enumerator reason as
				// RemoveAllCategoryFolders. Here done has the opposite sense: true means a folder
				// was removed and another pass is needed.
				bool done = false;
				do
				{
					done = false;
					foreach (WalletFolder aFolder in m_vaFolders)
					{
						if (aFolder.Count == 0)
						{
							m_vaFolders.Remove(aFolder);
							done = true;
							break;
						}
					}
				} while (done);
			}

			// Cleared last because _InsertFolder set it for every loaded folder, so a freshly read
			// collection counts as saved.
			m_fDirty = false;
		}

		/////////////////////////////////////////////////////////////////

		internal void Write(Stream aStream)
		{
			StreamWriter aWriter   = new StreamWriter(aStream, Encoding.UTF8);
			CsvFile      aCsvFile  = new CsvFile() { Asv = true };
			CsvWriter    aCsvWriter = new CsvWriter(aCsvFile, aWriter);

			CsvRecord aRecord = new CsvRecord(WalletFolder.WALLETFOLDER_COUNT_VALUES);

			foreach (WalletFolder aFolder in m_vaFolders)
			{
				aFolder.FillRecord(aRecord);
				aCsvWriter.WriteRecord(aRecord);
			}

			// Both writers are flushed but not disposed, so aStream stays open for the caller.
			aCsvWriter.Flush();
			aWriter.Flush();
			m_fDirty = false;
		}

		/////////////////////////////////////////////////////////////////

		internal int _InsertFolder(WalletFolder aFolder)
		{
			int nIndex = _Find(aFolder.OID);
			if (nIndex < 0)
			{
				// A miss returns the bitwise complement of the insertion point. For example, with
				// OIDs [5, 9] and OID 7, BinarySearch gives -2, and ~(-2) = 1 places the folder
				// between them.
				nIndex = ~nIndex;
				m_vaFolders.Insert(nIndex, aFolder);
			}
			else
			{
				// An existing OID is replaced rather than duplicated, which keeps OIDs unique in
				// the list.
				m_vaFolders[nIndex] = aFolder;
			}
			m_fDirty = true;

			return nIndex;
		}

		/////////////////////////////////////////////////////////////////

		private int _Find(int nFolderOID)
		{
			// The int key is compared against folder elements by WalletObjectComparer.Comparer.
			// Results are meaningful only while the list stays in the order _InsertFolder
			// maintains.
			return m_vaFolders.BinarySearch(0, m_vaFolders.Count, nFolderOID, WalletObjectComparer.Comparer);
		}

		/////////////////////////////////////////////////////////////////

		bool IList.IsReadOnly
		{
			get
			{
				// Reported read-only, and fixed-size below, so IList consumers don't attempt
				// edits; changes go through Create and Delete.
				return true;
			}
		}

		object IList.this[int nIndex]
		{
			get
			{
				return m_vaFolders[nIndex];
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		void IList.RemoveAt(int nIndex)
		{
			throw new NotSupportedException();
		}

		void IList.Insert(int nIndex, object aObject)
		{
			throw new NotSupportedException();
		}

		void IList.Remove(object aObject)
		{
			throw new NotSupportedException();
		}

		bool IList.Contains(object aObject)
		{
			// Contains and IndexOf use the ArrayList's linear equality search, not the OID binary
			// search.
			return m_vaFolders.Contains(aObject);
		}

		void IList.Clear()
		{
			throw new NotSupportedException();
		}

		int IList.IndexOf(object aObject)
		{
			return m_vaFolders.IndexOf(aObject);
		}

		int IList.Add(object aObject)
		{
			throw new NotSupportedException();
		}

		/////////////////////////////////////////////////////////////////

		bool ICollection.IsSynchronized
		{
			get
			{
				return m_vaFolders.IsSynchronized;
			}
		}

		int ICollection.Count
		{
			get
			{
				return m_vaFolders.Count;
			}
		}

		void ICollection.CopyTo(Array vArray, int nIndex)
		{
			m_vaFolders.CopyTo(vArray, nIndex);
		}

		object ICollection.SyncRoot
		{
			get
			{
				return m_vaFolders.SyncRoot;
			}
		}

		/////////////////////////////////////////////////////////////////

		bool IList.IsFixedSize
		{
			get
			{
				return true;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return m_vaFolders.GetEnumerator();
		}
	}

	/////////////////////////////////////////////////////////////////////
}
