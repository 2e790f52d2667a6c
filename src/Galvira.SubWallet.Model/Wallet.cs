using System;
using System.IO;
using System.Drawing;
using System.Xml;
using System.Collections;
using System.Text;

using Galvira.SubFileSystem;


namespace Galvira.SubWallet.Model
{
	public class Wallet
	{
	#region Fields...
	
		protected WalletModel  m_aModel;
		SubFile                m_aSubFile;
		
		protected Hashtable    m_vaIcons;
		protected Hashtable    m_vaSchemas;
		
		protected WalletFolders  m_aFolders;
		
		protected WalletFolder      m_aRootFolder;
		WalletLinkFolder      m_aHistoryFolder;
		string                m_sHistoryFolderPath;
		WalletFolder          m_aCategoriesFolder;
		WalletLinkFolder      m_aSearchFolder;
		string                m_sLastSearchPattern;
		
		private const int     BUFSIZE = 0x10000;			// 64KB buffer size
		
		private const int     HISTORYFOLDER_CAPACITY = 20;

	#endregion
		
		
	#region Public Methods...
	#region Constructors & Factory

		/// <summary>
		/// Default constructor.
		/// </summary>
		public Wallet() {}

		/// <summary>
		/// Constructor.
		/// </summary>
		Wallet( WalletModel aModel, SubFile aSubFile )
		{
			m_aModel   = aModel;
			m_aSubFile = aSubFile;
			
			m_vaIcons   = new Hashtable();
			m_vaSchemas = new Hashtable();
			m_aFolders  = new WalletFolders( aModel, this );
		}

		/// <summary>
		/// Factory method for use by WalletModel.
		/// </summary>
		public static Wallet  CreateWallet( WalletModel aModel, SubFile aSubFile, string sName )
		{
			Wallet  aWallet = new Wallet( aModel, aSubFile );

			// Create the wallet's root folder.

			aWallet.m_aRootFolder = aWallet._CreateRootFolder( sName );
			
			// Write the wallet db to disk.
			
			aWallet.FlushFolders();
			
			return  aWallet;
		}
		
		/// <summary>
		/// Factory method for use by WalletModel.
		/// </summary>
		public static Wallet  OpenWallet( WalletModel aModel, SubFile aSubFile )
		{
			Wallet  aWallet = new Wallet( aModel, aSubFile );

			// Open the wallet's db.
			
			aWallet._LoadFolders();
			
			return  aWallet;
		}
		
	#endregion
	#region Properties
	
		public WalletModel  Model
		{
			get { return m_aModel; }
		}
		
		public SubFile  SubFile
		{
			get { return m_aSubFile; }
		}
		
		public WalletFolders  Folders
		{
			get { return m_aFolders; }
		}
		
		public WalletFolder  RootFolder
		{
			get { return m_aRootFolder; }
		}
		
		public WalletLinkFolder  HistoryFolder
		{
			get { return _ProcureHistoryFolder(); }
		}
		
		public WalletFolder  CategoriesFolder
		{
			get { return _ProcureCategoriesFolder(); }
		}
		
		public WalletLinkFolder  SearchFolder
		{
			get { if (m_aSearchFolder == null){ m_aSearchFolder = _CreateSearchFolder(); } ;  return m_aSearchFolder; }
		}
		
		public string  LastSearchPattern
		{
			get { return m_sLastSearchPattern; }
		}

	#endregion
	#region Locate By Object ID

		/// <summary>
		/// Create a predefined set of folders and links to get the user started.
		/// </summary>
		public void  CreateDefaultContent()
		{
			// Schema based folders.
			WalletFolderInfo  aFolderInfo;
		
			foreach (WalletSchema aSchema in m_aModel.Schemas)
			{
				if (aSchema.PresetName != null && aSchema.PresetName != "")
				{
					aFolderInfo = aSchema.GetFolderInfo();
					aFolderInfo.Name = aSchema.PresetName;
					aFolderInfo.ParentOID = WalletModel.ROOTFOLDEROID;
					
					m_aFolders.Create( aFolderInfo );
				}
			}

			// Misc. folders.
			
			aFolderInfo = new WalletFolderInfo();
			aFolderInfo.Name       = Galvira.Util.Txt.Get( "Wallet_TextNotes" );
			aFolderInfo.ObjectType = WalletObjectType.TextNotes;
			aFolderInfo.ParentOID  = WalletModel.ROOTFOLDEROID;
			
			m_aFolders.Create( aFolderInfo );

			// Write the wallet db to disk.
			
			FlushFolders();
		}
	
