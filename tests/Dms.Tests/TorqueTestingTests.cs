/*
 * Tests TestingData, which tracks the tightening of a flange's nuts against a setpoint derived
 * from the bolt and lubricant data in TorqueTestingDB. It also covers saving and loading that
 * state as JSON, and DmsDB.ClearJob. Db() builds a database with one entry of each kind, so
 * TestingData starts on that flange, bolt and lubricant. The sequence test depends on call order:
 * SetCurrentTorque updates the current nut, NextNut moves along the tightening sequence, and
 * NextFlange starts the next flange.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TorqueTesting;
using TorqueTesting.models;
using Xunit;

namespace Dms.Tests
{
    public class TorqueTestingTests
    {
        private static TorqueTestingDB Db()
        {
            var db = new TorqueTestingDB { FlangeTypes = new List<string> { "BOP" }, FlangePressureRatings = new[] { "5000 lb" }, BoltLengths = new[] { "6\"" } };
            // The tightening sequence counts from 1, so the nuts get bolt positions 0, 2, 1, 3.
            db.Flanges.Add(new Flange { Size = "2-1/16\"", TighteningSequence = new[] { 1, 3, 2, 4 } });
            db.Bolts.Add(new Bolt { Size = "1\"", SizeInch = 1.0, LoadLbs = 38143, NutSize = "1-5/8\"" });
            db.Lubricants.Add(new Lubricant { Id = "Molybdenum", Name = "Molybdenum", KFactor = .1 });
            db.Tools.Add(new Tool { SerialNumber = "1", Type = "2000x", Manufacturer = "Enerpac", KFactor = 0.204 });
            return db;
        }

        [Fact]
        public void SetpointComesFromBoltAndLubricant()
        {
            var data = new TestingData(Db());
            // 0.1 x 38143 lbs x 1.0 in / 12 = 317.86 ft-lbs, rounded
            Assert.Equal(318f, data.CurrentTorqueSetpoint);
            // The overtight limit is 10% above the setpoint: 318 * 1.1 = 349.8.
            Assert.Equal(318f * 1.1f, data.CurrentTorqueOvertight, 3);
        }

        [Fact]
        public void NutsAreTorquedInSequenceThenSavedAndLoaded()
        {
            var data = new TestingData(Db());
            int torqued = 0, overtight = 0;
            data.NutTorqued += s => torqued++;
            data.NutOvertigh += s => overtight++;
            var start = new DateTime(2026, 1, 1, 8, 0, 0);

            Assert.Equal(new[] { 0, 2, 1, 3 }, Array.ConvertAll(data.CurrentFlangeData.Nuts, n => n.BoltPosition));
            // 100 is below 318, so the nut is in progress. Reaching 318 marks it torqued and
            // raises NutTorqued.
            data.SetCurrentTorque(100, start);
            Assert.Equal(NutData.NutStates.InProgress, data.CurrentNutStatus);
            data.SetCurrentTorque(318, start.AddSeconds(1));
            Assert.Equal(NutData.NutStates.Torqued, data.CurrentNutStatus);
            Assert.True(data.NextNutsNotStarted);
            data.NextNut();
            // 400 is above 349.8, so the second nut is overtightened and raises NutOvertigh
            // instead.
            data.SetCurrentTorque(400, start.AddSeconds(2));
            Assert.Equal(NutData.NutStates.Overtightened, data.CurrentNutStatus);
            Assert.Equal((1, 1), (torqued, overtight));
            Assert.False(data.CurrentFlangeData.AllNutsTorqued);
            for (int i = 0; i < 2; i++)
            {
                data.NextNut();
                // 320 lies between 318 and 349.8, so the last two nuts are torqued.
                data.SetCurrentTorque(320, start.AddSeconds(3 + i));
            }
            Assert.True(data.LastNut);
            // AllNutsTorqued holds even though one nut was overtightened. StartTime is the time of
            // the first torque reading.
            Assert.True(data.CurrentFlangeData.AllNutsTorqued);
            Assert.Equal(start, data.CurrentFlangeData.StartTime);

            data.NextFlange();
            // Flange numbers count from 1, while the saved CurrentFlangeIndex counts from 0.
            Assert.Equal(2, data.CurrentFlangeNumber);
            Assert.Equal(NutData.NutStates.NotStarted, data.CurrentNutStatus);

            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            try
            {
                TestingData.Save(file, data);
                var loaded = TestingData.Load(file);
                Assert.Equal(2, loaded.Flanges.Count);
                Assert.True(loaded.Flanges[0].AllNutsTorqued);
                // Each nut keeps its highest torque, which is 400 for the second nut.
                Assert.Equal(400f, loaded.Flanges[0].Nuts[1].TorqueMax);
                Assert.Equal("Enerpac", loaded.Tool.Manufacturer);
                Assert.Equal(1, loaded.CurrentFlangeIndex);
            }
            finally
            {
                File.Delete(file);
            }
            // Loading a file that no longer exists returns null rather than throwing.
            Assert.Null(TestingData.Load(file));
        }

        [Fact]
        public void ClearingTheJobEndsTheRunningJob()
        {
            // ClearJob runs here with null as the second constructor argument.
            var dmsDB = new DmsDB(new dmslib.MainData { myIp = "127.0.0.1" }, null, new Settings());
            dmsDB.Job = new dmslib.JobType { identifier = "1" };
            dmsDB.JobRunning = true;

            dmsDB.ClearJob();

            Assert.Null(dmsDB.Job);
            Assert.False(dmsDB.JobRunning);
        }
    }
}
