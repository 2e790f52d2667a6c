using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

using Galvira.Util;
using Galvira.Crypto;
using Galvira.Csv;

using KeychainEntry = Quatetec.Encryption.Keychain.GenericEntry;


namespace Galvira.SubWallet.Model 
{

	public class WalletFolder : IWalletObject
	{
		protected Wallet m_aWallet;
		protected WalletFolders m_aFolders;
		protected int m_nOID;
		protected int m_nParentOID;
		protected string m_sName;
		protected string m_sIconName;
		protected WalletObjectType m_nObjectType;
		protected string m_sSchemaGUID;
		protected string m_sTableGUID;

		private Galvira.Csv.CsvTable m_aCsvTable;				// Internal cache
		private WalletObjects m_aObjects;						// Internal cache
		private WalletSchema m_aSchema;							// Internal cache


		internal const int WALLETFOLDER_INDEX_FOLDEROID = 0;
		internal const int WALLETFOLDER_INDEX_PARENTFOLDEROID = 1;
		internal const int WALLETFOLDER_INDEX_NAME = 2;
		internal const int WALLETFOLDER_INDEX_ICONNAME = 3;
		internal const int WALLETFOLDER_INDEX_OBJECTTYPE = 4;
		internal const int WALLETFOLDER_INDEX_SCHEMAGUID = 5;
		internal const int WALLETFOLDER_INDEX_TABLEGUID = 6;
		internal const int WALLETFOLDER_COUNT_VALUES = 7;


		internal WalletFolder( Wallet aWallet, WalletFolderInfo aFolderInfo )
		{
			m_aWallet = aWallet;
			m_aFolders = aWallet.Folders;
			//
			m_sName = aFolderInfo.Name;
			m_sIconName = aFolderInfo.IconName;
			m_nObjectType = aFolderInfo.ObjectType;
			m_sSchemaGUID = aFolderInfo.SchemaGUID;
			m_nParentOID = aFolderInfo.ParentOID;
			//
			if ( aFolderInfo.OID == WalletModel.INVALIDOID )
				m_nOID = WalletModel.GenerateOID();
			else
				m_nOID = aFolderInfo.OID;
		}


		protected WalletFolder()
		{
		}


		internal WalletFolder( Wallet aWallet, CsvRecord aFolderRecord )
		{
			m_aWallet = aWallet;
			m_aFolders = aWallet.Folders;
			//
			m_nOID = int.Parse( aFolderRecord[ WALLETFOLDER_INDEX_FOLDEROID ] );
			m_nParentOID = int.Parse( aFolderRecord[ WALLETFOLDER_INDEX_PARENTFOLDEROID ], System.Globalization.CultureInfo.InvariantCulture );
			m_sName = aFolderRecord[ WALLETFOLDER_INDEX_NAME ];
			m_sIconName = aFolderRecord[ WALLETFOLDER_INDEX_ICONNAME ];
			m_nObjectType = (WalletObjectType) int.Parse( aFolderRecord[ WALLETFOLDER_INDEX_OBJECTTYPE ] );
			m_sSchemaGUID = aFolderRecord[ WALLETFOLDER_INDEX_SCHEMAGUID ];
			m_sTableGUID = aFolderRecord[ WALLETFOLDER_INDEX_TABLEGUID ];
			//
			if ( m_nOID == WalletModel.ROOTFOLDEROID )
			{
				// The Root folder is special
				m_nParentOID = WalletModel.INVALIDOID;
				m_nObjectType = WalletObjectType.Folder;
			}
			if ( m_nOID == WalletModel.HISTORYFOLDEROID )
			{
				// The Favorites folder is special
				m_nParentOID = WalletModel.INVALIDOID;
				m_nObjectType = WalletObjectType.Links;
			}
		}



		//--------
		// Parent
		//--------

		public Wallet Wallet
		{
			get{ return m_aWallet; }
		}


		public int ParentOID
		{
			get{ return m_nParentOID; }
		}


		public WalletFolder GetParent()
		{
			if ( m_nParentOID == WalletModel.INVALIDOID )
				return null;
			if ( m_nParentOID == WalletModel.CATEGORIESFOLDEROID ) // Special case for wallet Details folder
				return( Wallet.GetFolder( WalletModel.CATEGORIESFOLDEROID ) );
			return( m_aFolders.GetFolder( m_nParentOID ) );
		}



		//--------
		// Schema
		//--------

		public string SchemaGUID
		{
			get{  if ( m_sSchemaGUID != null ) return( m_sSchemaGUID ); return string.Empty; }
		}


		public WalletSchema GetSchema()
		{
			if ( m_aSchema == null )
			{
				if ( m_sSchemaGUID != null && m_sSchemaGUID != "" )
					m_aSchema = m_aWallet.GetSchema( m_sSchemaGUID );
			}
			return m_aSchema;
		}