		/// <summary>
		/// Find the folder with the given object ID.
		/// </summary>
		public WalletFolder  GetFolder( int nOID )
		{
			if (nOID == WalletModel.INVALIDOID)  { return null; }
			
			switch (nOID)
			{
				case WalletModel.ROOTFOLDEROID       :  return m_aRootFolder;				
				case WalletModel.HISTORYFOLDEROID    :  return m_aHistoryFolder;				
				case WalletModel.CATEGORIESFOLDEROID :  return m_aCategoriesFolder;				
				case WalletModel.SEARCHFOLDEROID     :  return m_aSearchFolder;
				
				default :  return  m_aFolders.GetFolder( nOID );
			}
		}
		
		/// <summary>
		/// Find the object with the given OID. Returns null if not found.
		/// </summary>
		public WalletObject  GetObject( int nOID )
		{
			if (nOID == WalletModel.INVALIDOID)  { return null; }
			
			WalletObject  aObject;
			
			foreach (WalletFolder aFolder in m_aFolders)
			{
				WalletObjects  vObjects = aFolder.Objects;
				
				if (vObjects != null)
				{
					aObject = vObjects.GetObject( nOID );
					
					if (aObject != null){ return  aObject; }
				}
			}
			
			if (m_aSearchFolder != null)
			{
				aObject = m_aSearchFolder.Objects.GetObject( nOID );
				
				if (aObject != null){ return  aObject; }
			}

			return  null;
		}
		
		public IWalletObject  GetIObject( int nOID )
		{
			IWalletObject  aObject = null;
			
			foreach (WalletFolder aFolder in m_aFolders)
			{
				aObject = aFolder.GetIObject( nOID );
				
				if (aObject != null){ return  aObject; }
			}
			
			if (m_aSearchFolder != null)
			{
				aObject = m_aSearchFolder.GetIObject( nOID );
				
				if (aObject != null){ return  aObject; }
			}

			return  null;
		}

	#endregion
	#region Find By Name

		public WalletLinkFolder  Search( string sSearchPattern )
		{
			if (m_aSearchFolder == null)
			{
				m_aSearchFolder = _CreateSearchFolder();
			}
			else
			{ 
				m_aSearchFolder.DeleteAllObjects();
			}
			
			string  sSearchName = Galvira.Util.Txt.Get( "Wallet_SearchFolderName" );
			
			if (sSearchPattern != null && sSearchPattern != "")
			{
				sSearchName += " (" + sSearchPattern + ")";
			}
			
			m_aSearchFolder.Name = sSearchName;
			
			m_sLastSearchPattern = sSearchPattern;


			// Find all objects...
			
			if (sSearchPattern != null && sSearchPattern != "")
			{
				WalletObject[]  vObjects = m_aRootFolder.FindObjects( sSearchPattern, /*fRecursive*/true );
				
				foreach (WalletObject aObject in vObjects)
				{
					WalletLinkObject  aLinkObject = (WalletLinkObject) m_aSearchFolder.CreateObject();
					aLinkObject.TargetOID = aObject.OID;
					
					m_aSearchFolder.Objects.InsertObject( aLinkObject );
				}
			}
			
			return  m_aSearchFolder;
		}

	#endregion
	#region Visiting the History Folder

		/// <summary>
		/// Visit a wallet object, i.e. update it's visit count and time.
		/// </summary>
		public void  Visit( WalletObject aObject )
		{
			// Create the history folder if it doesn't exist yet...
			
			if (m_aHistoryFolder == null){ _ProcureHistoryFolder(); }

			if (m_aHistoryFolder == null){ return; }	// (the model keeps no history)

			
			// Find this object in the history folder...
			
			int  nTargetOID = aObject.OID;
			
			// Use the target OID on link objects...
			
		 	if (aObject.ObjectType == WalletObjectType.Link)
		 	{
		 		nTargetOID = ((WalletLinkObject) aObject).TargetOID;
		 	}

			WalletObject[]      aHistoryObjects = m_aHistoryFolder.GetAllObjects( false );
			WalletLinkObject  aHistoryObject  = null;
			
			foreach (WalletLinkObject  aHistoryLinkObject in aHistoryObjects)
			{
				if (aHistoryLinkObject.TargetOID == nTargetOID)
				{
					aHistoryObject = aHistoryLinkObject;
					
					aHistoryObject.Visit();
					
					break;
				}
			}
			
			// Not found...
			
			if (aHistoryObject == null)
			{
				aHistoryObject = (WalletLinkObject) m_aHistoryFolder.CreateObject();
				
				aHistoryObject.TargetOID = nTargetOID;
				
				m_aHistoryFolder.Objects.InternalInsertObject( aHistoryObject );
			}
			
			
			while (m_aHistoryFolder.Objects.Count > HISTORYFOLDER_CAPACITY)
			{
				// Purge the least recently used item to stay inside the capacity limit...
				
				int  nLeastRecentlyUsedOID = m_aHistoryFolder.FindLeastRecentlyUsed();
				
				m_aHistoryFolder.Objects.InternalRemoveObject( nLeastRecentlyUsedOID );
			}
			
			// Write the history to the app data folder.
			
			_SaveHistory();
		}
	
