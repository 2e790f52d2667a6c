// Stand-in for the OneDrive server that CloudMicrosoft talks to, its sign-in (login.live.com) and a time
// server. Loopback only: CloudServer <port> <folder> [ntpPort]
//   - files API under /v1.0/drive/special/approot (list children, upload session + PUT, item by path with
//     @content.downloadUrl, download, DELETE), keeping real files in <folder> with their modified time;
//     a request without a bearer token that this server issued gets 401;
//   - sign-in: /oauth20_authorize.srf redirects at once to redirect_uri with a new code,
//     /oauth20_token.srf answers authorization_code and refresh_token grants with new tokens;
//   - SNTP on UDP <ntpPort>: answers with this machine's UTC time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public class CloudServer
{
	private const string API = "/v1.0/drive/special/approot";

	private readonly int m_nPort;
	private readonly string m_sFolder;
	private readonly int m_nNtpPort;
	private readonly HttpListener m_aListener = new HttpListener();
	private UdpClient m_aNtp;
	private readonly HashSet<string> m_vIssued = new HashSet<string>();
	private readonly Dictionary<string, string[]> m_vSessions = new Dictionary<string, string[]>();

	public CloudServer(int nPort, string sFolder, int nNtpPort = 0)
	{
		m_nPort = nPort;
		m_sFolder = Path.GetFullPath(sFolder);
		m_nNtpPort = nNtpPort;
		Directory.CreateDirectory(m_sFolder);
	}

	public static int Main(string[] vsArgs)
	{
		if (vsArgs.Length < 2)
		{
			Console.Error.WriteLine("CloudServer <port> <folder> [ntpPort]");
			return 2;
		}
		CloudServer aServer = new CloudServer(int.Parse(vsArgs[0]), vsArgs[1], vsArgs.Length > 2 ? int.Parse(vsArgs[2]) : 0);
		aServer.Start();
		Console.WriteLine("CloudServer on http://127.0.0.1:" + vsArgs[0] + "/");
		Thread.Sleep(Timeout.Infinite);
		return 0;
	}

	public void Start()
	{
		m_aListener.Prefixes.Add("http://127.0.0.1:" + m_nPort + "/");
		m_aListener.Start();
		new Thread(_Serve) { IsBackground = true }.Start();
		if (m_nNtpPort != 0)
		{
			m_aNtp = new UdpClient(new IPEndPoint(IPAddress.Loopback, m_nNtpPort));
			new Thread(_ServeNtp) { IsBackground = true }.Start();
		}
	}

	public void Stop()
	{
		m_aListener.Close();
		if (m_aNtp != null)
			m_aNtp.Close();
	}

	private void _Serve()
	{
		while (m_aListener.IsListening)
		{
			HttpListenerContext aContext;
			try
			{
				aContext = m_aListener.GetContext();
			}
			catch (Exception)
			{
				return;
			}
			ThreadPool.QueueUserWorkItem(delegate { _Handle(aContext); });
		}
	}

	private void _Handle(HttpListenerContext aContext)
	{
		HttpListenerRequest aRequest = aContext.Request;
		HttpListenerResponse aResponse = aContext.Response;
		try
		{
			string sPath = aRequest.Url.AbsolutePath;
			MemoryStream aBody = new MemoryStream();
			aRequest.InputStream.CopyTo(aBody);
			string sBody = Encoding.UTF8.GetString(aBody.ToArray());
			if (sPath == "/oauth20_authorize.srf")
			{
				aResponse.Redirect(aRequest.QueryString["redirect_uri"] + "?code=" + _Issue());
			}
			else if (sPath == "/oauth20_token.srf")
			{
				var vForm = System.Web.HttpUtility.ParseQueryString(sBody);
				string sGrant = vForm["grant_type"] == "refresh_token" ? vForm["refresh_token"] : vForm["code"];
				if (sGrant == null || !_Redeem(sGrant, vForm["grant_type"] == "refresh_token"))
					_Send(aResponse, 400, "{ \"error\": \"invalid_grant\" }");
				else
					_Send(aResponse, 200, "{ \"access_token\": \"" + _Issue() + "\", \"refresh_token\": \"" + _Issue() + "\", \"token_type\": \"bearer\", \"expires_in\": 3600 }");
			}
			else if (sPath.StartsWith("/download/"))
			{
				byte[] vbFile = File.ReadAllBytes(_File(sPath.Substring("/download/".Length)));
				aResponse.ContentType = "application/octet-stream";
				aResponse.OutputStream.Write(vbFile, 0, vbFile.Length);
			}
			else if (sPath.StartsWith("/upload/") && m_vSessions.ContainsKey(sPath))
			{
				string[] vsSession = m_vSessions[sPath];
				m_vSessions.Remove(sPath);
				string sFile = _File(vsSession[0]);
				File.WriteAllBytes(sFile, aBody.ToArray());
				File.SetLastWriteTimeUtc(sFile, DateTime.ParseExact(vsSession[1], "yyyy-MM-ddTHH:mm:ss.FFFZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal));
				_Send(aResponse, 201, _Item(sFile, false));
			}
			else if (!sPath.StartsWith(API))
			{
				_Send(aResponse, 404, "{ }");
			}
			else if (!_Authorized(aRequest))
			{
				_Send(aResponse, 401, "{ \"error\": { \"code\": \"unauthenticated\" } }");
			}
			else if (sPath == API + "/children")
			{
				List<string> vsItems = new List<string>();
				foreach (string sFile in Directory.GetFiles(m_sFolder))
					vsItems.Add(_Item(sFile, false));
				_Send(aResponse, 200, "{ \"value\": [ " + string.Join(", ", vsItems) + " ] }");
			}
			else if (sPath.EndsWith(":/upload.createSession"))
			{
				string sName = Uri.UnescapeDataString(sPath.Substring(API.Length + 2, sPath.Length - API.Length - 2 - ":/upload.createSession".Length));
				string sModified = Regex.Match(sBody, "\"lastModifiedDateTime\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
				string sSession = "/upload/" + Guid.NewGuid().ToString("N");
				m_vSessions[sSession] = new[] { sName, sModified };
				_Send(aResponse, 200, "{ \"uploadUrl\": \"http://127.0.0.1:" + m_nPort + sSession + "\" }");
			}
			else if (sPath.StartsWith(API + ":/"))
			{
				string sFile = _File(sPath.Substring(API.Length + 2));
				if (!File.Exists(sFile))
					_Send(aResponse, 404, "{ \"error\": { \"code\": \"itemNotFound\" } }");
				else if (aRequest.HttpMethod == "DELETE")
				{
					File.Delete(sFile);
					_Send(aResponse, 204, "");
				}
				else
					_Send(aResponse, 200, _Item(sFile, true));
			}
			else
			{
				_Send(aResponse, 404, "{ }");
			}
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine(ex);
			try { _Send(aResponse, 500, "{ }"); } catch (Exception) { }
		}
		finally
		{
			try { aResponse.Close(); } catch (Exception) { }
		}
	}

	private string _Issue()
	{
		string sToken = Guid.NewGuid().ToString("N");
		lock (m_vIssued)
			m_vIssued.Add(sToken);
		return sToken;
	}

	private bool _Redeem(string sToken, bool fKeep)
	{
		lock (m_vIssued)
			return fKeep ? m_vIssued.Contains(sToken) : m_vIssued.Remove(sToken);
	}

	private bool _Authorized(HttpListenerRequest aRequest)
	{
		string sAuth = aRequest.Headers["Authorization"];
		if (sAuth == null || !sAuth.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase))
			return false;
		lock (m_vIssued)
			return m_vIssued.Contains(sAuth.Substring(7));
	}

	private string _File(string sEscapedName)
	{
		string sName = Path.GetFileName(Uri.UnescapeDataString(sEscapedName));
		return Path.Combine(m_sFolder, sName);
	}

	private string _Item(string sFile, bool fWithDownloadUrl)
	{
		FileInfo aInfo = new FileInfo(sFile);
		string sName = aInfo.Name.Replace("\\", "\\\\").Replace("\"", "\\\"");
		return "{ \"id\": \"" + Uri.EscapeDataString(aInfo.Name) + "\", \"name\": \"" + sName + "\", \"size\": " + aInfo.Length
			+ ", \"file\": { }, \"fileSystemInfo\": { \"lastModifiedDateTime\": \"" + aInfo.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) + "\" }"
			+ (fWithDownloadUrl ? ", \"@content.downloadUrl\": \"http://127.0.0.1:" + m_nPort + "/download/" + Uri.EscapeDataString(aInfo.Name) + "\"" : "") + " }";
	}

	private static void _Send(HttpListenerResponse aResponse, int nStatus, string sJson)
	{
		aResponse.StatusCode = nStatus;
		aResponse.ContentType = "application/json";
		byte[] vbBody = Encoding.UTF8.GetBytes(sJson);
		aResponse.OutputStream.Write(vbBody, 0, vbBody.Length);
	}

	private void _ServeNtp()
	{
		DateTime tEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		while (true)
		{
			IPEndPoint aRemote = null;
			try
			{
				m_aNtp.Receive(ref aRemote);
			}
			catch (Exception)
			{
				return;
			}
			TimeSpan tNow = DateTime.UtcNow - tEpoch;
			ulong nSeconds = (ulong)tNow.TotalSeconds;
			ulong nFraction = (ulong)((tNow.TotalSeconds - nSeconds) * 0x100000000L);
			byte[] vbAnswer = new byte[48];
			vbAnswer[0] = 0x1C;     // LI 0, version 3, mode 4 (server)
			vbAnswer[1] = 1;        // stratum
			for (int i = 0; i < 4; i++)
			{
				vbAnswer[43 - i] = (byte)(nSeconds >> (8 * i));
				vbAnswer[47 - i] = (byte)(nFraction >> (8 * i));
			}
			m_aNtp.Send(vbAnswer, vbAnswer.Length, aRemote);
		}
	}
}
