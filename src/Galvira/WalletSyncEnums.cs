/*
 * Defines the cloud sync provider choice and a wallet's local-versus-remote sync status.
 */
namespace Galvira
{
	internal enum WalletSyncType
	{
		None,
		Dropbox
	}

	internal enum WalletSyncState
	{
		NoCloud,
		LocalOnly,
		InSync,
		RemoteOutdated,
		LocalOutdated,
		RemoteOnly,
		Unknown
	}
}
