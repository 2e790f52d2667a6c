using System;

using Galvira.Csv;

namespace Galvira.SubWallet.Model 
{

	/// <summary>
	/// A folder of records; its table has a column for each field of its schema.
	/// </summary>
	public class WalletRecordFolder : WalletFolder
	{
		internal WalletRecordFolder( Wallet aWallet, WalletFolderInfo aFolderInfo ) : base( aWallet, aFolderInfo )
		{
		}


		internal WalletRecordFolder( Wallet aWallet, CsvRecord aFolderRecord ) : base( aWallet, aFolderRecord )
		{
		}


		protected override WalletObject OnCreateObject()
		{
			return new WalletRecordObject( this );
		}


		protected override void OnInitTableSchema( CsvTable aCsvTable )
		{
			WalletSchema aSchema = GetSchema();
			if ( aSchema == null )
				return;
			foreach ( WalletSchemaField aField in aSchema.Fields )
			{
				if ( aField.ColName != null && aField.ColName != "" )
					aCsvTable.AddColumn( aField.ColName );
			}
		}


		/// <summary>
		/// Moves the folder and its records to another schema, and saves the table.
		/// </summary>
		internal void InternalMigrate( WalletSchema aNewSchema )
		{
			WalletObject[] aObjects = GetAllObjects( false );
			SetSchemaGUID( aNewSchema.SchemaGUID );
			foreach ( WalletObject aObject in aObjects )
				aObject.MigrateRecord();
			SaveTable();
		}

	} // WalletRecordFolder

} // Galvira.SubWallet.Model