	#endregion
	#region Migrating Folders

		/// <summary>
		/// Migrate all folders of one schema into another.
		/// </summary>
		public void  MigrateFolders( WalletSchema aOldSchema, WalletSchema aNewSchema )
		{
			WalletRecordFolder[]  vFolders = m_aFolders.GetAllRecordFolders( aOldSchema.SchemaGUID );
			
			foreach (WalletRecordFolder aFolder in vFolders)
			{
				aFolder.InternalMigrate( aNewSchema );
			}
			
			// Write new schema.
			SaveSchema( aNewSchema );
			
			// Replace old schema internally...
			m_vaSchemas.Remove( aOldSchema.SchemaGUID );

			// Delete the old schema.
			Delete( aOldSchema.SchemaGUID );
		}
		
	#endregion
	#region Exporting & Importing

		/// <summary>
		/// Export as HTML.
		/// </summary>
		public void  ExportHTML( string sFileName, IWalletObject aRoot )
		{
			using (TextWriter aWriter = new StreamWriter( sFileName, /*fAppend*/false, Encoding.UTF8 ))
			{
				_WriteHTMLProlog( aWriter );
				
				aRoot.ExportHTML( aWriter );
				
				_WriteHTMLEpilog( aWriter );
				
				aWriter.Flush();
			}
		}
		
		/// <summary>
		/// Save an icon to this SubWallet's SubFile and add it to the cache.
		/// </summary>
		public void  SaveIcon( Icon aIcon, string sIconName )
		{
			// Save it in the stream...
			
			Stream  aExternalFile = OpenWrite( sIconName, /*fEncrypted*/false );

			try
			{
				aIcon.Save( aExternalFile );
				aExternalFile.Close();
			}
			catch { }

			// Add to the list...
			
			m_vaIcons[ sIconName ] = aIcon;
		}            
          
		/// <summary>
		/// Get a wallet object's stored icon.
		/// </summary>
		internal Icon  GetIcon( IWalletObject aWalletObject )
		{
			string  sIconName = aWalletObject.IconName;
			
			Icon  aIcon = null;
			
			if (sIconName != null && sIconName != "")
			{
				aIcon = LoadIcon( sIconName );
			}
			
			// Fetch generic icon if no icon found yet...
			
			if (aIcon == null)
			{
				aIcon = m_aModel.Icons.GetIcon( sIconName, aWalletObject.ObjectType );
			}
			
			return  aIcon;
		}

		/// <summary>
		/// Get a list of all icons referenced by this wallet.
		/// </summary>
		internal WalletIconInfoList  GetAllIcons()
		{
			WalletIconInfoList  vIcons = m_aModel.Icons.GetAllIcons( WalletObjectType.Unknown );	// Start out list with stock icons....
			
			foreach (WalletFolder aMetaFolder in m_aFolders)
			{
				_AddIcon( vIcons, aMetaFolder.IconName );

				WalletObjects  vObjects = aMetaFolder.Objects;
				
				if (vObjects != null)
				{
					foreach (WalletObject aObject in vObjects)
					{
						_AddIcon( vIcons, aObject.IconName );
					}
				}
			}
			
			return  vIcons;
		}
            
		/// <summary>
		/// Load an icon from the sub file into memory.
		/// </summary>
		internal Icon LoadIcon( string sIconName )
		{
			Icon  aIcon = null;
			
     		// Look it up in the cache...
     	
			aIcon = (Icon) m_vaIcons[ sIconName ];
			
			if (aIcon != null){ return  aIcon; }
			
			
			// Not cached yet -> load it...

			Stream  aExternalFile = OpenRead( sIconName );
			
			if (aExternalFile == null){ return null; }
			
			aIcon = WalletIcons.LoadIcon( aExternalFile );
			
			aExternalFile.Close();
			
			// Add to cache...
			
			if (aIcon != null)
			{
				m_vaIcons[ sIconName ] = aIcon;
			}
			
			return  aIcon;
		}

