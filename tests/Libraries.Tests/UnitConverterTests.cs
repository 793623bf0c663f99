/*
 * Tests loading units from UnitConverter.txt in the working folder. The file has a header comment,
 * a blank line and a short line to skip, comma and dot decimals, and flags. It also checks that a
 * factor with a thousands separator drops its line.
 */
using System;
using System.IO;
using System.Linq;
using unitconverter;
using Xunit;

namespace Libraries.Tests
{
    public class UnitConverterTests
    {
        [Fact]
        public void UnitsFromTheFileInTheWorkingFolderAreLookedUp()
        {
            string folder = Path.Combine(Path.GetTempPath(), "uc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "UnitConverter.txt"), new[]
            {
                "// size;name;factor;offset;user size;user name;flags",
                "Pressure;bar;100000;0;Pressure;bar;DefaultMetric,DefaultUnit",
                "Pressure;psi;6894,757;0;Pressure;psi;DefaultOilfield,ReadOnly",
                "Temperature;degF;0.5555556;255.3722;Temperature;°F",
                "",
                "broken;line",
            });
            // The constructor reads the file from the current directory, so the directory is
            // switched only for the construction and restored in the finally.
            string previous = Directory.GetCurrentDirectory();
            UnitConverter converter;
            try
            {
                Directory.SetCurrentDirectory(folder);
                // Everything is read here: the folder is deleted right after, and the lookups
                // below use what was loaded.
                converter = new UnitConverter();
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
                Directory.Delete(folder, true);
            }

            Assert.True(converter.GetUnitParameters("psi", out var psi));
            // "6894,757" in the file gives 6894.757, so a comma is taken as the decimal separator,
            // just as the dot is in "0.5555556".
            Assert.Equal(6894.757, psi.Factor);
            // The flags column maps DefaultOilfield and ReadOnly to these properties; the degF
            // line has no flags column at all.
            Assert.True(psi.ReadOnly && psi.IsDefaultOilfield);
            Assert.False(psi.IsDefaultMetric || psi.IsDefault);
            Assert.True(converter.GetUnitParameters("bar", out var bar));
            Assert.True(bar.IsDefaultMetric && bar.IsDefault && !bar.ReadOnly);
            Assert.True(converter.GetUnitParameters("degF", out var degF));
            Assert.Equal(255.3722, degF.Offset);
            Assert.Equal("°F", degF.NameUser);
            // The line "broken;line" has too few fields and is left out.
            Assert.False(converter.GetUnitParameters("line", out _));
            // The lookup is case-sensitive: "psi" is found, "PSI" is not.
            Assert.False(converter.GetUnitParameters("PSI", out _));
        }

        [Fact]
        public void ALineWhoseFactorDoesNotParseIsLeftOut()
        {
            string file = Path.GetTempFileName();
            // "6,894.757" does not parse as a factor, so only the bar line is kept.
            File.WriteAllLines(file, new[] { "Pressure;psi;6,894.757;0;Pressure;psi", "Pressure;bar;100000;0;Pressure;bar" });
            try
            {
                Assert.Equal(new[] { "bar" }, new UnitConverter().GetUnitListFromFile(file).Select(u => u.Name));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
