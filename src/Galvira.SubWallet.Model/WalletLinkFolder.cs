using System;

using Galvira.Csv;

namespace Galvira.SubWallet.Model 
{

	/// <summary>
	/// A folder of links to other objects (favorites, history, search results, categories).
	/// </summary>
	public class WalletLinkFolder : WalletFolder
	{
		internal WalletLinkFolder( Wallet aWallet, WalletFolderInfo aFolderInfo ) : base( aWallet, aFolderInfo )
		{
		}


		internal WalletLinkFolder( Wallet aWallet, CsvRecord aFolderRecord ) : base( aWallet, aFolderRecord )
		{
		}


		protected override WalletObject OnCreateObject()
		{
			return new WalletLinkObject( this );
		}


		// A link has no name of its own: it shows its target's name.
		protected override string OnGetDefaultObjectName()
		{
			return null;
		}


		protected override void OnInitTableSchema( CsvTable aCsvTable )
		{
			aCsvTable.AddColumn( WalletLinkObject.COLNAME_TARGETOID );
			aCsvTable.AddColumn( WalletLinkObject.COLNAME_TARGETVISITSTAMP );
		}


		/// <summary>
		/// Returns a new link to the target, not inserted into this folder.
		/// </summary>
		public WalletObject LinkHere( WalletObject aTarget )
		{
			WalletLinkObject aLink = (WalletLinkObject) OnCreateObject();
			aLink.TargetOID = aTarget.OID;
			return aLink;
		}


		/// <summary>
		/// Drops the links whose target is gone.
		/// </summary>
		public void RemoveDeadLinks()
		{
			foreach ( WalletLinkObject aLink in GetAllLinks() )
			{
				if ( aLink.LinkTarget == null )
					Objects.InternalRemoveObject( aLink.OID );
			}
		}


		/// <summary>
		/// Returns the OID of the link whose target was visited least recently (of the same second, the older link).
		/// </summary>
		public int FindLeastRecentlyUsed()
		{
			WalletLinkObject aOldest = null;
			foreach ( WalletLinkObject aLink in GetAllLinks() )
			{
				if ( aOldest == null || aLink.TargetVisitStamp < aOldest.TargetVisitStamp ||
					 ( aLink.TargetVisitStamp == aOldest.TargetVisitStamp && aLink.OID < aOldest.OID ) )
					aOldest = aLink;
			}
			return aOldest == null ? WalletModel.INVALIDOID : aOldest.OID;
		}


		private WalletLinkObject[] GetAllLinks()
		{
			WalletLinkObject[] aLinks = new WalletLinkObject[ Objects.Count ];
			Objects.CopyTo( aLinks, 0 );
			return aLinks;
		}

	} // WalletLinkFolder

} // Galvira.SubWallet.Model
