using System.Text;

using Galvira.Util;
using Xunit;

namespace Security.Tests
{
	public class UtilTests
	{
		[Fact]
		public void U1_JsonValue_ParsesAndPrints()
		{
			JsonValue aValue = JsonValue.Parse("{ \"name\": \"eBay\", \"tags\": [ 1, true, null ] }");

			Assert.Equal("eBay", aValue["name"].ValueAsString);
			Assert.Equal(3, aValue["tags"].ValueAsArray.Length);
			Assert.Equal("{ \"name\": \"eBay\", \"tags\": [ 1, true, null ] }", aValue.ToString());
		}

		[Fact]
		public void U2_Hash_IsRipemd160()
		{
			Hash aHash = new Hash();
			aHash.HashCore(Encoding.ASCII.GetBytes("abc"));

			Assert.Equal("8eb208f7e05d987a9b044a8e98c6b087f15a0bfc", System.BitConverter.ToString(aHash.HashFinal()).Replace("-", "").ToLower());
		}

		[Fact]
		public void U3_DropboxOAuth_ConnectsAndSignsPlainText()
		{
			DropboxOAuth aOAuth = new DropboxOAuth("app-key", "app-secret");

			Assert.Equal("https://www.dropbox.com/1/connect_login?k=app-key&s=942C7409", aOAuth.BuildDropboxConnectUrl());
			Assert.False(aOAuth.ProcessDropboxCallbackUrl("db-app-key://1/connect?oauth_token=tok"));
			Assert.True(aOAuth.ProcessDropboxCallbackUrl("db-app-key://1/connect?oauth_token=t%20k&oauth_token_secret=s%26c"));
			Assert.Equal(OAuthState.Authorized, aOAuth.State);

			UrlQueryParams vParams = new UrlQueryParams();
			aOAuth.Authenticate("POST", "https://api.dropbox.com/1/account/info", vParams);

			Assert.Equal("t k", vParams.GetValue("oauth_token"));
			Assert.Equal("PLAINTEXT", vParams.GetValue("oauth_signature_method"));
			Assert.Equal("app-secret&s%26c", vParams.GetValue("oauth_signature"));
			Assert.Contains("oauth_signature=app-secret%26s%2526c", vParams.ToString());
		}
	}
}