	#endregion
	#region Schemas
	
		/// <summary>
		/// Get a schema by GUID from the current file.
		/// </summary>
		public WalletSchema  GetSchema( string sSchemaGUID )
		{
			// Is it a stock schema?
			
			WalletSchema  aSchema = m_aModel.Schemas.GetSchema( sSchemaGUID );
			
			// If not, load it from the file...
			
			if (aSchema == null)
			{
				aSchema = _GetSchema( sSchemaGUID );
			}

			return  aSchema;
		}
				
		/// <summary>
		/// Returns all schemas used by this wallet.
		/// </summary>
		public WalletSchema[]  GetAllSchemas()
		{
			// Get the stock schemas...
			
			WalletSchema[]  vStockSchemas = m_aModel.Schemas.GetSchemas();

			// Load schemas...
			
			WalletSchema[]  vWalletSchemas = _GetAllSchemas();
			
			
			// Assemble result array...
			
			Hashtable  vSchemasByGUID = new Hashtable();
			
			for (int ii=0; ii < vWalletSchemas.Length; ii++)
			{
				WalletSchema  aWalletSchema = vWalletSchemas[ii];
	
				vSchemasByGUID[ aWalletSchema.SchemaGUID ] = aWalletSchema;
			}
			
			for (int ii=0; ii < vStockSchemas.Length; ii++)
			{
				WalletSchema  aStockSchema = vStockSchemas[ii];
	
				vSchemasByGUID[ aStockSchema.SchemaGUID ] = aStockSchema;
			}
			
			WalletSchema[]  vSchemas = new WalletSchema[ vSchemasByGUID.Count ];
			
			vSchemasByGUID.Values.CopyTo( vSchemas, 0 );
			
			// Sort by name...
			
			Array.Sort( vSchemas, 0, vSchemas.Length, new SchemaNameComparer() );
			
			return  vSchemas;
		}
		
		/// <summary>
		/// Save a schema to the subfile.
		/// </summary>
		internal void  SaveSchema( WalletSchema aSchema )
		{
			string  sSchemaGUID = aSchema.SchemaGUID;

			// Cache...
			
			m_vaSchemas[ sSchemaGUID ] = aSchema;

			// Write...
			
			Stream  aExternalFile = OpenWrite( sSchemaGUID, /*fEncrypted*/true );
				
			XmlTextWriter  aXmlWriter = new XmlTextWriter( aExternalFile, null );
			aSchema.WriteXml( aXmlWriter );
			aXmlWriter.Close();
			
			aExternalFile.Close();
		}
	#endregion
	#region Files
	
		/// <summary>
		/// Save a file to the subfile.
		/// </summary>
		internal void  SaveFile( string sInternalFileName, Stream aInput )
		{
			byte[]  vBuffer = new byte[ BUFSIZE ];

			using (Stream  aOutput = OpenWrite( sInternalFileName, /*fEncrypted*/true ))
			{
				while (true)
				{
					int  nBytesRead = aInput.Read( vBuffer, 0, vBuffer.Length );
					
					if (nBytesRead == 0) { break; }
					
					aOutput.Write( vBuffer, 0, nBytesRead );
				}
			}
		}
		
		/// <summary>
		/// Load a file from the subfile.
		/// </summary>
		internal void  LoadFile( string sInternalFileName, Stream aExternalFileStream )
		{
			byte[]  vBuffer = new byte[ BUFSIZE ];
			
			Stream  aInputStream = OpenRead( sInternalFileName );
			if (aInputStream == null) { return; }
			
			try
			{
				while (true)
				{
					int  nBytesRead = aInputStream.Read( vBuffer, 0, vBuffer.Length );
		
					if (nBytesRead == 0) { break; }
					
					aExternalFileStream.Write( vBuffer, 0, nBytesRead );
				}
			}
			catch { /* Just ignore...*/ }
			
			aInputStream.Close();
		}
		
		/// <summary>
		/// Duplicate a wallet file, keeping the encrypted flag intact.
		/// </summary>
		internal void  DuplicateFile( string sInputFile, string sOutputFile )
		{
			using (Stream aOutput = OpenWrite( sOutputFile, /*fEncrypted*/true ))
			{
				LoadFile( sInputFile, aOutput );
			}
		}
	
		/// <summary>
		/// Open existing wallet object stream for reading.
		/// Returns NULL if not found.
		/// </summary>
		internal Stream  OpenRead( string sStreamName )
		{
			SubDirEntry  aEntry = m_aSubFile.RootDir.GetEntry( sStreamName );
			
			if (aEntry == null) { return null; }
			
			return  aEntry.OpenRead();
		}
		