		//-------------
		// Object data
		//-------------

		public string TableGUID
		{
			get{ return m_sTableGUID; }
		}


		public WalletObjects Objects
		{
			get
			{
				if ( m_nObjectType == WalletObjectType.Folder )
					return null;
				if ( m_aObjects == null )
				{
					m_aObjects = new WalletObjects( this );
					LoadTable();
				}
				return m_aObjects;
			}
		}


		public int Count
		{
			get
			{
				int nCount = 0;
				WalletFolder[] aFolders = GetAllSubFolders( false );
				if ( aFolders != null )
					nCount += aFolders.Length;
				WalletObjects aObjects = this.Objects;
				if ( aObjects != null )
					nCount += aObjects.Count;
				return nCount;
			}
		}


		public IWalletObject GetIObject( int nOID )
		{
			IWalletObject aObject = GetSubFolder( nOID );
			if ( aObject == null && this.Objects != null )
				aObject = this.Objects.GetObject( nOID );
			return aObject;
		}


		/// <summary>
		/// Returns the subfolder with the specified OID, or null if it does not exist.
		/// Only searches within this folder.
		/// </summary>
		public WalletFolder GetSubFolder( int nOID )
		{
			WalletFolder aFolder = m_aWallet.GetFolder( nOID );
			if ( aFolder != null && aFolder.ParentOID == m_nOID )
				return aFolder;
			return null;
		}


		/// <summary>
		/// This method returns all subfolders of this folder.
		/// The argument 'fSort' controls whether the folders are returned sorted by name or not.
		/// </summary>
		public WalletFolder[] GetAllSubFolders( bool fSort )
		{
			WalletFolder[] aFolders = m_aFolders.GetAllSubFolders( m_nOID );
			if ( fSort )
				Array.Sort(	aFolders, 0, aFolders.Length, WalletObjectNameComparer.Comparer );
			return aFolders;
		}


		/// <summary>
		/// Returns the objects in this folder.
		/// The argument 'fSort' controls whether the objects are returned sorted by name or not.
		/// </summary>
		public virtual WalletObject[] GetAllObjects( bool fSort )
		{
			// Housekeep links:
			if ( m_nObjectType == WalletObjectType.Links )
				( (WalletLinkFolder) this ).RemoveDeadLinks();

			if ( m_nParentOID == WalletModel.CATEGORIESFOLDEROID ) // special case for wallet "Details"
			{
				List<WalletObject> aLinksList = new List<WalletObject>();
				var aKeyWallet = this.Wallet as Quatetec.KeychainWallet;
				if ( aKeyWallet != null )
				{
					foreach ( KeychainEntry aEntry in aKeyWallet.Keychain.GetEntriesByCategory( this.Name ) )
					{
						int nOID = gfoidl.HashFunktionen.CRC32.GetHash( aEntry.GetGuid() );
						WalletObject aLinkTarget = aKeyWallet.GetObject( nOID ); 
						if ( aLinkTarget == null )
							Galvira.AppBase.App.Singleton.Logging.Message( "Category object not found for guid: " + aEntry.GetGuid() + " oid:" + nOID );
						else
						{
							var aLink = ( this as WalletLinkFolder ).LinkHere( aLinkTarget );
							if ( aLink != null )
								aLinksList.Add( aLink );
						}
					}
				}
				var aLinks = aLinksList.ToArray();
				Array.Sort( aLinks, WalletObjectNameComparer.Comparer );
				return aLinks;
			}
			WalletObjects aObjects = this.Objects;
			WalletObject[] aObjectarray;
			if ( aObjects == null )
				aObjectarray = new WalletObject[ 0 ];
			else
			{
				aObjectarray = new WalletObject[ aObjects.Count ];
				aObjects.CopyTo( aObjectarray, 0 );
			}
			if ( fSort )
			{
				if ( this.OID == WalletModel.HISTORYFOLDEROID ) // Sort by last visited for the "Favorites" folder  
					Array.Sort( aObjectarray, new VisitDateComparer() );
				else
					Array.Sort( aObjectarray, WalletObjectNameComparer.Comparer );
			}
			return aObjectarray;
		}


