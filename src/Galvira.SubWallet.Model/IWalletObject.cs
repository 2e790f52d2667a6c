/*
 * Declares what every wallet item exposes: a type tag, an identifier, an update stamp, an editable
 * name, icon name and notes, plus HTML export and preview generation.
 */
using System.IO;
using Galvira.Util;
using System.Drawing;

namespace Galvira.SubWallet.Model
{
	#region IWalletObject

	/// <summary>
	/// Summary description for IWalletObject.
	/// </summary>
	public interface IWalletObject
	{
		#region Implementation

		void ExportHTML(TextWriter aWriter);

		Image GetPreviewImage();
		WalletPreviewItem[] GetPreviewItems();

		#endregion
		#region Properties

		WalletObjectType ObjectType { get; }

		int OID { get; }

		int UpdateStamp { get; }

		string Name { get; set; }

		string IconName { get; set; }

		System.Drawing.Icon Icon { get; }

		string Notes { get; set; }

		#endregion
	}

	#endregion
}