		/// <summary>
		/// Append or open existing wallet object stream for writing.
		/// If the stream is not empty, new content will be appended.
		/// If encrypted is true, the stream is encrypted. Note that this
		/// is only valid when the stream is created.
		/// </summary>
		internal Stream  OpenWrite( string sStreamName, bool fEncrypted )
		{
			SubDirEntry  aEntry = m_aSubFile.RootDir.GetEntry( sStreamName );
			
			if (aEntry == null)
			{
				SubDirEntryFlags  nFlags = fEncrypted ? SubDirEntryFlags.Encrypted : 0;
				
				// Create if it doesn't exist yet...
				
				aEntry = m_aSubFile.RootDir.CreateEntry( sStreamName, nFlags );
			}
			
			return  aEntry.OpenWrite();
		}
		
		/// <summary>
		/// Delete a wallet object's stream. Throws an exception if not found.
		/// </summary>
		internal void  Delete( string sStreamName )
		{
			m_aSubFile.RootDir.DeleteEntry( sStreamName );
		}

	#endregion
	#region Writing Folders
		
		/// <summary>
		/// Write out the wallet folders.
		/// </summary>
		internal void  FlushFolders()
		{
			if (m_aFolders.IsDirty)
			{
				_SaveFolders();
			}
		}
		
	#endregion
	#endregion
	#region Internal Methods...
	
		/// <summary>
		/// Create the wallet's root folder.
		/// </summary>
		WalletFolder  _CreateRootFolder( string sName )
		{
			WalletFolderInfo  aFolderInfo = new WalletFolderInfo();
			
			aFolderInfo.Name       = sName;
			aFolderInfo.IconName   = "Wallet.ico";
			aFolderInfo.ObjectType = WalletObjectType.Folder;
			
			// Reserved settings. Don't change...
			
			aFolderInfo.OID      =  WalletModel.ROOTFOLDEROID;
			aFolderInfo.ParentOID = WalletModel.INVALIDOID;

			
			return  m_aFolders.Create( aFolderInfo );
		}

		/// <summary>
		/// Create the special search folder.
		/// </summary>
		WalletLinkFolder  _CreateSearchFolder()
		{
			WalletFolderInfo  aFolderInfo = new WalletFolderInfo();
			
			aFolderInfo.Name       = Galvira.Util.Txt.Get( "Wallet_SearchFolderName" );
			aFolderInfo.IconName   = "Search.ico";
			aFolderInfo.ObjectType = WalletObjectType.Links;
			
			// Reserved settings... Don't change...
			
			aFolderInfo.OID      =  WalletModel.SEARCHFOLDEROID;
			aFolderInfo.ParentOID = WalletModel.INVALIDOID;
			
			WalletLinkFolder  aFolder = new WalletLinkFolder( this, aFolderInfo );

			return  aFolder;
		}

		/// <summary>
		/// Create the special history folder if it doesn't exist yet.
		/// </summary>
		WalletLinkFolder  _ProcureHistoryFolder()
		{
			if ( m_aHistoryFolder == null && m_aModel.HistoryFolderPath != null )
			{
				WalletFolderInfo  aFolderInfo = new WalletFolderInfo();
			
				aFolderInfo.Name       = Galvira.Util.Txt.Get( "Wallet_HistoryFolderName" );
				aFolderInfo.IconName   = "History.ico";
				aFolderInfo.ObjectType = WalletObjectType.Links;
			
				// Reserved settings... Don't change...
			
				aFolderInfo.OID      =  WalletModel.HISTORYFOLDEROID;
				aFolderInfo.ParentOID = WalletModel.INVALIDOID;
			
				m_aHistoryFolder = new WalletLinkFolder( this, aFolderInfo );

				// Load history from it's own file in the user's app data folder...

				if (m_aSubFile != null)
				{
					m_sHistoryFolderPath = Path.Combine( m_aModel.HistoryFolderPath, m_aSubFile.FileGuid + ".history" );

					_LoadHistory();
				}
				else
				{ 
					m_sHistoryFolderPath = Path.Combine( m_aModel.HistoryFolderPath, ((Quatetec.KeychainWallet) this).Keychain.Name + ".history" );
					
					_LoadHistory();
				}
			}
			
			return  m_aHistoryFolder;
		}

