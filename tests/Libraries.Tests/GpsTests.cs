/*
 * Tests NMEA 0183 parsing and the two GPS sources. ParseNmea0183 turns GGA sentences into signed
 * decimal degrees and ZDA sentences into a date and time. GPSSimulator raises positions on its
 * route, and Nmea0183_COM reads sentences from a pseudo-terminal pair. Positions arrive through
 * OnNewPosition and are gathered in a BlockingCollection, so each test can wait for them with a
 * timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using gpslib;
using serialportlib;
using Xunit;

namespace Libraries.Tests
{
    public class GpsTests
    {
        private const string Gga = "$GPGGA,123519,4807.038,N,01131.000,W,1,08,0.9,545.4,M,46.9,M,,*47";

        [Fact]
        public void GgaGivesSignedDecimalDegrees()
        {
            var parser = new ParseNmea0183();
            Assert.True(parser.TryParse(Gga, out var type));
            Assert.Equal("$GPGGA", type);
            // The field is degrees and minutes: 48 + 7.038/60 = 48.1173.
            Assert.Equal(48.1173, parser.Latitude.Value, 4);
            // West makes the longitude negative: −(11 + 31/60) = −11.516667.
            Assert.Equal(-11.516667, parser.Longitude.Value, 5);

            // A sentence without a checksum is accepted too.
            Assert.True(parser.TryParse("$GPGGA,000000,3352.128,S,15112.558,E,1,08,0.9,10,M,,M,,", out _));
            // South is negative, −(33 + 52.128/60) = −33.8688, and east positive, 151 + 12.558/60
            // = 151.2093.
            Assert.Equal(-33.8688, parser.Latitude.Value, 4);
            Assert.Equal(151.209300, parser.Longitude.Value, 4);
        }

        [Fact]
        public void ZdaGivesDateAndTimeAndOtherSentencesAreRefused()
        {
            var parser = new ParseNmea0183();
            Assert.True(parser.TryParse("$GPZDA,201530.250,04,07,2002,00,00*60", out var type));
            Assert.Equal("$GPZDA", type);
            // Date holds the date only.
            Assert.Equal(new DateTime(2002, 7, 4), parser.Date);
            // Time, taken in UTC, has the time of day 20:15:30.250.
            Assert.Equal(new TimeSpan(0, 20, 15, 30, 250), parser.Time.Value.ToUniversalTime().TimeOfDay);

            // Other sentence types are refused, but their type is still reported.
            Assert.False(parser.TryParse("$GPRMC,123519,A,4807.038,N,01131.000,E", out type));
            Assert.Equal("$GPRMC", type);
            // A GGA with empty position fields and fix quality 0 is refused.
            Assert.False(parser.TryParse("$GPGGA,123519,,,,,0", out _));
        }

        [Fact]
        public void ZdaWithTwoFractionalDigitsGivesTheUtcTimeAsWritten()
        {
            var parser = new ParseNmea0183();
            Assert.True(parser.TryParse("$GPZDA,201530.25,04,07,2002,00,00*67", out _));
            // DateAndTime is expected without the fractional seconds.
            Assert.Equal(new DateTime(2002, 7, 4, 20, 15, 30), parser.DateAndTime);
            // .25 is read as a fraction of a second, 250 ms, not 25 ms.
            Assert.Equal(new TimeSpan(0, 20, 15, 30, 250), parser.Time.Value.TimeOfDay);
        }

        [Fact]
        public void SimulatorRaisesPositionsOnItsRoute()
        {
            var simulator = new GPSSimulator(0);
            var positions = new BlockingCollection<(double lat, double lon)>();
            simulator.OnNewPosition += (time, lat, lon) => positions.Add((lat, lon));
            simulator.Start();
            try
            {
                // The first position must arrive within 3 s and match the route's first point to
                // within 0.01 degrees.
                Assert.True(positions.TryTake(out var position, TimeSpan.FromSeconds(3)));
                var expected = GPSSimulator.GetCoords(0);
                Assert.Equal(expected.latitude, position.lat, 0.01);
                Assert.Equal(expected.longitude, position.lon, 0.01);
            }
            finally
            {
                simulator.Stop();
            }
            Assert.False(simulator.IsStarted);
        }

        [Fact]
        public void SerialReceiverRaisesOnePositionPerGgaSentenceAfterARestart()
        {
            using var pty = new PtyPair();
            // The receiver reads end A while the test writes raw bytes into end B as the device.
            using var gps = new Nmea0183_COM(pty.A, 9600);
            var device = SerialPortPlatformSpecific.New(pty.B, 9600);
            var positions = new BlockingCollection<(double lat, double lon)>();
            gps.OnNewPosition += (time, lat, lon) => positions.Add((lat, lon));
            gps.Start();
            // A second Start must not add a second reader: exactly one position is expected below.
            gps.Start();
            device.Open();
            try
            {
                Assert.True(gps.IsStarted);
                // A sentence split over two writes, after some noise
                device.Send(Encoding.ASCII.GetBytes("noise\r\n" + Gga[..20]));
                Thread.Sleep(50);
                device.Send(Encoding.ASCII.GetBytes(Gga[20..] + "\r\n"));

                Assert.True(positions.TryTake(out var position, TimeSpan.FromSeconds(3)));
                Assert.Equal(48.1173, position.lat, 4);
                // No second position may follow within 300 ms, so the sentence was neither split
                // into two nor read twice.
                Assert.False(positions.TryTake(out _, TimeSpan.FromMilliseconds(300)));
            }
            finally
            {
                device.Close();
            }
        }
    }
}
