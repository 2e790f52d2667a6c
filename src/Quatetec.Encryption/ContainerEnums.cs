/*
 * Result codes for container operations, with success at zero.
 */
namespace Quatetec.Encryption
{
	public enum ErrorCodes
	{
		RESULT_SUCCESS = 0x00,
		RESULT_ERROR,
		RESULT_FILE_NOT_FOUND,
		RESULT_PASSWORD_WRONG,
	}
}
