namespace Galvira.Util
{
	/// <summary>
	/// One of three supported signature methods as listed: http://oauth.net/core/1.0/#signing_process
	/// </summary>
	public enum OAuthSignatureMethod
	{
		// Supported: HMAC-SHA1
		PlainText,
		/// <summary>
		/// Implicit values: PlainText 0, HMacSha1 1, RsaSha1 2.
		/// </summary>
		HMacSha1,

		// Not Supported: RSA-SHA1
		RsaSha1
	}
}