		/// <summary>
		/// Returns all subfolders and objects within this folder.
		/// If this is the root folder then <paramref name="fIncludeSpecialFolders"/> controls
		/// whether to include the search, history and category folders also.
		/// </summary>
		public IWalletObject[] GetAllContent( bool fIncludeSpecialFolders )
		{
			var aWalletObjects = new List<IWalletObject>();
			if ( fIncludeSpecialFolders && OID == WalletModel.ROOTFOLDEROID )
			{
				// Give search folder first:
				WalletLinkFolder aSearchFolder = m_aWallet.SearchFolder;
				if ( aSearchFolder != null )
					aWalletObjects.Add( aSearchFolder );

				// Give history folder next:
				WalletLinkFolder aHistoryFolder = m_aWallet.HistoryFolder;
				if ( aHistoryFolder != null )
					aWalletObjects.Add( aHistoryFolder );

				// Add category folder:
				if ( m_aWallet is Quatetec.KeychainWallet )
				{
					WalletFolder aCategoryFolder = m_aWallet.CategoriesFolder;
					if ( aCategoryFolder != null )
						aWalletObjects.Add( aCategoryFolder );
				}
			}

			// These are always in alphabetic sorted order:
			WalletFolder[] aSubFolders = GetAllSubFolders( OID != WalletModel.ROOTFOLDEROID );
			aWalletObjects.AddRange( aSubFolders );
			WalletObject[] aObjects = GetAllObjects( true );
			aWalletObjects.AddRange( aObjects );

			return aWalletObjects.ToArray();
		}



		//---------
		// Compare
		//---------

		private class VisitDateComparer : IComparer
		{
			int IComparer.Compare( object x, object y )
			{
				var vdata1 = x as WalletLinkObject;
				var vdata2 = y as WalletLinkObject;
				if ( vdata1 == vdata2 )
					return 0;
				if ( vdata1 == null )
					return -1;
				if ( vdata2 == null )
					return 1;
				return vdata2.TargetVisitStamp - vdata1.TargetVisitStamp;
			}
		}



		//--------
		// Create
		//--------

		public WalletObject CreateObject()
		{
			if ( m_nObjectType == WalletObjectType.Folder )
				return null;

			WalletObject aObject = OnCreateObject();

			string sDefaultName = OnGetDefaultObjectName();
			if ( sDefaultName != null && sDefaultName != "" )
				aObject.Name = _CreateUniqueName( sDefaultName );
			
			aObject.OnInitDefault();
			return aObject;
		}



		//--------
		// Delete
		//--------

		/// <summary>
		/// This method deletes the object with the given OID.
		/// If nOID is the OID of a subfolder, then the whole subfolder is deleted.
		/// </summary>
		public virtual void DeleteObject( int nOID )
		{
			WalletFolder aSubFolder = GetSubFolder( nOID );
			if ( aSubFolder != null )
			{
				// This is a Wallet Folder
				m_aFolders.Delete( aSubFolder );
				this.Wallet.FlushFolders();
			} else
			{
				// Otherwise, delegate responsibility downstream...
				var aObjects = this.Objects;
				if ( aObjects != null )
					aObjects.DeleteObject( nOID );
			}
		}


		/// <summary>
		/// Deletes all objects and subfolders within this folder.
		/// </summary>
		public void DeleteAllObjects()
		{
			WalletFolder[] aSubFolders = GetAllSubFolders( false );
			if ( aSubFolders.Length != 0 )
			{
				for ( int i=0; i<aSubFolders.Length; i++ )
					m_aFolders.Delete( aSubFolders[i] );
				this.Wallet.FlushFolders();
			}

			WalletObjects aObjects = this.Objects;
			if ( aObjects != null )
				aObjects.DeleteAllObjects();
		}



		//-------------
		// Move / Copy
		//-------------

		/// <summary>
		/// Returns whether this folder is eligible as destination folder for a move of
		/// the given wallet object.
		/// </summary>
		public bool CanMoveHere( IWalletObject aObject )
		{
			// Do not allow to move into or out of meta folders:
			if ( WalletModel.IsMetaFolderOID( m_nOID, false ) )
				return false;

			if ( aObject.OID == WalletModel.ROOTFOLDEROID || WalletModel.IsMetaFolderOID( aObject.OID, false ) )
				return false;

			// Handle folder move case:
			if ( WalletModel.IsFolderObjectType( aObject.ObjectType ) )
			{
				var aFolder = (WalletFolder) aObject;

				// Check move to self:
				if ( object.ReferenceEquals( aFolder, this ) )
					return false;

				// Check move to descendant:
				if ( _HaveAncestor( aFolder.OID ) )
					return false;

				// Check no-op:
				if ( aFolder.ParentOID == m_nOID )
					return false;

				return true;
			}

			// Regular object move case:
			if ( m_nObjectType == WalletObjectType.Folder )
				return false;

			WalletFolder aSrcFolder = ( (WalletObject) aObject ).Folder;

			// Check no-op:
			if ( object.ReferenceEquals( aSrcFolder, this ) )
				return false;

			// Check different folder type:
			if ( aSrcFolder.ObjectType != m_nObjectType )
				return false;

			// Check different schema type:
			if ( aSrcFolder.SchemaGUID != this.SchemaGUID )
				return false;

			return true;
		}


