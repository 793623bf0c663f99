/*
 * Tests the dmslib helpers: named-pipe messaging, the unit converter with its shipped unit file,
 * installation default units, channel parameter strings and licence checks. xUnit makes a new
 * instance of the class for each test. The constructor makes a fresh temporary folder and Dispose
 * deletes it with its contents, so files written by one test never reach another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using dmslib;
using Xunit;

namespace Dms.Tests
{
    public class LibraryTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "dmslib-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The file is read from the units folder beside the test assembly, so the build must copy
        /// it into the output.
        /// </summary>
        static readonly string unitFile = Path.Combine(AppContext.BaseDirectory, "units", "UnitConverter.txt");

        public LibraryTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void NamedPipeMessagesReachTheListener()
        {
            // The random suffix keeps pipe names apart across parallel or repeated runs.
            string pipe = "dmslib-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            List<string> received = new List<string>();
            using (SemaphoreSlim arrived = new SemaphoreSlim(0))
            {
                NamedPipes server = new NamedPipes();
                // The handler runs off the test thread, so the list is locked. Each message
                // releases the semaphore once, which lets the test wait for that message.
                server.PipeMessage += m => { lock (received) received.Add(m); arrived.Release(); };
                server.Listen(pipe, 1);

                NamedPipes client = new NamedPipes();
                string error = null;
                client.logMessage += m => error = m;
                // Each send is awaited before the next, so the two messages are recorded in order.
                // If a wait times out, any error the client logged becomes the assertion message.
                client.Send(Constants.NP_JOBIDENTIFIER + "20260101120000", pipe, 2000);
                Assert.True(arrived.Wait(5000), error);
                client.Send(Constants.NP_CLOSEWINDOW, pipe, 2000);
                Assert.True(arrived.Wait(5000), error);
            }
            Assert.Equal(new[] { Constants.NP_JOBIDENTIFIER + "20260101120000", Constants.NP_CLOSEWINDOW }, received);
        }

        [Fact]
        public void SendingToAPipeNobodyListensOnIsLogged()
        {
            NamedPipes client = new NamedPipes();
            string error = null;
            client.logMessage += m => error = m;
            // With nobody listening, the failure arrives through logMessage instead of as an
            // exception, after a short timeout.
            client.Send("x", "dmslib-nobody-" + Guid.NewGuid().ToString("N").Substring(0, 8), 100);
            Assert.NotNull(error);
        }

        [Fact]
        public void UnitConverterConvertsWithTheShippedFile()
        {
            UnitConverter converter = new UnitConverter(unitFile);

            // 1 bar gives 14.5038 psi to four decimals. 100 °C gives 212 °F, which needs the
            // offset as well as the factor.
            Assert.True(converter.TryCalculateValue(1, "bar", "psi", out double psi));
            Assert.Equal(14.5038, psi, 4);
            Assert.True(converter.TryCalculateValue(100, "°C", "°F", out double f));
            Assert.Equal(212, f, 6);

            // units of different physical sizes are not converted
            Assert.False(converter.TryCalculateValue(1, "bar", "m", out _));
        }

        [Fact]
        public void UnitConverterLookUps()
        {
            UnitConverter converter = new UnitConverter(unitFile);

            // Each listed physical size, "-" included, has at least one unit in the shipped file.
            foreach (string size in new[] { "length", "volume flow rate", "pressure loss", "density", "viscometer consistency index", "volume", "weight and mass", "pressure", "-" })
                Assert.NotEmpty(converter.GetUnitNames(size));
            Assert.Equal("bar", converter.GetDefaultUnit("pressure"));
            Assert.Contains(converter.GetPhysicalSizes(), p => p[0] == "density");
            // Filtering by physical size returns only units of that size, and
            // TryGetFirstUnitParameters fills first with a unit of the size asked for.
            Assert.All(converter.GetFilteredUnitList(UnitConverter.FilterType.PHYSICAL_SIZE, "length"), u => Assert.Equal("length", u.physicalSize));
            UnitConverter.unitType first = null;
            Assert.True(converter.TryGetFirstUnitParameters("volume", ref first));
            Assert.Equal("volume", first.physicalSize);

            // an unknown unit
            Assert.False(converter.TryGetUnitParameters("furlong", out _));
            // For an unknown unit, the non-try lookup returns neutral parameters (factor 1, offset
            // 0). A failed conversion still hands back the input value, 5.
            UnitConverter.unitType unknown = converter.GetUnitParameters("furlong");
            Assert.Equal(1, unknown.factor);
            Assert.Equal(0, unknown.offset);
            Assert.False(converter.TryCalculateValue(5, "furlong", "m", out double same));
            Assert.Equal(5, same);
            Assert.Equal("", converter.GetDefaultUnit("no such size"));
        }

        [Fact]
        public void DefaultUnitsOfTheInstallationAreApplied()
        {
            MainData mainData = new MainData() { mainDirectoryPath = folder, unitsFolder = "units" };
            Directory.CreateDirectory(Path.Combine(folder, "units"));
            // The file holds one size;unit pair per line.
            File.WriteAllText(Path.Combine(folder, "units", UnitConverter.DefaultUnitsFilename), "pressure;psi\nlength;parsec\n");
            UnitConverter converter = new UnitConverter(unitFile);

            converter.ReadDefaultUnitsAndUpdate(mainData);

            Assert.Equal("psi", converter.GetDefaultUnit("pressure"));
            // pressure takes psi from the file, while the parsec line leaves the default for
            // length at m.
            Assert.Equal("m", converter.GetDefaultUnit("length"));
        }

        [Fact]
        public void ChannelParameters()
        {
            // Total is a bare flag found only under its own name. Visible=0 hides the channel, and
            // an empty string means visible.
            Assert.True(UnitList.GetFromParameters("Total;Visible=0", "Total", default(UnitList.OutputValueTypes), out _));
            Assert.False(UnitList.GetFromParameters("Total;Visible=0", "DMHTotal", default(UnitList.OutputValueTypes), out _));
            Assert.False(UnitList.GetVisibilityFromParameters("Total;Visible=0"));
            Assert.True(UnitList.GetVisibilityFromParameters(""));
            // Scale=2,5 read as Double gives 2.5, so the comma is taken as the decimal separator.
            Assert.True(UnitList.GetFromParameters("Scale=2,5", "Scale", UnitList.OutputValueTypes.Double, out object scale));
            Assert.Equal(2.5, (double)scale);
        }

        [Fact]
        public void CheckerRefusesALicenceFile()
        {
            string licence = Path.Combine(folder, "license.lic");
            MainData mainData = new MainData() { mainDirectoryPath = folder };
            string future = DateTime.UtcNow.AddYears(1).ToString("yyyy-MM-ddTHH:mm:ss");
            // A well-formed licence with one module. Its start date lies in the past, and its
            // validity, expiration and maintenance dates lie a year ahead.
            File.WriteAllText(licence, "{\"client\":{\"email\":\"\",\"company_name\":\"ACME\",\"username\":\"\"},\"generatedDtTm\":\"" + DateTime.UtcNow.ToString("s") + "\"," +
                "\"license_codes\":[{\"license_id\":\"L1\",\"license_name\":\"\",\"hardware_code\":\"HW\",\"dms_modules\":[" +
                "{\"dms_module\":\"DataCreator\",\"start_date_time\":\"2020-01-01T00:00:00\",\"validity_date_time\":\"" + future + "\",\"expiration_date_time\":\"" + future + "\"," +
                "\"maintenance_date_time\":\"" + future + "\",\"number_of_licenses\":1,\"IsValid\":true,\"Status\":1}]}]}");

            // Access refuses this file, and statuses.valid matches the return value. A missing
            // file is refused too, with different options.
            Assert.False(Checker.Access(mainData, licence, Checker.Options.FUM, out Checker.Statuses statuses));
            Assert.False(statuses.valid);
            Assert.False(Checker.Access(mainData, Path.Combine(folder, "missing.lic"), Checker.Options.inMemory | Checker.Options.WithExpDate, out statuses));
            Assert.False(statuses.valid);
        }
    }
}
