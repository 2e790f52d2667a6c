/*
 * Represents a text note stored in a WalletNotesFolder; it only fixes the object type to TextNote
 * and adds no members.
 */
using Galvira.Util;

namespace Galvira.SubWallet.Model
{
	/////////////////////////////////////////////////////////////////////

	public class WalletNotesObject: WalletObject
	{
		internal WalletNotesObject(WalletNotesFolder aFolder): base(aFolder, WalletObjectType.TextNote)
		{
		}
	}

	/////////////////////////////////////////////////////////////////////
}
