using System;

using Galvira.AppBase;

namespace Galvira.Util {

	//==== class CloudFactory ====================================================

	/// <summary>
	/// Creates the cloud service of a name (ICloudService.Name); null for an unknown name.
	/// </summary>
	public static class CloudFactory {

		public static ICloudService Create(string sServiceName) {
			if (sServiceName == CloudMicrosoft.SERVICENAME)
				return new CloudMicrosoft(_GetParameter("CloudMicrosoft_ClientId"), _GetParameter("CloudMicrosoft_ClientSecret"));
			return null;
		}

		private static string _GetParameter(string sName) {
			string sValue;
			App.Singleton.Manifest.AppParameters.TryGetValue(sName, out sValue);
			return sValue;
		}
	}
}