		/// <summary>
		/// Create the special categories folder if it doesn't exist yet.
		/// </summary>
		WalletFolder  _ProcureCategoriesFolder()
		{
			if (m_aCategoriesFolder == null)
			{
				WalletFolderInfo  aFolderInfo = new WalletFolderInfo();
			
				aFolderInfo.Name       = Galvira.Util.Txt.Get( "Wallet_CategoriesFolderName" );
				aFolderInfo.IconName   = "Categories.ico";
				aFolderInfo.ObjectType = WalletObjectType.Links;
			
				// Reserved settings... Don't change...
			
				aFolderInfo.OID      =  WalletModel.CATEGORIESFOLDEROID;
				aFolderInfo.ParentOID = WalletModel.INVALIDOID;
			
				m_aCategoriesFolder = new WalletLinkFolder( this, aFolderInfo );
			}
			
			// Re-create the category folders from link objects in the wallet's root folder.
			
			if (m_aSubFile == null)   // (Only used from Quatetec.KeychainWallet...)
			{ 
				((Quatetec.KeychainWallet) this).LoadCategories();
			}
			
			return  m_aCategoriesFolder;
		}

		
		void  _LoadFolders()
		{
			Stream  aExternalFile = OpenRead( "_Folders" );
			
			if (aExternalFile == null) { return; }
			
			try
			{
				// Read the folder db...
				
				m_aFolders.Read( aExternalFile );
			}
			catch (Exception ex) { throw new InvalidDataException( "The wallet's folders cannot be read.", ex ); }
			finally
			{
				aExternalFile.Close();
			}
			
			m_aRootFolder = m_aFolders.GetFolder( WalletModel.ROOTFOLDEROID );
			
			
			// Always ensure essential folders and objects exist...
			
			if (m_aRootFolder == null)
			{
				m_aRootFolder = _CreateRootFolder( Galvira.Util.Txt.Get( "Wallet_RootFolderName" ) );
			}
			
			// Get rid of history folders in the wallet files...
			
			WalletFolder  aLegacyHistoryFolder = m_aFolders.GetFolder( WalletModel.HISTORYFOLDEROID );
			
			if (aLegacyHistoryFolder != null)
			{
				m_aFolders.Delete( aLegacyHistoryFolder );
			}
		}
		
		void  _SaveFolders()
		{
			// Write the folders...
			
			Stream  aFolderStream = OpenWrite( "_Folders", /*encrypted*/true );
			
			try
			{
				m_aFolders.Write( aFolderStream );
			}
			finally
			{
				aFolderStream.Close();
			}
		}

		/// <summary>
		/// Load history table from the history file.
		/// </summary>
		void  _LoadHistory()
		{
			try
			{
				if (File.Exists( m_sHistoryFolderPath ))
				{
				  using (Stream aStream = File.OpenRead( m_sHistoryFolderPath ))
				  {
            // Load it w/ integrity check...
  
            m_aHistoryFolder.LoadTable( aStream, /*bEnsureNewOID*/true );
				  }
				}
			}
			catch (Exception) { /* Just ignore any load errors...!? */ }
		}

		/// <summary>
		/// Save history table to the history file.
		/// </summary>
		void  _SaveHistory()
		{
			try
			{
			  using (Stream aStream = File.Create( m_sHistoryFolderPath ))
			  {
          m_aHistoryFolder.SaveTable( aStream );
			  }
			}
			catch (Exception) { /* Just ignore any save errors...!? */ }
		}

		/// <summary>
		/// Add icon to dynamic icon list if not already there...
		/// </summary>
		void  _AddIcon( WalletIconInfoList vIcons, string sIconName )
		{
			if (sIconName != null && sIconName != "" && !vIcons.Contains( sIconName ))
			{
				Icon  aIcon = LoadIcon( sIconName );
				
				if (aIcon != null)
				{
					WalletIconInfo  aInfo = new WalletIconInfo( sIconName );
					aInfo.Icon = aIcon;
					
					vIcons.Add( aInfo );					
				}
			}
		}
        
		/// <summary>
		/// Get a list of all schemas.
		/// </summary>
		WalletSchema[]  _GetAllSchemas()
		{
			// Load those that aren't loaded yet...
			
			foreach (WalletFolder aFolder in m_aFolders)
			{
				string  sSchemaGUID = aFolder.SchemaGUID;
				
				if (sSchemaGUID != null && sSchemaGUID != "")
				{
					_GetSchema( sSchemaGUID );
				}
			}
			
			// Get the lot...
			
			WalletSchema[]  vSchemas = new WalletSchema[ m_vaSchemas.Count ];
			m_vaSchemas.Values.CopyTo( vSchemas, 0 );
			
			return  vSchemas;
		}

