/*
 * Extension methods read a LicenseFile's client company name, list its license ids, and look up a
 * module's license count within one license.
 */
using System.Collections.Generic;
using System.Linq;
using static dmsl.LicenseLibrary;

namespace dmsl.Extensions;

public static class LicenseFileExtensions {
	public static string GetCompanyName(this LicenseFile licenseFile) => licenseFile.Client.CompanyName;

	public static IEnumerable<string> GetLicenseIds(this LicenseFile licenseFile) => licenseFile.Licenses.Select(i => i.LicenseId);

	/// <summary>
	/// Only the first license and module matching by exact string are used; a missing license or
	/// module returns 0, the same as a real count of zero.
	/// </summary>
	public static int GetNumberOfLicensesByModuleName(this LicenseFile licenseFile, string licenseId, string moduleName) {
		var license = licenseFile.Licenses.FirstOrDefault(i => i.LicenseId == licenseId);
		if (license == null)
			return 0;
		var module = license.Modules.FirstOrDefault(i => i.Name == moduleName);
		return module == null ? 0 : module.NumberOfLicenses;
	}
}
