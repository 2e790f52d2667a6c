using System;

namespace Galvira.SubFileSystem
{
	/// <summary>
	/// Time stamps (Unix seconds) and GUIDs of the wallet model.
	/// </summary>
	public static class SubUtil
	{
		private static readonly DateTime g_tEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static int GetTimeStamp()
		{
			return ConvertDateTime(DateTime.UtcNow);
		}

		public static DateTime ConvertTimeStamp(int nTimeStamp)
		{
			return g_tEpoch.AddSeconds(nTimeStamp);
		}

		public static int ConvertDateTime(DateTime tDateTime)
		{
			return (int)(tDateTime.ToUniversalTime() - g_tEpoch).TotalSeconds;
		}

		public static Guid GenerateGUID()
		{
			return Guid.NewGuid();
		}
	}
}
