/*
 * Defines the outcomes of a license check, the kinds of licensing policy, and a license status
 * made of bit flags.
 */
using System;

namespace Galvira.AppBase
{
	internal enum AppLicenseCheckResult
	{
		OK,

		LicenseKeyRequired,
		LicenseOwnerRequired,

		LicenseKeyTooShort,
		LicenseKeyTooLong,
		LicenseKeyBadCheckSum,
		LicenseKeyWrongSalt,

		LicenseKeyWrongOwner,
		LicenseKeyWrong,
		LicenseKeyExpired
	}

	internal enum AppLicensePolicyType
	{
		Unknown,
		Trialware,
		Full,
		Shareware,
		Licenseware
	}

	[Flags]
	internal enum AppLicenseStatus
	{
		Unknown = 0,
		TrialPeriod = 0x01,
		LicenseOwner = 0x02,
		LicenseKey = 0x04,

		Licensed = 0x08,
		Expired = 0x10,
		Shareware = 0x20,

		/// <summary>
		/// Combines the trial, licensed and shareware bits, so (status &amp; GrantAccess) != 0
		/// holds when any of those three is set.
		/// </summary>
		GrantAccess = TrialPeriod | Licensed | Shareware
	}
}
