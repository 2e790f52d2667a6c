using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace Galvira.Util
{
	// OAuth
	//
	// This is an implementation of the 3-Legged OAuth web authentication protocol, see RFC 5849.
	//
	// Essentially the OAuth protocol can be represented by this sequence:
	//
	//  1) HTTP POST request for temporary credentials
	//     (signed with client credentials)
	//  2) HTTP POST response - temporary credentials
	//
	//  3) Launch the resource owner's web browser to visit the authorization endpoint
	//     (supply the credentials returned in step 2)
	//  4) Wait for the owner to grant or deny authorization
	//  5) Redirect to the callback endpoint
	//
	//  6) Extract the PIN from callback page's title element (or a similar visual flow)
	//
	//  7) HTTP POST request for access token
	//     (supply the verifier [the PIN], signed with client+temporary credentials)
	//  8) HTTP POST response - access token
	//     (may be marked as expired by the server)
	//
	//  --- ACCESS TOKEN IS AVAILABLE ---
	//
	//  The application may now make API requests to the server.
	//  If a reply signals a rejected access token:
	//      DeleteTokenSecret() and attempt reauthorization.
	//
	public class OAuth : IDisposable
	{
		#region Generic Events

		public event AsyncCompletedEventHandler Authorization;

		protected virtual void OnAuthorization( AsyncCompletedEventArgs e )
		{
			if ( Authorization != null )
				Authorization( this, e );
		}

		public event AsyncCompletedEventHandler Authorized;

		protected virtual void OnAuthorized( AsyncCompletedEventArgs e )
		{
			if ( Authorized != null )
				Authorized( this, e );
		}

		public event EventHandler StateChanged;

		protected virtual void OnStateChanged( EventArgs e )
		{
			if ( StateChanged != null )
				StateChanged( this, e );
		}

		#endregion

		public OAuth( string sClientIdentifier, string sClientSecret, string sTempCredReqEndPoint, string sResOwnerAuthEndPoint, string sTokenReqEndPoint, OAuthSignatureMethod nSignatureMethod )
		{
			m_sClientIdentifier = sClientIdentifier;
			m_sClientSecret = sClientSecret;
			m_sTempCredReqEndPoint = sTempCredReqEndPoint;
			m_sResOwnerAuthEndPoint = sResOwnerAuthEndPoint;
			m_sTokenReqEndPoint = sTokenReqEndPoint;
			m_nSignatureMethod = nSignatureMethod;

			m_aWebClient = new System.Net.WebClient();
			m_aWebClient.UploadStringCompleted += new System.Net.UploadStringCompletedEventHandler( WebClient_UploadStringCompleted );
		}

		public void Dispose()
		{
			if ( m_nState != OAuthState.Disposed )
			{
				m_sClientIdentifier = null;
				m_sClientSecret = null;
				m_sTempCredReqEndPoint = null;
				m_sResOwnerAuthEndPoint = null;
				m_sTokenReqEndPoint = null;

				m_aWebClient.Dispose();
				m_aWebClient = null;

				m_nState = OAuthState.Disposed;
				m_sCredToken = null;
				m_sCredSecret = null;
				m_sCallbackUri = null;
			}
		}

		public OAuthState State
		{
			get { return m_nState; }
		}

		public void SetTokenSecret( string sTokenSecret )
		{
			if ( sTokenSecret == null )
				throw new ArgumentNullException();

			string[] vTokenSecret = sTokenSecret.Split( '&' );
			if ( ( vTokenSecret == null ) || ( vTokenSecret.Length != 2 ) )
				throw new ArgumentException();

			m_sCredToken = Uri.UnescapeDataString( vTokenSecret[ 0 ] );
			m_sCredSecret = Uri.UnescapeDataString( vTokenSecret[ 1 ] );

			_SetState( OAuthState.Authorized );
		}

		public string GetTokenSecret()
		{
			if ( m_nState != OAuthState.Authorized )
				return null;

			string sToken = Uri.EscapeDataString( m_sCredToken );
			string sSecret = Uri.EscapeDataString( m_sCredSecret );
			return sToken + "&" + sSecret;
		}

		public void DeleteTokenSecret()
		{
			m_sCredToken = null;
			m_sCredSecret = null;
			m_sCallbackUri = null;

			_SetState( OAuthState.Null );
		}

		public virtual void RequestTemporaryCredentials( string sCallbackUri )
		{
			m_sCallbackUri = sCallbackUri;

			m_sCredToken = null;
			m_sCredSecret = null;

			// 1))  Build a request URI for obtaining temporary credentials,
			//      and attach an authentication header.
			//
			UrlQueryParams sqp = new UrlQueryParams();
			Authenticate( "POST", m_sTempCredReqEndPoint, sqp );
			UriBuilder uri = new UriBuilder( m_sTempCredReqEndPoint );
			uri.Query = sqp.ToString();

			// 2))  Issue the HTTP POST request and wait for a response.
			//
			_SetState( OAuthState.RequestingTemporaryCredentials );
			m_aWebClient.UploadStringAsync( uri.Uri, "POST", "" );
		}

		public virtual string BuildAuthorizationUrl()
		{
			if ( m_nState != OAuthState.TemporaryCredentials )
				throw new InvalidOperationException();

			// 3))  Build an authorization URL to direct the resource owner's browser.
			//
			string sQuery = string.Concat( "oauth_token=", Uri.EscapeDataString( m_sCredToken ) );
			if ( m_sCallbackUri != null )
				sQuery = string.Concat( sQuery, "&oauth_callback=", Uri.EscapeDataString( m_sCallbackUri ) );

			UriBuilder uri = new UriBuilder( m_sResOwnerAuthEndPoint );
			string sQueryTmp = uri.Query;
			if ( ( sQueryTmp != null ) && ( sQueryTmp.Length > 1 ) )
				sQueryTmp = string.Concat( sQueryTmp.Substring( 1 ), "&", sQuery );
			else
				sQueryTmp = sQuery;
			uri.Query = sQueryTmp;

			return uri.Uri.ToString();
		}

		// RequestToken (usually requires some form of 'verifier', PIN, authentication code, etc.)
		//
		public void RequestToken( string sVerifier )
		{
			if ( m_nState != OAuthState.TemporaryCredentials )
				throw new InvalidOperationException();

			// 7) Request an access token, proving the signature of our temporary credentials.
			//
			m_sCallbackUri = null;
			UrlQueryParams sqp = new UrlQueryParams();
			if ( sVerifier != null )
				sqp.Add( "oauth_verifier", sVerifier );
			Authenticate( "POST", m_sTokenReqEndPoint, sqp );
			UriBuilder uri = new UriBuilder( m_sTokenReqEndPoint );
			uri.Query = sqp.ToString();

			// 8) Download the access token (a so-called 'token secret' pair).
			//
			_SetState( OAuthState.RequestingToken );
			m_aWebClient.UploadStringAsync( uri.Uri, "POST", "" );
		}

		public void Authenticate( string sHttpMethod, string sRequestUri, UrlQueryParams vParams )
		{
			if ( m_sCallbackUri != null )
				vParams.Add( "oauth_callback", m_sCallbackUri );

			vParams.Add( "oauth_consumer_key", m_sClientIdentifier );

			if ( m_sCredToken != null )
				vParams.Add( "oauth_token", m_sCredToken );
			vParams.Add( "oauth_signature_method", _GetSignatureMethodString( m_nSignatureMethod ) );

			if ( m_nSignatureMethod != OAuthSignatureMethod.PlainText )
			{
				vParams.Add( "oauth_timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() );
				vParams.Add( "oauth_nonce", Guid.NewGuid().ToString( "N" ) );
			}

			string sSignature = null;
			string sClientSecret = UrlQueryParam.PercentEncode( m_sClientSecret );
			string sCredSecret = UrlQueryParam.PercentEncode( m_sCredSecret );
			if ( m_nSignatureMethod == OAuthSignatureMethod.PlainText )
			{
				sSignature = sClientSecret + "&" + sCredSecret;
			}
			else if ( m_nSignatureMethod == OAuthSignatureMethod.HMacSha1 )
			{
				// RFC 5849 3.4: sign the method, the base URL and the sorted parameters of the query and the request.
				Uri aUri = new Uri( sRequestUri );
				List<UrlQueryParam> vAll = new List<UrlQueryParam>( new UrlQueryParams( aUri.Query.TrimStart( '?' ) ).Params );
				vAll.AddRange( vParams.Params );
				vAll.RemoveAll( a => a.Name == "oauth_signature" );
				List<string[]> vPairs = vAll.ConvertAll( a => new string[] { UrlQueryParam.PercentEncode( a.Name ), UrlQueryParam.PercentEncode( a.Value ) } );
				vPairs.Sort( ( a, b ) => a[ 0 ] != b[ 0 ] ? string.CompareOrdinal( a[ 0 ], b[ 0 ] ) : string.CompareOrdinal( a[ 1 ], b[ 1 ] ) );
				string sParams = string.Join( "&", vPairs.ConvertAll( a => a[ 0 ] + "=" + a[ 1 ] ) );
				string sBase = sHttpMethod.ToUpperInvariant() + "&" + UrlQueryParam.PercentEncode( aUri.GetLeftPart( UriPartial.Path ) ) + "&" + UrlQueryParam.PercentEncode( sParams );
				using ( System.Security.Cryptography.HMACSHA1 aHmac = new System.Security.Cryptography.HMACSHA1( Encoding.ASCII.GetBytes( sClientSecret + "&" + sCredSecret ) ) )
					sSignature = Convert.ToBase64String( aHmac.ComputeHash( Encoding.ASCII.GetBytes( sBase ) ) );
			}
			else
				throw new NotImplementedException();

			vParams.Add( "oauth_signature", sSignature );
		}

		public void Cancel()
		{
			m_aWebClient.CancelAsync();
		}

		public bool CheckUnauthorizedError( System.ComponentModel.AsyncCompletedEventArgs e )
		{
			// Detect 401 Unauthorized errors and delete stale tokens.
			//
			if ( e.Error != null )
			{
				System.Net.WebException wexc = e.Error as System.Net.WebException;
				if ( ( wexc != null ) && ( wexc.Status == System.Net.WebExceptionStatus.ProtocolError ) )
				{
					System.Net.HttpWebResponse response = (System.Net.HttpWebResponse) wexc.Response;
					if ( response.StatusCode == System.Net.HttpStatusCode.Unauthorized )
					{
						DeleteTokenSecret();
						return true;
					}
				}
			}
			return false;
		}

		void WebClient_UploadStringCompleted( object sender, System.Net.UploadStringCompletedEventArgs e )
		{
			if ( ( m_nState != OAuthState.RequestingTemporaryCredentials ) &&
				 ( m_nState != OAuthState.RequestingToken ) )
			{
				return;
			}

			if ( !e.Cancelled && ( e.Error == null ) && ( e.Result != null ) )
			{
				UrlQueryParams qsp = new UrlQueryParams( e.Result );
				m_sCredToken = qsp.GetValue( "oauth_token" );
				m_sCredSecret = qsp.GetValue( "oauth_token_secret" );

				switch ( m_nState )
				{
					case OAuthState.RequestingTemporaryCredentials:
						// For OAuth 1.0a
						if ( qsp.GetValue( "oauth_callback_confirmed" ) == "true" )
							m_sCallbackUri = null;

						_SetState( OAuthState.TemporaryCredentials );
						OnAuthorization( e );
						break;

					case OAuthState.RequestingToken:
						m_sCallbackUri = null; // needed for Authenticate()
						_SetState( OAuthState.Authorized );
						OnAuthorized( e );
						break;
				}
			}
			else
			{
				switch ( m_nState )
				{
					case OAuthState.RequestingTemporaryCredentials:
						// Bail out
						DeleteTokenSecret();
						OnAuthorization( e );
						break;

					case OAuthState.RequestingToken:
						// back off to temp credentials, user needs to do something
						_SetState( OAuthState.TemporaryCredentials );
						OnAuthorization( e );
						break;
				}
			}
		}

		void _SetState( OAuthState nNewState )
		{
			if ( nNewState != m_nState )
			{
				m_nState = nNewState;
				OnStateChanged( EventArgs.Empty );
			}
		}

		static string _GetSignatureMethodString( OAuthSignatureMethod nSignatureMethod )
		{
			string sString = null;
			switch ( nSignatureMethod )
			{
				case OAuthSignatureMethod.PlainText:
					sString = "PLAINTEXT";
					break;

				case OAuthSignatureMethod.HMacSha1:
					sString = "HMAC-SHA1";
					break;

				case OAuthSignatureMethod.RsaSha1:
					sString = "RSA-SHA1";
					break;
			}
			return sString;
		}

		string m_sClientIdentifier;
		string m_sClientSecret;
		string m_sTempCredReqEndPoint;
		string m_sResOwnerAuthEndPoint;
		string m_sTokenReqEndPoint;
		OAuthSignatureMethod m_nSignatureMethod;

		System.Net.WebClient m_aWebClient;
		OAuthState m_nState;
		string m_sCredToken;
		string m_sCredSecret;
		string m_sCallbackUri;
	}
}
