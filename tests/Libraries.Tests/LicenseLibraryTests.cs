/*
 * Tests LicenseLibrary with licence files built as JSON text. Each file holds an app licence bound
 * to hardware code HW-1 and a cloud licence keyed to the client's Base64-encoded e-mail, generated
 * one day in the past or two days ahead. The tests check which fields are read, and that modules
 * marked valid in the file still come back invalid. They also check that a file dated ahead of the
 * clock gives ComputerDateAndTimeInvalid, how empty files are reported, how the cloud licence is
 * found, and that the public-server hardware code depends only on the e-mail.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using dmsl;
using dmsl.Models;
using Xunit;

namespace Libraries.Tests
{
    public class LicenseLibraryTests
    {
        private const string Email = "service@example.com";

        /// <summary>
        /// Fields such as the e-mail and the licence names are stored as Base64 of UTF-8 text.
        /// </summary>
        private static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Each module runs from the past far into the future with one licence and is marked
        /// IsValid true with status 1.
        /// </summary>
        private static string Module(string name) =>
            "{\"dms_module\":\"" + name + "\",\"start_date_time\":\"2020-01-01T00:00:00Z\",\"validity_date_time\":\"2099-01-01T00:00:00Z\","
            + "\"expiration_date_time\":\"2099-01-01T00:00:00Z\",\"maintenance_date_time\":\"2099-01-01T00:00:00Z\","
            + "\"number_of_licenses\":1,\"IsValid\":true,\"Status\":1}";

        // An app licence APP-1 for hardware HW-1 and a cloud licence CLOUD-1 for the client's encoded e-mail; every module says "IsValid": true.
        private static string LicenseFile(DateTime generatedUtc, string cloudModule = "CloudServer") =>
            "{\"client\":{\"email\":\"" + B64(Email) + "\",\"company_name\":\"ACME\",\"username\":\"" + B64(Email) + "\"},"
            + "\"license_codes\":["
            + "{\"license_id\":\"APP-1\",\"license_name\":\"" + B64("Support (31-Dec-2098)") + "\",\"hardware_code\":\"HW-1\","
            + "\"dms_modules\":[" + Module("Support") + "," + Module("DataReaderSingleUnit") + "]},"
            + "{\"license_id\":\"CLOUD-1\",\"license_name\":\"" + B64("Cloud") + "\",\"hardware_code\":\"" + B64(Email) + "\","
            + "\"dms_modules\":[" + Module(cloudModule) + "]}],"
            + "\"generatedDtTm\":\"" + generatedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\"}";

        [Fact]
        public async Task WellFormedFileIsReadButNoModuleIsValidWithoutTheValidator()
        {
            // Validated for licence APP-1 on hardware HW-1, with a file generated one day ago.
            LicenseType license = await LicenseLibrary.ValidateLicenseAsync("APP-1", "HW-1", LicenseFile(DateTime.UtcNow.AddDays(-1)));

            Assert.Equal(LicenseLibrary.Statuses.OK, license.LicenseStatus);
            Assert.Equal("ACME", license.Company);
            // The e-mail and the licence name below come back decoded from Base64.
            Assert.Equal(Email, license.Email);
            Assert.Equal("Support (31-Dec-2098)", license.LicenseName);
            Assert.Equal("CLOUD-1", license.CloudLicenseID);
            // The "IsValid": true and "Status": 1 in the file are not taken over: every module
            // reads invalid with status Null, and no package is granted.
            Assert.False(license.AnyModuleValid);
            Assert.False(license.Module("Support").IsValid);
            Assert.Equal(LicenseLibrary.Statuses.Null, license.Module("Support").Status);
            // Dates are still read from the file.
            Assert.Equal(new DateTime(2099, 1, 1), license.Module("Support").ValidityDateTimeUtc.Date);
            Assert.False(license.CloudServerModuleValid);
            Assert.Empty(license.Packages);
        }

        [Fact]
        public async Task FileDatedAheadDoesNotPassItsOwnValidFlag()
        {
            // Generated two days after the current time.
            LicenseType license = await LicenseLibrary.ValidateLicenseAsync("APP-1", "HW-1", LicenseFile(DateTime.UtcNow.AddDays(2)));

            Assert.Equal(LicenseLibrary.Statuses.ComputerDateAndTimeInvalid, license.LicenseStatus);
            Assert.False(license.AnyModuleValid);
            Assert.False(license.Module("Support").IsValid);
            Assert.False(license.Module(LicenseType.AppModules.DataReaderSingleUnit).IsValid);
            Assert.False(license.CloudServerModuleValid);
            Assert.Empty(license.Packages);
        }

        [Fact]
        public async Task EmptyFilesGiveNoValidModule()
        {
            // An empty file gives status Null, and a file with no licence codes gives
            // NoValidLicense.
            LicenseType empty = await LicenseLibrary.ValidateLicenseAsync("APP-1", "HW-1", "");
            Assert.Equal(LicenseLibrary.Statuses.Null, empty.LicenseStatus);
            Assert.False(empty.AnyModuleValid);

            LicenseType noLicenses = await LicenseLibrary.ValidateLicenseAsync("APP-1", "HW-1", "{\"license_codes\":[]}");
            Assert.Equal(LicenseLibrary.Statuses.NoValidLicense, noLicenses.LicenseStatus);
            Assert.False(noLicenses.AnyModuleValid);
        }

        [Fact]
        public void CloudLicenseIdIsTheLicenseOfTheClientsEmailWithTheCloudServerModule()
        {
            // The cloud licence is the one whose hardware code is the encoded e-mail and which
            // holds the CloudServer module; its hardware code is returned as well.
            Assert.True(LicenseLibrary.GetCloudLicenseID(LicenseFile(DateTime.UtcNow), out string id, out string hardwareCode));
            Assert.Equal("CLOUD-1", id);
            Assert.Equal(B64(Email), hardwareCode);

            // With any module other than CloudServer no cloud licence is found, and the id is
            // empty.
            Assert.False(LicenseLibrary.GetCloudLicenseID(LicenseFile(DateTime.UtcNow, "MMS"), out id, out _));
            Assert.Equal("", id);
        }

        [Fact]
        public void PublicServerHardwareCodeDependsOnlyOnTheEmail()
        {
            Assert.True(LicenseLibrary.GenerateHardwareCodePublicServer(Email, out string first, out var status));
            Assert.Equal(LicenseLibrary.Statuses.OK, status);
            LicenseLibrary.GenerateHardwareCodePublicServer(Email, out string second, out _);
            LicenseLibrary.GenerateHardwareCodePublicServer("other@example.com", out string other, out _);
            // The same e-mail gives the same code on every call, and a different e-mail gives a
            // different code.
            Assert.Equal(first, second);
            Assert.NotEqual(first, other);

            // A whitespace-only e-mail fails with EmailAddressIsEmpty.
            Assert.False(LicenseLibrary.GenerateHardwareCodePublicServer(" ", out _, out status));
            Assert.Equal(LicenseLibrary.Statuses.EmailAddressIsEmpty, status);
        }
    }
}
