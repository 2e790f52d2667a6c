/*
 * Adapts the generic OAuth base to Dropbox's v1 endpoints with plaintext signatures. The
 * constructor condenses the client secret into a 32-bit value taken from its SHA-1 hash, and both
 * connect URLs carry it as eight hex digits next to the client identifier.
 * ProcessDropboxCallbackUrl reads "oauth_token" and "oauth_token_secret" from a callback URL's
 * query and stores them as one escaped "token&secret" pair.
 */
using System;
using System.Text;

using Galvira.Crypto;


namespace Galvira.Util {
  /// <summary>
  /// A class for handling Dropbox API OAuth requests.
  /// </summary>
  public class DropboxOAuth : OAuth {


    //-- Fields ------------------------------

    private string m_sClientIdentifier;
    /// <summary>
    /// The last four bytes of the SHA-1 hash of the client secret, read big-endian.
    /// </summary>
    private uint m_nClientSecretHash;


    //-- Constructors ------------------------

    /// <summary>
    /// Initializes an DropboxOAuth class with the specified values.
    /// </summary>
    public DropboxOAuth(string sClientIdentifier, string sClientSecret)
      : base (sClientIdentifier, sClientSecret,
        "https://api.dropbox.com/1/oauth/request_token",
        "https://www.dropbox.com/1/oauth/authorize",
        "https://api.dropbox.com/1/oauth/access_token",
        OAuthSignatureMethod.PlainText) 
    {
        m_sClientIdentifier = sClientIdentifier;
        byte[] aKeyBytes = System.Text.UTF8Encoding.UTF8.GetBytes(sClientSecret);
        CrySHA1 sha1 = new CrySHA1();
        sha1.HashCore(aKeyBytes, 0, aKeyBytes.Length);
        byte[] sha1Hash = sha1.HashFinal();
        int len = sha1Hash.Length;
        // For example, hash bytes ending 0x12, 0x34, 0x56, 0x78 give 0x12345678. With "X8"
        // formatting this prints as "12345678"; a value of 0xAB would print as "000000AB".
        m_nClientSecretHash = ((uint)sha1Hash[len - 4] << 24) + ((uint)sha1Hash[len - 3] << 16) + ((uint)sha1Hash[len - 2] << 8) + (uint)sha1Hash[len - 1];
    }


    //-- Methods -----------------------------

    public string BuildDropboxConnectAppUrl() {
        return string.Format("dbapi-1://1/connect?k={0}&s={1:X8}", m_sClientIdentifier, m_nClientSecretHash);
    }

    public string BuildDropboxConnectUrl()
    {
        return string.Format("https://www.dropbox.com/1/connect_login?k={0}&s={1:X8}", m_sClientIdentifier, m_nClientSecretHash);
    }

    public bool ProcessDropboxCallbackUrl(string sUrl) {

        if (sUrl == null  ||  sUrl == "") {
            return false;
        }

        try {
            Uri aUrl = new Uri(sUrl);
            string sQuery = aUrl.Query;
            // Uri.Query includes the leading '?', which is stripped before the query is parsed
            // into parameters.
            if (sQuery != null  &&  sQuery != ""  &&  sQuery[0] == '?') {

                UrlQueryParams aParams = new UrlQueryParams(sQuery.Substring(1));
                string sToken = aParams.GetValue("oauth_token");
                string sSecret = aParams.GetValue("oauth_token_secret");
                // Both the token and the secret must be present and non-empty; otherwise the
                // method returns false and nothing is stored.
                if (sToken != null  &&  sToken != ""  &&  sSecret != null  &&  sSecret != "") {
                    SetDropboxTokenSecret(sToken, sSecret);
                    return true;
                }
            }
        } catch {

        }
        // A malformed URL throws inside the try and also ends here with false.
        return false;
    }

    /// <summary>
    /// Sets the log-in token and secret from the specified token and secret.
    /// </summary>
    public void SetDropboxTokenSecret(string sToken, string sSecret) {

        // encoded values - result of callback
        sToken = Uri.EscapeDataString(sToken);
        sSecret = Uri.EscapeDataString(sSecret);
        // Each part is escaped before joining, so an '&' inside a value cannot be mistaken for the
        // separator.
        SetTokenSecret(sToken + "&" + sSecret);
    }
  }
}