		/// <summary>
		/// This method moves the wallet object provided into this folder.
		/// It returns whether the move succeeded or not.
		/// </summary>
		public bool MoveHere( IWalletObject aObject )
		{
			// Do not allow to move into or out of meta folders:
			if ( WalletModel.IsMetaFolderOID( m_nOID, false ) )
				return false;

			if ( aObject.OID == WalletModel.ROOTFOLDEROID || WalletModel.IsMetaFolderOID( aObject.OID, false ) )
				return false;

			// Handle folder move case:
			if ( WalletModel.IsFolderObjectType( aObject.ObjectType ) )
			{
				var aFolder = (WalletFolder) aObject;

				// Check move to self:
				if ( object.ReferenceEquals( aFolder, this ) )
					return false;

				// Check move to descendant:
				if ( _HaveAncestor( aFolder.OID ) )
					return false;

				// Check no-op:
				if ( aFolder.ParentOID == m_nOID )
					return false;

				aFolder.SetParentOID( m_nOID );
				m_aWallet.FlushFolders();
				return true;
			}

			// Regular object move case:
			if ( m_nObjectType == WalletObjectType.Folder )
				return false;

			WalletObject aSrcObject = (WalletObject) aObject;
			WalletFolder aSrcFolder = aSrcObject.Folder;

			// Check no-op:
			if ( object.ReferenceEquals( aSrcFolder, this ) )
				return true;

			// Check different folder type:
			if ( aSrcFolder.ObjectType != m_nObjectType )
				return false;

			// Check different schema type:
			if ( aSrcFolder.SchemaGUID != this.SchemaGUID )
				return false;

			// This is a regular object move:
			WalletObject aNewObject = OnCreateObject();
			int nColCount = Math.Min( aSrcObject.ColCount, aNewObject.ColCount );
			for ( int i=0; i<nColCount; i++ )
				aNewObject[ i ] = aSrcObject[ i ];
			this.Objects.InsertObject( aNewObject );
			aSrcFolder.Objects.InternalRemoveObject( aSrcObject.OID );

			// Save source folder table (dirty): 
			aSrcFolder.SaveTable();

			// Save Wallet.xfd:
			m_aWallet.FlushFolders();

			return true;
		}


		/// <summary>
		/// Returns whether the object can be copied to this folder.
		/// Folders can be copied anywhere but into themselves or their descendants,
		/// other objects only into folders of the same object type.
		/// </summary>
		public bool CanCopyHere( IWalletObject aObject )
		{
			// Do not allow to copy into meta folders:
			if ( WalletModel.IsMetaFolderOID( m_nOID, false ) )
				return false;

			if ( aObject.OID == WalletModel.ROOTFOLDEROID )
				return false;

			// Handle folder copy case:
			if ( WalletModel.IsFolderObjectType( aObject.ObjectType ) )
			{
				// Check copy to self:
				if ( object.ReferenceEquals( aObject, this ) )
					return false;

				// Check copy to descendant:
				if ( _HaveAncestor( aObject.OID ) )
					return false;

				return true;
			}

			if ( m_nObjectType == WalletObjectType.Folder )
				return false;

			// The object type must match:
			if ( ( (WalletObject) aObject ).Folder.ObjectType != m_nObjectType )
				return false;

			return true;
		}


		/// <summary>
		/// This method copies the wallet object provided into this folder.
		/// Returns the resulting copy of the object. Saves all changes to disk.
		/// </summary>
		public IWalletObject CopyHere( IWalletObject aObject )
		{
			// Do not allow to copy into meta folders:
			if ( WalletModel.IsMetaFolderOID( m_nOID, false ) )
				return null;

			if ( aObject.OID == WalletModel.ROOTFOLDEROID )
				return null;

			// Handle folder copy case:
			if ( WalletModel.IsFolderObjectType( aObject.ObjectType ) )
			{
				// Check copy to self:
				if ( object.ReferenceEquals( aObject, this ) )
					return null;

				// Check copy to descendant:
				if ( _HaveAncestor( aObject.OID ) )
					return null;

				// Copy all folders recursively:
				WalletFolder aFolderToCopy = (WalletFolder) aObject;
				var aNewFolderInfo = new WalletFolderInfo();
				aNewFolderInfo.Name = _CreateUniqueName( aFolderToCopy.Name );
				aNewFolderInfo.IconName = aFolderToCopy.IconName;
				aNewFolderInfo.ObjectType = aFolderToCopy.ObjectType;
				aNewFolderInfo.SchemaGUID = aFolderToCopy.SchemaGUID;
				aNewFolderInfo.ParentOID = m_nOID;
				WalletFolder aNewFolder = m_aFolders.Create( aNewFolderInfo );
				foreach ( WalletFolder aSubFolder in aFolderToCopy.GetAllSubFolders(false) )
					aNewFolder.CopyHere( aSubFolder );

				// Copy all objects:
				foreach ( WalletObject aObjectInFolder in aFolderToCopy.GetAllObjects( false ) )
					aNewFolder.CopyObjectHere( aObjectInFolder );

				aNewFolder.SaveTable();
				m_aWallet.FlushFolders();

				return aNewFolder;
			}

			if ( m_nObjectType == WalletObjectType.Folder )
				return null;

			// The object type must match:
			WalletObject aObjectToCopy = (WalletObject) aObject;
			if ( aObjectToCopy.Folder.ObjectType != m_nObjectType )
				return null;

			WalletObject aNewObject = CopyObjectHere( aObjectToCopy );
			if ( aNewObject != null )
				SaveTable();

			m_aWallet.FlushFolders();

			return aNewObject;
		}



