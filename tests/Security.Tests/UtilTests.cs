using System;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Galvira.Util;
using Quatetec.Helper;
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
			Assert.Null(aValue["missing"]);

			JsonValue aList = new JsonValue(JsonType.Array);
			Assert.Null(aList[0]);
			Assert.Equal("[  ]", aList.ToString());

			JsonValue aObject = new JsonValue(JsonType.Object);
			aObject["say \"hi\""] = new JsonValue(JsonType.String, "C:\\Temp \"new\"\n");
			aObject["size"] = new JsonValue(JsonType.Number, 1.5);
			CultureInfo aCulture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				JsonValue aParsed = JsonValue.Parse(aObject.ToString());
				Assert.Equal("C:\\Temp \"new\"\n", aParsed["say \"hi\""].ValueAsString);
				Assert.Equal(1.5, aParsed["size"].ValueAsNumber);
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = aCulture;
			}
		}

		[Fact]
		public void WebHelper_QueryValues_KeepTheirEqualsSigns()
		{
			var vQuery = WebHelper.ParseQueryString("https://host/path?code=YWI=&note=a%20b&flag");
			Assert.Equal("YWI=", vQuery["code"]);
			Assert.Equal("a b", vQuery["note"]);
			Assert.Equal("", vQuery["flag"]);
			Assert.Equal("x=y", WebHelper.ParseQueryStringDictionary("?state=x=y")["state"]);
		}

		[Fact]
		public void U2_Hash_IsRipemd160()
		{
			Hash aHash = new Hash();
			aHash.HashCore(Encoding.ASCII.GetBytes("abc"));

			Assert.Equal("8eb208f7e05d987a9b044a8e98c6b087f15a0bfc", System.BitConverter.ToString(aHash.HashFinal()).Replace("-", "").ToLower());
		}

		[Fact]
		public void U3_OAuth_DropboxSignsPlainText_OthersSignHmacSha1()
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

			OAuth aHmacOAuth = new OAuth("ck", "cs&x", "", "", "", OAuthSignatureMethod.HMacSha1);
			aHmacOAuth.SetTokenSecret("tk&ts");
			vParams = new UrlQueryParams();
			vParams.Add("b", "2 3");
			aHmacOAuth.Authenticate("GET", "http://example.com/api", vParams);

			string sTimestamp = vParams.GetValue("oauth_timestamp");
			string sNonce = vParams.GetValue("oauth_nonce");
			Assert.InRange(long.Parse(sTimestamp), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 300, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300);
			Assert.NotEqual("TODO", sNonce);
			string sBase = "GET&http%3A%2F%2Fexample.com%2Fapi&b%3D2%25203%26oauth_consumer_key%3Dck%26oauth_nonce%3D" + sNonce +
				"%26oauth_signature_method%3DHMAC-SHA1%26oauth_timestamp%3D" + sTimestamp + "%26oauth_token%3Dtk";
			using (HMACSHA1 aHmac = new HMACSHA1(Encoding.ASCII.GetBytes("cs%26x&ts")))
				Assert.Equal(Convert.ToBase64String(aHmac.ComputeHash(Encoding.ASCII.GetBytes(sBase))), vParams.GetValue("oauth_signature"));

			UrlQueryParams vSecond = new UrlQueryParams();
			aHmacOAuth.Authenticate("GET", "http://example.com/api", vSecond);
			Assert.NotEqual(sNonce, vSecond.GetValue("oauth_nonce"));

			// The temporary credentials are asked for with the method they are signed with.
			string sServer = "http://127.0.0.1:" + TestCloud.FreePort() + "/";
			HttpListener aListener = new HttpListener();
			aListener.Prefixes.Add(sServer);
			aListener.Start();
			OAuth aRequesting = new OAuth("ck", "cs", sServer + "request_token", sServer + "authorize", sServer + "access_token", OAuthSignatureMethod.HMacSha1);
			ManualResetEvent aAnswered = new ManualResetEvent(false);
			aRequesting.Authorization += (sender, e) => aAnswered.Set();
			aRequesting.RequestTemporaryCredentials(null);
			HttpListenerContext aContext = aListener.GetContext();
			Assert.Equal("POST", aContext.Request.HttpMethod);
			byte[] vbAnswer = Encoding.ASCII.GetBytes("oauth_token=tt&oauth_token_secret=ts");
			aContext.Response.OutputStream.Write(vbAnswer, 0, vbAnswer.Length);
			aContext.Response.Close();
			Assert.True(aAnswered.WaitOne(TimeSpan.FromSeconds(10)));
			Assert.Equal(OAuthState.TemporaryCredentials, aRequesting.State);
			aListener.Stop();
		}
	}
}