		/// <summary>
		/// Get a schema by GUID from the current file.
		/// </summary>
		WalletSchema  _GetSchema( string sSchemaGUID )
		{
			// Cached?
			
			WalletSchema  aSchema = (WalletSchema) m_vaSchemas[ sSchemaGUID ];

			
			// Not cached -> load it...
			
			if (aSchema == null)
			{
				aSchema = _LoadSchema( sSchemaGUID );
				
				if (aSchema != null)
				{
					m_vaSchemas[ sSchemaGUID ] = aSchema;
				}
			}
			
			return  aSchema;
		}
		
		/// <summary>
		/// Read a schema from the sub file.
		/// </summary>
		WalletSchema  _LoadSchema( string sSchemaGUID )
		{
			Stream  aExternalFile = OpenRead( sSchemaGUID );
			
			if (aExternalFile == null) { return null; }
			
			XmlTextReader   aXmlReader = new XmlTextReader( aExternalFile );
			aXmlReader.XmlResolver = null;
			
			WalletSchema  aSchema = new WalletSchema();

			try
			{
				aSchema.ReadXml( aXmlReader );
			}
			catch (Exception)
			{
				aSchema = null;
			}
			
			aXmlReader.Close();
			
			aExternalFile.Close();
			
			return  aSchema;
		}
		
