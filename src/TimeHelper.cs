using System;
using System.Linq;
using System.IO;
using Galvira.Util;

namespace Galvira
{
	// Offers routines for converting between DateTime and Unix timestamps in ms, and also
	// converting these to strings in the format always the same length
	// 10-digit , or for longer filenames, milliseconds with 13-digits
	//
	internal class TimeHelper
	{
		// Takes a DateTime as input, output's seconds since 1/1/1970
		// NOTE: DateTime must be in UTC format
		public static long GetTimestamp(DateTime dt, bool bAddMilliseconds)
		{
			if (dt == DateTime.MinValue)
			{
				return 0;
			}
			if (bAddMilliseconds)
			{
				// Seconds are truncated before scaling, then the millisecond part is added. For
				// example, 00:00:01.250 after the epoch gives 1*1000+250 = 1250.
				return ((long)dt.Subtract(new DateTime(1970, 1, 1)).TotalSeconds) * 1000 + dt.Millisecond;
			}
			else
			{
				return ((long)dt.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
			}
		}

		// Takes a timestamp as input, outputs a DateTime.
		// NOTE: It should already be in UTC format from GetTimestamp
		public static DateTime GetDateTime(long nTimeStamp, bool bUseMilliseconds)
		{
			DateTime dtResult;
			if (bUseMilliseconds)
			{
				// 1250 gives a base of 250 ms, then 1 second is added.
				dtResult = new DateTime(1970, 1, 1, 0, 0, 0, (int)(nTimeStamp % 1000), DateTimeKind.Utc);
				dtResult = dtResult.AddSeconds(nTimeStamp / 1000);
			}
			else
			{
				dtResult = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				dtResult = dtResult.AddSeconds(nTimeStamp);
			}
			return dtResult;
		}

		// Gets a string representation of the Timestamp, either 10-digits (filling in
		// 0s for missing digits, for seconds) or 13-digits for milliseconds
		public static string GetString(long nTimeStamp, bool bUseMilliseconds)
		{
			if (!bUseMilliseconds)
			{
				// Values are zero-padded to the minimum width, so 42 becomes "0000000042". Longer
				// values are not cut.
				return nTimeStamp.ToString("D10");
			}
			return nTimeStamp.ToString("D13");
		}

		// Returns a DateTime truncated to the nearest second or millisecond
		public static DateTime NormalizeDateTime(DateTime dt, bool bUseMilliseconds)
		{
			return GetDateTime(GetTimestamp(dt, bUseMilliseconds), bUseMilliseconds);
		}

		// Parses the part after "_" in the filename; returns the number as a nullable long
		public static long? GetTimestampFromFilename(string sFileName)
		{
			int nLength = 10;			// timestamp in seconds
			string sFileNameNoExt = Path.GetFileNameWithoutExtension(sFileName);
			// The name without its extension must exceed 12 characters.
			if (sFileNameNoExt.Length <= nLength + 2)
			{
				return null;
			}
			// Reads the 10 characters after the last underscore. For example,
			// "ab_0123456789.entries" gives 123456789, and anything after those 10 characters is
			// ignored.
			int nStart = sFileName.LastIndexOf("_") + 1;
			if (nStart + nLength > sFileName.Length)
			{
				return null;
			}
			string s = sFileName.Substring(nStart, nLength);
			long n = 0;
			if (!(long.TryParse(s, out n)))
			{
				return null;
			}
			return n;
		}
	}
}
