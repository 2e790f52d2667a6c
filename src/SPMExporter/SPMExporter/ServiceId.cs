using Galvira.Util;

namespace SPMExporter
{
	/// <summary>
	/// The service ids of IKeychainManagerDLL.SetService and the names of their cloud services.
	/// </summary>
	static class ServiceId
	{
		public const int NONE = 0;
		public const int MICROSOFT = 1;

		/// <summary>
		/// The cloud service name of an id, "" for an unknown id.
		/// </summary>
		public static string GetName(int nServiceId)
		{
			switch (nServiceId)
			{
				case MICROSOFT:
					return CloudMicrosoft.SERVICENAME;
			}
			return "";
		}

		public static int GetId(string sName)
		{
			return sName == CloudMicrosoft.SERVICENAME ? MICROSOFT : NONE;
		}
	}
}
