/*
 * Lists the stages of an OAuth exchange, from temporary credentials through authorization to
 * disposal.
 */
namespace Galvira.Util
{
	public enum OAuthState
	{
		Null,
		RequestingTemporaryCredentials,
		TemporaryCredentials,
		RequestingToken,
		Authorized,
		Disposed
	}
}