		//--------
		// Search
		//--------

		/// <summary>
		/// This method searches for objects whose name matches the search pattern provided.
		/// If deep search is true, then subfolders are searched too.
		/// </summary>
		public WalletObject[] FindObjects( string sSearchPattern, bool fDeepSearch )
		{
			var aMatches = new ArrayList( 42 );

			// Force case insensitive search:
			sSearchPattern = sSearchPattern.ToLower();

			// Search all objects in this folder:
			if ( m_nObjectType != WalletObjectType.Folder && m_nObjectType != WalletObjectType.Links )
			{
				foreach ( WalletObject aObject in this.Objects )
				{
					if ( WalletModel.MatchSearchPattern( aObject.Name, sSearchPattern ) ||
						 WalletModel.MatchSearchPattern( aObject.Notes, sSearchPattern ) ||
						 aObject.OnMatchSearchPattern( sSearchPattern ) )
					{
						aMatches.Add( aObject );
					}
				}
			}

			// Search all objects in subfolders:
			if ( fDeepSearch )
			{
				WalletFolder[] aFolders = GetAllSubFolders( false );
				foreach ( WalletFolder aFolder in aFolders )
					aMatches.AddRange( aFolder.FindObjects( sSearchPattern, fDeepSearch ) );
			}

			// Create an array of Wallet Objects in weird MS way
			WalletObject[] aWalletMatches = (WalletObject[]) aMatches.ToArray( typeof( WalletObject ) );

			return aWalletMatches;
		}



		//--------------
		// IWalletObject
		//--------------

		public WalletObjectType ObjectType
		{
			get{ return m_nObjectType; }
		}


		public int OID
		{
			get{ return m_nOID; }
		}


		public int UpdateStamp
		{
			get { return 0; }
		}


		public string Name
		{
			get{ return m_sName; }
			set
			{
				if ( value != m_sName )
				{
					m_sName = value;
					_Save();
				}
			}
		}


		public string IconName
		{
			get{ return m_sIconName; }
			set
			{
				if ( value != m_sIconName )
				{
					m_sIconName = value;
					_Save();
				}
			}
		}


		public Icon Icon
		{
			get{ return m_aWallet.GetIcon( this ); }
		}


		public string Notes
		{
			get{ return null; }
			set{}
		}



		//---------------------
		// Exchange and backup
		//---------------------

		public void ExportHTML( TextWriter aWriter )
		{
			// Output folder name
			aWriter.Write( "<H2>" );
			aWriter.Write( "<a name=\"" );
			aWriter.Write( m_nOID );
			aWriter.Write( "\">" );
			if ( m_sName != null )
				aWriter.Write( m_sName );
			aWriter.Write( "</a>" );
			aWriter.Write( "</H2>" );

			// If this is the root folder, then no parent navigation link
			if ( m_nOID != WalletModel.ROOTFOLDEROID )
			{
				aWriter.Write( "<div class=\"parent\">" );
				aWriter.Write( "<a href=\"#" );
				aWriter.Write( m_nParentOID );
				aWriter.Write( "\">" );
				aWriter.Write( Txt.Get( "WalletFolder_Parent" ) );
				aWriter.Write( "</a>" );
				aWriter.Write( "</div>" );
			}


			// Output an list with regular folders and links
			WalletObject[] aObjects = GetAllObjects( true );
			WalletFolder[] aFolders = GetAllSubFolders( true );

			if ( aObjects.Length != 0 || aFolders.Length != 0 )
			{
				aWriter.Write( "<ul>" );

				foreach ( WalletObject aItem in aObjects )
				{
					aWriter.Write( "<li>" );
					aWriter.Write( "<a href=\"#" );
					aWriter.Write( aItem.OID );
					aWriter.Write( "\">" );
					if ( aItem.Name != null )
						aWriter.Write( aItem.Name );
					aWriter.Write( "</a>" );
					aWriter.Write( "</li>" );
				}

				foreach ( WalletFolder aSubFolder in aFolders )
				{
					if ( aSubFolder.OID == WalletModel.HISTORYFOLDEROID )
						continue;

					aWriter.Write( "<li>" );
					aWriter.Write( "<a href=\"#" );
					aWriter.Write( aSubFolder.OID );
					aWriter.Write( "\">" );
					if ( aSubFolder.Name != null )
						aWriter.Write( aSubFolder.Name );
					aWriter.Write( "</a>" );
					aWriter.Write( "</li>" );
				}

				aWriter.Write( "</ul>" );
			}

			// Output the contents of the objects
			foreach ( WalletObject aItem in aObjects )
			{
				aWriter.Write( "<H2>" );
				aWriter.Write( "<a name=\"" );
				aWriter.Write( aItem.OID );
				aWriter.Write( "\">" );
				if ( aItem.Name != null )
					aWriter.Write( aItem.Name );
				aWriter.Write( "</a>" );
				aWriter.Write( "</H2>" );

				aWriter.Write( "<div class=\"parent\">" );
				aWriter.Write( "<a href=\"#" );
				aWriter.Write( m_nOID );
				aWriter.Write( "\">" );
				aWriter.Write( Txt.Get( "WalletFolder_Parent" ) );
				aWriter.Write( "</a>" );
				aWriter.Write( "</div>" );


				aItem.ExportHTML( aWriter );
				
			}

			// Recurse down the folder hierarchy
			foreach ( WalletFolder aSubFolder in aFolders )
			{
				if ( aSubFolder.OID == WalletModel.HISTORYFOLDEROID )
					continue;

				aSubFolder.ExportHTML( aWriter );
			}

		}


