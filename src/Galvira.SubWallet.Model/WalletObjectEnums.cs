/*
 * Assigns fixed numbers to wallet object kinds, leaving a gap between groups.
 */
namespace Galvira.SubWallet.Model
{
	public enum WalletObjectType
	{
		Unknown = 0,
		ROOT = 1,

		Folder = 2,
		Table = 3,
		Record = 4,

		TextNotes = 11,
		TextNote = 12,
		Links = 13,
		Link = 14,
	}
}
