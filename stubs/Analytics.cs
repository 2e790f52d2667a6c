// Stand-in for Microsoft.AppCenter.Analytics (the retired App Center SDK, not served here). Analytics is not
// rebuilt: an event is only written to System.Diagnostics.Trace.
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.AppCenter.Analytics
{
	public static class Analytics
	{
		public static void TrackEvent(string name, IDictionary<string, string> properties = null)
		{
			Trace.WriteLine("Analytics: " + name + (properties == null ? "" : " " + string.Join(", ", properties)));
		}
	}
}
