/*
 * Contract for a licensor that is initialized with a salt and that checks and formats license
 * keys.
 */
namespace Galvira.AppBase
{
	internal interface IAppLicensor
	{
		void Init(string sSalt);

		AppLicenseCheckResult CheckLicenseKey(string sLicenseOwner, string sLicenseKey);

		bool LicenseOwnerKeyRequired { get; }

		string FormatLicenseKey(string sLicenseKey);
	}
}
