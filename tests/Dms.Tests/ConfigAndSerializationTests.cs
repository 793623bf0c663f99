/*
 * Tests dmslib's config loading, settings serialization and number conversion. Each test instance
 * works in its own temp folder, which Dispose deletes together with its contents. SaveLoadMainData
 * reads an XML MainData file, Serialization writes, reads, compares and copies settings objects,
 * and ConvertDouble rounds, parses and formats numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using dmslib;
using Xunit;

namespace Dms.Tests
{
    public class ConfigAndSerializationTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, and each instance gets a new GUID folder, so
        /// no two tests share files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "dmslib-" + Guid.NewGuid().ToString("N"));

        public ConfigAndSerializationTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void MainDataIsReadFromTheConfigFile()
        {
            string path = Path.Combine(folder, "dms.cfg");
            File.WriteAllText(path,
                "<?xml version=\"1.0\"?><MainData><mainDirectoryPath>/data/dms</mainDirectoryPath>" +
                "<language>de-DE</language><SQLServerName>DMSSQL</SQLServerName><LSTempFolder>tmp</LSTempFolder>" +
                "<roleInSystem>Client</roleInSystem></MainData>");

            MainData mainData = new SaveLoadMainData().Load(path);

            Assert.Equal("/data/dms", mainData.mainDirectoryPath);
            Assert.Equal("de-DE", mainData.language);
            Assert.Equal("DMSSQL", mainData.SQLServerName);
            Assert.Equal("tmp", mainData.LSTempFolder);
            Assert.Equal(RoleInSystem.Client, mainData.roleInSystem);
            // configFolder is absent from the file, so it must keep its default value, cfg, after
            // loading.
            Assert.Equal("cfg", mainData.configFolder);
        }

        [Fact]
        public void SettingsFileRoundTripAndCopies()
        {
            // GetFilename, called on a fresh default MainData, must give a name ending in dsr.cfg.
            string path = Path.Combine(folder, Serialization.GetFilename(new MainData(), "dsr"));
            Assert.EndsWith("dsr.cfg", path);
            DMSSaves saves = new DMSSaves();
            saves.newChannels.Add(new NewChannelType() { name = "Sum", unit = "bar", formula = "[U1C1]+[U1C2]" });
            saves.dsData.channelList.Add(new ChannelViewType() { channelName = "P1", A0 = 2, B0 = 3 });
            saves.dsData.dataSenderSettings.DataSeparator = ",";

            Assert.True(Serialization.SerializeObject(path, saves));
            DMSSaves read = Serialization.DeserializeObject<DMSSaves>(path);

            Assert.Single(read.newChannels);
            Assert.Equal("[U1C1]+[U1C2]", read.newChannels[0].formula);
            Assert.Single(read.dsData.channelList);
            Assert.Equal(3, read.dsData.channelList[0].B0);
            Assert.Equal(",", read.dsData.dataSenderSettings.DataSeparator);
            // CompareObjects must find the read-back object equal to the one written, so every
            // field has to survive the round trip.
            Assert.True(Serialization.CompareObjects(saves, read));

            // CopyObject must return a deep copy: renaming the copy's channel leaves the original
            // as P1, and the two lists then compare unequal.
            List<ChannelViewType> copy = Serialization.CopyObject(saves.dsData.channelList);
            copy[0].channelName = "P2";
            Assert.Equal("P1", saves.dsData.channelList[0].channelName);
            Assert.False(Serialization.CompareObjects(saves.dsData.channelList, copy));
        }

        [Fact]
        public void UnreadableSettingsFileGivesNull()
        {
            string path = Path.Combine(folder, "broken.cfg");
            File.WriteAllText(path, "{ not json");
            // Both unparsable content and a missing file must give null rather than throwing.
            Assert.Null(Serialization.DeserializeObject<LDData>(path));
            Assert.Null(Serialization.DeserializeObject<LDData>(Path.Combine(folder, "missing.cfg")));
        }

        /// <summary>
        /// The expected results: 12.3456 with 3 digits gives 12.3, 98765.4 with 4 gives 98765 (the
        /// integer part is kept), 0.012347 with 4 gives 0.01235, and 0.0004567 with 4 gives 0.0005.
        /// </summary>
        [Theory]
        [InlineData(12.3456, 3, 12.3)]
        [InlineData(98765.4, 4, 98765)]
        [InlineData(0.012347, 4, 0.01235)]
        [InlineData(0.0004567, 4, 0.0005)]
        public void ConvertDoubleRoundsToSignificantDigits(double value, int digits, double expected)
        {
            // The comparison uses 10 decimal places, so tiny binary rounding differences don't
            // fail a case.
            Assert.Equal(expected, ConvertDouble.ToDouble(value, digits), 10);
        }

        [Fact]
        public void ConvertDoubleParsesBothSeparators()
        {
            // A comma is read as the decimal point, surrounding spaces and an exponent are
            // accepted, and empty or non-numeric text returns false.
            Assert.True(ConvertDouble.TryConvertToDouble("1,5", out double a));
            Assert.Equal(1.5, a);
            Assert.True(ConvertDouble.TryConvertToDouble(" -2.25e1 ", out double b));
            Assert.Equal(-22.5, b);
            Assert.False(ConvertDouble.TryConvertToDouble("abc", out _));
            Assert.False(ConvertDouble.TryConvertToDouble("", out _));
            // With 3 digits and a comma separator, 3.14159 is formatted as 3,14.
            Assert.Equal("3,14", ConvertDouble.ToString(3.14159, 3, ","));
        }
    }
}