		public Image GetPreviewImage()
		{
			return null;
		}

		public WalletPreviewItem[] GetPreviewItems()
		{
			return null;
		}

		protected virtual void OnInitTableSchema( Galvira.Csv.CsvTable aCsvTable )
		{
		}

		protected virtual string OnGetDefaultObjectName()
		{
			return Txt.Get( "WalletFolder_DefaultObjectName" );
		}

		protected virtual WalletObject OnCreateObject()
		{
			return null;
		}



		//----------
		// Internal
		//----------

		/// <summary>
		/// Returns the CSV table layout for the objects of this folder, or null if
		/// this folder holds no objects.
		/// </summary>
		internal Csv.CsvTable GetCsvTable()
		{
			if ( m_nObjectType == WalletObjectType.Folder )
				return null;
			if ( m_aCsvTable == null )
			{
				m_aCsvTable = new Galvira.Csv.CsvTable();

				// Core columns:
				m_aCsvTable.AddColumn( "OID" );
				m_aCsvTable.AddColumn( "UpdateStamp" );
				m_aCsvTable.AddColumn( "Name" );
				m_aCsvTable.AddColumn( "IconName" );
				m_aCsvTable.AddColumn( "Notes" );

				// Subclass columns:
				OnInitTableSchema( m_aCsvTable );
			}

			return m_aCsvTable;
		}


		/// <summary>
		/// Called when a new folder is constructed from the standard Folder.xfd file.
		/// Reads contents from the Wallet.
		/// </summary>
		protected virtual bool LoadTable()
		{
			if ( m_sTableGUID != null && m_sTableGUID != "" )
			{
				Stream aStream = m_aWallet.OpenRead( m_sTableGUID );
				if ( aStream == null )
					return false;
				try
				{
					LoadTable( aStream, false );
				} finally
				{
					aStream.Close();
				}
				return true;
			}
			return false;
		}


		/// <summary>
		/// Read folder contents from a stream.
		/// Only called from LoadTable (with Wallet _Content.xfd) and from the Wallet Manager
		/// with its own Demo_Content.xfd.
		/// </summary>
		internal void LoadTable( Stream aStream, bool bEnsureNewOID = false )
		{
			var aFile = new CsvFile();
			aFile.Asv = true;
			StreamReader aTextReader = new StreamReader( aStream, System.Text.Encoding.UTF8 );
			var aCsvReader = new CsvReader( aFile, aTextReader );

			for ( ; ; )
			{
				WalletObject aObject = OnCreateObject();
				if ( !aObject.ReadRecord( aCsvReader, bEnsureNewOID ) )
					break;
				Objects.InternalInsertObject( aObject );
			}
			aCsvReader.Close();
		}


		/// <summary>
		/// Writes the folder data to the Wallet.
		/// </summary>
		public virtual void SaveTable()
		{
			if ( m_sTableGUID != null && m_sTableGUID != "" )
			{
				Stream aStream = m_aWallet.OpenWrite( m_sTableGUID, true );
				try
				{
					SaveTable( aStream );
				} finally
				{
					aStream.Close();
				}
			}
		}


