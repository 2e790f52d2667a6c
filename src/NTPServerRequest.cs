using System;
using System.Net;
using System.Net.Sockets;

using Galvira.AppBase;

namespace Quatetec
{
	/// <summary>
	/// NTPServerRequest - "now" in UTC from the time server of the setting "NTPServer" (host[:port]),
	/// one SNTP request with a timeout of a second; without a server or an answer, the machine's UTC time.
	/// </summary>
	static class NTPServerRequest
	{
		public const string SETTING = "NTPServer";

		private static readonly DateTime g_tNtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static DateTime Get()
		{
			string sServer = App.Singleton == null ? null : App.Singleton.Settings.GetValue(SETTING);
			if (sServer == null || sServer == "")
				return DateTime.UtcNow;

			try
			{
				string[] vsParts = sServer.Split(':');
				using (UdpClient aClient = new UdpClient())
				{
					aClient.Client.ReceiveTimeout = 1000;
					aClient.Connect(vsParts[0], vsParts.Length > 1 ? int.Parse(vsParts[1]) : 123);

					byte[] vbRequest = new byte[48];
					vbRequest[0] = 0x1B;    // LI 0, version 3, mode 3 (client)
					aClient.Send(vbRequest, vbRequest.Length);

					IPEndPoint aRemote = null;
					byte[] vbAnswer = aClient.Receive(ref aRemote);

					ulong nSeconds = (ulong)vbAnswer[40] << 24 | (ulong)vbAnswer[41] << 16 | (ulong)vbAnswer[42] << 8 | vbAnswer[43];
					ulong nFraction = (ulong)vbAnswer[44] << 24 | (ulong)vbAnswer[45] << 16 | (ulong)vbAnswer[46] << 8 | vbAnswer[47];
					return g_tNtpEpoch.AddMilliseconds(nSeconds * 1000 + nFraction * 1000 / 0x100000000UL);
				}
			}
			catch (Exception)
			{
				return DateTime.UtcNow;
			}
		}
	}
}
