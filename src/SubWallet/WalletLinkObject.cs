/*
 * Implements a wallet shortcut object that refers to another object by OID, stored as text in its
 * TargetOID column. The target is resolved lazily through the wallet and cached until TargetOID is
 * set again. Name, icon name, notes, preview and URL fall back to the target's values when the
 * link has none of its own. The displayed icon is the resolved icon with a shortcut overlay,
 * rebuilt only when the underlying icon object changes, and a visit stamp column records when the
 * link was last used.
 */
using System.Drawing;
using System.IO;
using Galvira.Util;

namespace Galvira.SubWallet.Model
{
	/////////////////////////////////////////////////////////////////////

	public class WalletLinkObject: WalletObject
	{
		/////////////////////////////////////////////////////////////////

		internal const string COLNAME_TARGETOID      = "TargetOID";
		internal const string COLNAME_TARGETVISITSTAMP = "TargetVisitStamp"; // When was the link target last accessed?

		private IWalletObject m_aLinkTarget;
		private Icon m_aTargetIcon;		// the icon that m_aIcon shows with the shortcut drawn on it
		private Icon m_aIcon;

		/////////////////////////////////////////////////////////////////

		public WalletLinkObject(WalletLinkFolder aFolder): base(aFolder, WalletObjectType.Link)
		{
		}

		/////////////////////////////////////////////////////////////////

		public int TargetOID
		{
			set
			{
				this[COLNAME_TARGETOID] = value.ToString();

				// Clearing the cached target forces LinkTarget to resolve the new OID on its next
				// read.
				m_aLinkTarget = null;
			}
			get
			{
				// A missing or non-numeric value reads as INVALIDOID.
				return Txt.TryParseInt32(this[COLNAME_TARGETOID], WalletModel.INVALIDOID);
			}
		}

		/////////////////////////////////////////////////////////////////

		public IWalletObject LinkTarget
		{
			get
			{
				if (m_aLinkTarget == null)
				{
					int nTargetOID = this.TargetOID;
					// With INVALIDOID, or when the wallet finds no object, the result stays null
					// and resolution is retried on the next access.
					if (nTargetOID != WalletModel.INVALIDOID)
					{
						m_aLinkTarget = Folder.Wallet.GetIObject(nTargetOID);
					}
				}

				return m_aLinkTarget;
			}
		}

		/////////////////////////////////////////////////////////////////

		public override string Name
		{
			get
			{
				// The link's own non-empty name wins; otherwise it takes the target's name, or an
				// empty string if there is no target.
				if (base.Name != null && base.Name != "")
				{
					return base.Name;
				}
				else if (this.LinkTarget != null)
				{
					return LinkTarget.Name;
				}
				return string.Empty;

			}
			set
			{
				base.Name = value;
			}
		}

		/////////////////////////////////////////////////////////////////

		public override string IconName
		{
			get
			{
				if (base.IconName != null && base.IconName != "")
				{
					return base.IconName;
				}

				string sIconName = string.Empty;
				if (this.LinkTarget != null)
				{
					sIconName = LinkTarget.IconName;
					if (sIconName == null || sIconName == "")
					{
						// A target without its own icon name contributes its type's default, so a
						// link to a table shows Table.ico. With no target the result is empty.
						sIconName = WalletIcons.GetDefaultIconName(LinkTarget.ObjectType);
					}
				}

				return sIconName;
			}
		}

		/////////////////////////////////////////////////////////////////

		public override Icon Icon
		{
			get
			{
				Icon aIcon = this.Folder.Wallet.GetIcon(this);
				// This is a reference comparison. When the wallet returns the same Icon object as
				// last time, the cached overlay is reused without redrawing.
				if (aIcon == m_aTargetIcon)
					return m_aIcon;

				Icon aShortcutIcon = WalletIcons.GetManifestIcon(WalletIcons.ICONNAME_SHORTCUT);

				Bitmap aBitmap = aIcon.ToBitmap();
				using (Graphics g = Graphics.FromImage(aBitmap))
				{
					// The shortcut resource is drawn at the top-left corner over a bitmap copy of
					// the base icon.
					g.DrawIcon(aShortcutIcon, 0, 0);
				}

				// GetHicon creates a native icon handle and FromHandle wraps it; the bitmap is not
				// needed after that.
				m_aIcon = Icon.FromHandle(aBitmap.GetHicon());
				aBitmap.Dispose();
				m_aTargetIcon = aIcon;

				return m_aIcon;
			}
		}

		/////////////////////////////////////////////////////////////////

		public override string Notes
		{
			get
			{
				if (base.Notes != null && base.Notes != "")
				{
					return base.Notes;
				}
				else if (LinkTarget != null)
				{
					return this.LinkTarget.Notes;
				}

				return string.Empty;
			}

			set
			{
				base.Notes = value;
			}
		}

		/////////////////////////////////////////////////////////////////

		public override void ExportHTML(TextWriter aWriter)
		{
			
		}

		/////////////////////////////////////////////////////////////////

		public override Image GetPreviewImage()
		{
			if (LinkTarget != null)
			{
				return LinkTarget.GetPreviewImage();
			}

			return null;
		}

		/////////////////////////////////////////////////////////////////

		public override WalletPreviewItem[] GetPreviewItems()
		{
			if (LinkTarget != null)
			{
				// Reading LinkTarget above fills m_aLinkTarget, which is why the field can be used
				// directly here.
				return m_aLinkTarget.GetPreviewItems();
			}

			return null;
		}

		/////////////////////////////////////////////////////////////////
		////
		/////////////////////////////////////////////////////////////////

		internal override void OnInitDefault()
		{
			// A new link starts with the current time as its visit stamp.
			Visit();
		}
	
		/////////////////////////////////////////////////////////////////

		internal override bool OnCopyHere(WalletObject aFromObject) //copy from FromObject
		{
			// The raw column values are copied through the base indexer, so the copy points at the
			// same target with the same visit stamp.
			base[COLNAME_TARGETOID] = aFromObject[COLNAME_TARGETOID];
			base[COLNAME_TARGETVISITSTAMP] = aFromObject[COLNAME_TARGETVISITSTAMP];
			return true;
		}

		/////////////////////////////////////////////////////////////////

		internal int TargetVisitStamp
		{
			get
			{
				// When was the link target last accessed?

				return Txt.TryParseInt32(this[COLNAME_TARGETVISITSTAMP], 0);
			}
		}

		/////////////////////////////////////////////////////////////////

		internal void Visit()
		{
			// Set when link target was last accessed

			int nTimeStamp = WalletModel.GenerateTimeStamp();

			// The stamp is written with SetValueWithoutSaving rather than through the indexer used
			// for TargetOID.
			this.SetValueWithoutSaving(COLNAME_TARGETVISITSTAMP, (nTimeStamp).ToString());
		}

		/////////////////////////////////////////////////////////////////
        /// get url of target object

		public override string URL
		{
			get
			{
				if (LinkTarget == null) return "";
				// A target that is not a WalletObject gives an empty URL, the same as a missing
				// target.
				if (!(m_aLinkTarget is WalletObject)) return "";
				return (m_aLinkTarget as WalletObject).URL;
			}
		}
	}

	/////////////////////////////////////////////////////////////////////
}