		/// <summary>
		/// Write folder contents to a stream.
		/// Only called from SaveTable (inside the Wallet) and from the WalletManager.
		/// </summary>
		internal void SaveTable( Stream aStream )
		{
			var aFile = new CsvFile();
			aFile.Asv = true;
			StreamWriter aTextWriter = new StreamWriter( aStream, System.Text.Encoding.UTF8 );
			var aCsvWriter = new CsvWriter( aFile, aTextWriter );

			foreach ( WalletObject aObject in Objects )
				aObject.WriteRecord( aCsvWriter );
			aCsvWriter.Flush();
			aCsvWriter.Close();
		}


		/// <summary>
		/// Deletes the folder data from the Wallet.
		/// </summary>
		internal void DeleteTable()
		{
			if ( m_sTableGUID != null && m_sTableGUID != "" )
				m_aWallet.Delete( m_sTableGUID );
		}


		/// <summary>
		/// Copies a single object to this folder.
		/// </summary>
		internal WalletObject CopyObjectHere( WalletObject aFromObject )
		{
			WalletObject aToObject = OnCreateObject();
			aToObject.Name = _CreateUniqueName( aFromObject.Name );
			aToObject.IconName = aFromObject.IconName;
			aToObject.Notes = aFromObject.Notes;
			if ( aToObject.OnCopyHere( aFromObject ) )
			{
				this.Objects.InternalInsertObject( aToObject );
				return aToObject;
			}
			return null;
		}


		internal void FillRecord( CsvRecord aFolderRecord )
		{
			aFolderRecord[ WALLETFOLDER_INDEX_FOLDEROID ] = m_nOID.ToString();
			aFolderRecord[ WALLETFOLDER_INDEX_PARENTFOLDEROID ] = m_nParentOID.ToString();
			aFolderRecord[ WALLETFOLDER_INDEX_NAME ] = m_sName;
			aFolderRecord[ WALLETFOLDER_INDEX_ICONNAME ] = m_sIconName;
			aFolderRecord[ WALLETFOLDER_INDEX_OBJECTTYPE ] = ( (int) m_nObjectType ).ToString();
			aFolderRecord[ WALLETFOLDER_INDEX_SCHEMAGUID ] = m_sSchemaGUID;
			aFolderRecord[ WALLETFOLDER_INDEX_TABLEGUID ] = m_sTableGUID;

		}


		/// <summary>
		/// Sets the Parent OID without saving.
		/// </summary>
		internal void SetParentOID( int nParentOID )
		{
			m_nParentOID = nParentOID;
			m_aFolders.SetDirty();
		}


		/// <summary>
		/// Sets the Schema guid without saving.
		/// </summary>
		internal void SetSchemaGUID( string sSchemaGUID )
		{
			m_sSchemaGUID = sSchemaGUID;
			m_aSchema = null;
			m_aCsvTable = null;
			m_aFolders.SetDirty();
		}


		/// <summary>
		/// Sets the Table guid without saving.
		/// </summary>
		internal void SetTableGUID( string sTableGUID )
		{
			m_sTableGUID = sTableGUID;
			m_aFolders.SetDirty();
		}


		/// <summary>
		/// Saves Folders.xfd.
		/// </summary>
		private void _Save()
		{
			if ( m_nOID != WalletModel.SEARCHFOLDEROID )
			{
				m_aFolders.SetDirty();
				m_aWallet.FlushFolders();
			}
		}


		/// <summary>
		/// Returns whether this folder has a specified folder as an ancestor.
		/// </summary>
		private bool _HaveAncestor( int nFolderOID )
		{
			if ( nFolderOID == m_nParentOID )
				return true;

			if ( m_nParentOID == WalletModel.INVALIDOID )
				return false;
			WalletFolder aFolder = GetParent();
			return aFolder != null && aFolder._HaveAncestor( nFolderOID );
		}


		/// <summary>
		/// Returns a name that is unique within this folder.
		/// </summary>
		private string _CreateUniqueName( string sBaseName )
		{
			string sName = sBaseName;
			int n = 1;
			while ( !_IsUniqueName( sName ) )
			{
				n++;
				sName = sBaseName + " " + n.ToString();
			}
			return sName;
		}


		private bool _IsUniqueName( string sName )
		{
			WalletFolder[] aSubFolders = m_aFolders.GetAllSubFolders( this.OID );
			foreach ( WalletFolder aSubFolder in aSubFolders )
			{
				if ( aSubFolder.Name == sName )
					return false;
			}
			WalletObjects aObjects = this.Objects;
			if ( aObjects != null )
			{
				foreach ( WalletObject aObject in aObjects )
				{
					if ( aObject.Name == sName )
						return false;
				}
			}
			return true;
		}


		public override string ToString()
		{
			return Name + " (" + OID.ToString() + ")";
		}

	} // WalletFolder



	//=====================
	// WalletFolderFactory
	//=====================

	internal class WalletFolderFactory
	{

		//-------
		// Init
		//-------


