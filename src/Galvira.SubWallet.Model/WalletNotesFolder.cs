using System;

using Galvira.Csv;

namespace Galvira.SubWallet.Model 
{

	/// <summary>
	/// A folder of text notes.
	/// </summary>
	public class WalletNotesFolder : WalletFolder
	{
		internal WalletNotesFolder( Wallet aWallet, WalletFolderInfo aFolderInfo ) : base( aWallet, aFolderInfo )
		{
		}


		internal WalletNotesFolder( Wallet aWallet, CsvRecord aFolderRecord ) : base( aWallet, aFolderRecord )
		{
		}


		protected override WalletObject OnCreateObject()
		{
			return new WalletNotesObject( this );
		}

	} // WalletNotesFolder

} // Galvira.SubWallet.Model