		void  _WriteHTMLProlog( TextWriter aWriter )
		{
			aWriter.Write( @"<!DOCTYPE HTML PUBLIC ""-//W3C//DTD HTML 4.01 Transitional//EN"" ""http://www.w3.org/TR/html4/loose.dtd"">" );

			aWriter.Write( "<html><head>" );

			aWriter.Write( "<title>" );
			aWriter.Write(   m_aRootFolder.Name );
			aWriter.Write( "</title>" );
			
			aWriter.Write( "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">" ); 

			// Stylesheet...

			aWriter.Write( "<style type=\"text/css\">" );
			
			aWriter.Write( "body" );
			aWriter.Write( "{" );
			aWriter.Write(   "color: #404040;" );
			aWriter.Write(   "background: #FFFFFF;" );
			aWriter.Write(   "font-family: \"Trebuchet MS\", \"Tahoma\", \"Arial\", \"Helvetica\";" );
			aWriter.Write(   "font-size: small;" );
			aWriter.Write(   "margin-left: 16px;" );
			aWriter.Write(   "margin-top: 16px;" );
			aWriter.Write(   "margin-right: 16px;" );
			aWriter.Write(   "margin-bottom: 16px;" );
			aWriter.Write( "}" );

			aWriter.Write( "h1" );
			aWriter.Write( "{" );
			aWriter.Write(   "font-size: large;" );
			aWriter.Write(   "font-weight: bold;" );
			aWriter.Write(   "margin-top: 18pt;" );
			aWriter.Write(   "margin-bottom: 2pt;" );
			aWriter.Write( "}" );
			
			aWriter.Write( "h2" );
			aWriter.Write( "{" );
			aWriter.Write(   "background: #E6ECF2;" );
			aWriter.Write(   "font-size: medium;" );
			aWriter.Write(   "font-weight: bold;" );
			aWriter.Write(   "margin-top: 18pt;" );
			aWriter.Write(   "margin-bottom: 0pt;" );
			aWriter.Write(   "padding-left: 6pt;" );
			aWriter.Write(   "padding-right: 6pt;" );
			aWriter.Write(   "padding-top: 2pt;" );
			aWriter.Write(   "padding-bottom: 2pt;" );
			aWriter.Write( "}" );

			aWriter.Write( "a:link" );
			aWriter.Write( "{" );
			aWriter.Write(   "color: #404040;" );
			aWriter.Write(   "text-decoration: none;" );
			aWriter.Write( "}" );
			
			aWriter.Write( "a:hover" );
			aWriter.Write( "{" );
			aWriter.Write(   "color: #2968A8;" );
			aWriter.Write(   "text-decoration: underline;" );
			aWriter.Write( "}" );
			
			aWriter.Write( "a:visited" );
			aWriter.Write( "{" );
			aWriter.Write(   "color: #404040;" );
			aWriter.Write(   "text-decoration: none;" );
			aWriter.Write( "}" );

			aWriter.Write( "ul" );
			aWriter.Write( "{" );
			aWriter.Write(   "margin-top: 6pt;" );
			aWriter.Write(   "margin-bottom: 0pt;" );
			aWriter.Write(   "margin-left: 6pt;" );
			aWriter.Write(   "margin-right: 6pt;" );
			aWriter.Write(   "padding-left: 6pt;" );
			aWriter.Write(   "list-style-type: none;" );
			aWriter.Write( "}" );
			
			aWriter.Write( "li" );
			aWriter.Write( "{" );
			aWriter.Write(   "color: #000000;" );
			aWriter.Write(   "font-weight: bold;" );
			aWriter.Write( "}" );

			aWriter.Write( "table" );
			aWriter.Write( "{" );
			aWriter.Write(   "margin-top: 6pt;" );
			aWriter.Write(   "margin-bottom: 0pt;" );
			aWriter.Write(   "margin-left: 12pt;" );
			aWriter.Write(   "margin-right: 12pt;" );
			aWriter.Write(   "padding: 6pt;" );
			aWriter.Write(   "border: 1px solid #E0E0E0;" );
			aWriter.Write( "}" );
			
			aWriter.Write( "th" );
			aWriter.Write( "{" );
			aWriter.Write(   "font-weight: normal;" );
			aWriter.Write(   "text-align: left;" );
			aWriter.Write(   "padding-left: 6pt;" );
			aWriter.Write(   "padding-right: 6pt;" );
			aWriter.Write( "}" );
			
			aWriter.Write( "td" );
			aWriter.Write( "{" );
			aWriter.Write(   "color: #000000;" );
			aWriter.Write(   "font-weight: bold;" );
			aWriter.Write(   "text-align: left;" );
			aWriter.Write(   "padding-left: 6pt;" );
			aWriter.Write(   "padding-right: 6pt;" );
			aWriter.Write(   "vertical-align: top;" );
			aWriter.Write( "}" );
			
			aWriter.Write( "td.password" );
			aWriter.Write( "{" );
			aWriter.Write(   "color: #800000;" );
			aWriter.Write( "}" );

			aWriter.Write( "@media screen" );
			aWriter.Write( "{" );
			aWriter.Write( ".parent" );
			aWriter.Write( "{" );
			aWriter.Write(   "font-size: x-small;" );
			aWriter.Write(   "font-weight: normal;" );
			aWriter.Write(   "margin-top: 0pt;" );
			aWriter.Write(   "margin-bottom: 0pt;" );
			aWriter.Write( "}" );
			aWriter.Write( "}" );
			
			aWriter.Write( "@media print" );
			aWriter.Write( "{" );
			aWriter.Write( ".parent" );
			aWriter.Write( "{" );
			aWriter.Write(   "display: none;" );
			aWriter.Write( "}" );
			aWriter.Write( "}" );

			aWriter.Write( ".sub" );
			aWriter.Write( "{" );
			aWriter.Write(   "font-size: x-small;" );
			aWriter.Write(   "font-weight: normal;" );
			aWriter.Write(   "margin-top: 0pt;" );
			aWriter.Write(   "margin-bottom: 0pt;" );
			aWriter.Write( "}" );

			aWriter.Write( ".notes" );
			aWriter.Write( "{" );
			aWriter.Write(   "background: #FDFFE1;" );
			aWriter.Write(   "font-weight: normal;" );
			aWriter.Write(   "margin-top: 6pt;" );
			aWriter.Write(   "margin-bottom: 0pt;" );
			aWriter.Write(   "margin-left: 12pt;" );
			aWriter.Write(   "margin-right: 12pt;" );
			aWriter.Write(   "padding: 6pt;" );
			aWriter.Write(   "border: 1px solid #E9EBC9;" );
			aWriter.Write( "}" );

			aWriter.Write( "</style>" );
			
			aWriter.Write( "</head>" );
			
			aWriter.Write( "<body>" );

			aWriter.Write( "<H1>" );
			aWriter.Write(   m_aRootFolder.Name );
			aWriter.Write( "</H1>" );

			aWriter.Write( "<div class=\"sub\">" );
			aWriter.Write(   "Wallet: " + m_aSubFile.Filename );
			aWriter.Write( "</div>" );
			
			aWriter.Write( "<div class=\"sub\">" );
			aWriter.Write(   DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() );
			aWriter.Write( "</div>" );
		}
		
		void  _WriteHTMLEpilog( TextWriter aWriter )
		{
			aWriter.Write( "</body>" );
			aWriter.Write( "</html>" );
		}

	#endregion
	#region Private Nested Classes...
		
		class SchemaNameComparer : IComparer
		{
			int IComparer.Compare(object x, object y)
			{
				WalletSchema  aSchema1 = (WalletSchema) x;
				WalletSchema  aSchema2 = (WalletSchema) y;
				
				return  aSchema1.Name.CompareTo( aSchema2.Name );
			}
		}
		
	#endregion
	}
}