		/// <summary>
		/// Creates a new WalletFolder instance to represent the given Folder.
		/// Returns null if the folder type is unknown.
		/// </summary>
		internal static WalletFolder CreateFolder( Wallet aWallet, WalletFolderInfo aFolderInfo )
		{
			WalletFolder aFolder = null;
			switch ( aFolderInfo.ObjectType )
			{
				case WalletObjectType.Folder:
				{
					aFolder = new WalletFolder( aWallet, aFolderInfo );
					break;
				}

				case WalletObjectType.Table:
				{
					aFolder = new WalletRecordFolder( aWallet, aFolderInfo );
					break;
				}

				case WalletObjectType.TextNotes:
				{
					aFolder = new WalletNotesFolder( aWallet, aFolderInfo );
					break;
				}

				case WalletObjectType.Links:
				{
					aFolder = new WalletLinkFolder( aWallet, aFolderInfo );
					break;
				}

				default:
				{
					return null;
				}
			}

			return aFolder;
		}


		//------------
		// Exchange
		//------------


		/// <summary>
		/// Creates a new WalletFolder instance to represent the given Folder.
		/// Returns null if the folder type is unknown.
		/// </summary>
		internal static WalletFolder CreateFolder( Wallet aWallet, CsvRecord aFolderRecord )
		{
			WalletObjectType nObjectType = (WalletObjectType) Txt.TryParseInt32( aFolderRecord[ WalletFolder.WALLETFOLDER_INDEX_OBJECTTYPE ], 0 );

			bool bKeyWallet = ( aWallet is Quatetec.KeychainWallet );

			switch ( nObjectType )
			{
				case WalletObjectType.ROOT:
				case WalletObjectType.Folder:
				{
					if ( ! bKeyWallet )
						return new WalletFolder( aWallet, aFolderRecord );
					return new Quatetec.KeychainWalletFolder( aWallet, aFolderRecord );
				}

				case WalletObjectType.Table:
				{
					if ( !bKeyWallet )
						return new WalletRecordFolder( aWallet, aFolderRecord );
					return new Quatetec.KeychainWalletRecordFolder( aWallet, aFolderRecord );
				}

				case WalletObjectType.TextNotes:
				{
					return new WalletNotesFolder( aWallet, aFolderRecord );
				}

				case WalletObjectType.Links:
				{
					return new WalletLinkFolder( aWallet, aFolderRecord );
				}
			}
			return null;
		}


	} // WalletFolderFactory



	//================
	// WalletFolderInfo
	//================

	public class WalletFolderInfo
	{
		public string Name;
		public string IconName;
		public WalletObjectType ObjectType;
		public string SchemaGUID;
		public bool UserSchema;
		public int OID;
		public int ParentOID;


		public WalletFolderInfo()
		{
			OID = WalletModel.INVALIDOID;
			ParentOID = WalletModel.INVALIDOID;
		}


		public override string ToString()
		{
			string sName = Name;
			if ( sName == null || sName == "" )
				sName = Txt.Get( "WalletFolderInfo_Folder" );
			return sName;
		}


		/// <summary>
		/// Returns all folder defintions(-Infos) which are possible inside a given wallet,
		/// </summary>
		public static WalletFolderInfo[] GetAllFolderInfos( Wallet aWallet )
		{
			var aInfoList = new ArrayList();
			WalletFolderInfo aInfo = null;


			//------------------------
			// Standard Folder types:
			//------------------------

			aInfo = new WalletFolderInfo();
			aInfo.Name = Txt.Get( "WalletFolderInfo_Folder" );
			aInfo.IconName = null;
			aInfo.ObjectType = WalletObjectType.Folder;
			aInfo.SchemaGUID = null;
			aInfoList.Add( aInfo );


			aInfo = new WalletFolderInfo();
			aInfo.Name = Txt.Get( "WalletFolderInfo_TextNotes" );
			aInfo.IconName = null;
			aInfo.ObjectType = WalletObjectType.TextNotes;
			aInfo.SchemaGUID = null;
			aInfoList.Add( aInfo );


			aInfo = new WalletFolderInfo();
			aInfo.Name = Txt.Get( "WalletFolderInfo_Favorites" );
			aInfo.IconName = null;
			aInfo.ObjectType = WalletObjectType.Links;
			aInfo.SchemaGUID = null;
			aInfoList.Add( aInfo );


			//-----------------
			// Schema folders:
			//-----------------

			WalletSchema[] aSchemas = aWallet.GetAllSchemas();
			foreach ( WalletSchema aSchema in aSchemas )
				aInfoList.Add( aSchema.GetFolderInfo() );


			// Create an array in weird MS way
			return (WalletFolderInfo[]) aInfoList.ToArray( typeof( WalletFolderInfo ) );
		}

	} // WalletFolderInfo


} // Galvira.SubWallet.Model
