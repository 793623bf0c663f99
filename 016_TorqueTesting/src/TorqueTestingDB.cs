/*
 * Holds the program's reference data and moves it to and from a JSON file. Load reads the file, or
 * writes and returns built-in defaults when the file is missing, and falls back to those defaults
 * on any read or parse error; Save writes the whole object back. RequiredTorque turns a bolt's
 * load and size and a lubricant's friction factor into a rounded torque. The Copy methods make
 * deep copies by a JSON round trip, which SettingsWindow uses to edit tools without touching the
 * live data.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using TorqueTesting.models;

namespace TorqueTesting {

    /// <summary>
    /// Every public property without JsonIgnore is written to and read from the file; the ignored
    /// ones are computed from Tools and FlangeTypes on each read and never stored.
    /// </summary>
    public class TorqueTestingDB
    {

        /// <summary>
        /// When a file lacks one of these lists, deserialization leaves the initializer's empty
        /// list in place rather than null.
        /// </summary>
        public List<Tool> Tools { get; set; } = new List<Tool>();
        public List<Flange> Flanges { get; set; } = new List<Flange>();
        public List<Bolt> Bolts { get; set; } = new List<Bolt>();
        public List<Lubricant> Lubricants { get; set; } = new List<Lubricant>();
        public Settings Settings { get; set; } = new Settings();

        /// <summary>
        /// These three have no initializer, so a file without them leaves them null.
        /// </summary>
        public string[] BoltLengths { get; set; }
        public string[] FlangePressureRatings { get; set; }
        public List<string> FlangeTypes { get; set; }

        [JsonIgnore]
        public string[] FlangeTypesAlphabetically { get => FlangeTypes.OrderBy(x => x).ToArray(); }

        /// <summary>
        /// A new list is built on every access, so adding to it never changes Tools.
        /// </summary>
        [JsonIgnore]
        public List<Tool> ToolsAlphabetically => Tools.OrderBy(x => x.TypeAndMfg).ToList();

        /// <summary>
        /// Gives one entry per distinct TypeAndMfg, in the order each first appears in Tools, not
        /// sorted.
        /// </summary>
        [JsonIgnore]
        public List<string> ToolTypes => Tools.GroupBy(x => x.TypeAndMfg).Select(x => x.First().TypeAndMfg).ToList();

        public static TorqueTestingDB Load( string filepath )
        {
            try
            {
                if ( File.Exists( filepath ) )
                {
                    var jsonString = File.ReadAllText( filepath );
                    var test = JsonSerializer.Deserialize<TorqueTestingDB>( jsonString );
                    return test;
                }
                else
                {
                    // default DB
                    TorqueTestingDB torqueTestingDB = DefaultDB();
                    // The defaults are written so that the next start finds a file; the caller
                    // gets a second, separately built default object with the same contents.
                    Save( filepath, torqueTestingDB);
                    return DefaultDB();
                }
            }
            catch
            {
                // Any exception, from reading or from JSON parsing, lands here; the user is told
                // and gets the defaults, and the unreadable file is left as it is.
                MessageBox.Show( "Cannot read DB file " +  filepath, "Error");
                return DefaultDB();
            }
        }

        /// <summary>
        /// Writes the whole database as one JSON string, replacing the file's contents.
        /// </summary>
        public static void Save(string filepath, TorqueTestingDB torqueTestingDB) {
            try {
                var jsonSring = JsonSerializer.Serialize(torqueTestingDB);
                File.WriteAllText(filepath, jsonSring);
            } catch (System.Exception ex) {
                // The user is told, as Load does for a file it cannot read.
                Debug.WriteLine(ex.Message);
                MessageBox.Show( "Cannot write DB file " +  filepath, "Error");
                
            }
        }

        /// <summary>
        /// Builds the built-in reference tables; Load uses it both for a missing file and after a
        /// read failure.
        /// </summary>
        private static TorqueTestingDB DefaultDB()
        {

            TorqueTestingDB torqueTestingDB = new TorqueTestingDB();

            torqueTestingDB.BoltLengths = new string[] { "4-3/4\"", "5-1/4\"", "5-3/4\"", "6\"", "6-1/4\"", "6-1/2\"", "7\"", "7-1/4\"", "7-1/2\"", "7-3/4\"", "8\"", "8-1/4\"", "8-1/2\"", "9\"", "9-1/4\"", "9 1/2\"", "9-3/4\"", "10\"", "10-1/4\"", "10-3/4\"", "11-1/4\"", "12-1/4\"", "13\"", "13-1/4\"", "14-1/4\"", "14-3/4\"", "15-3/4\"", "17-1/2\"", "18\"", "18-3/4\"", "19-1/2\"", "21\"", "22-1/2\"", "24-1/2\"", "26-3/4\"" };
            torqueTestingDB.FlangePressureRatings = new string[] { "5000 lb", "10000 lb", "15000 lb" };
            torqueTestingDB.FlangeTypes = new List<string>() { "BOP" };

            //"Standard" bolt/nut sizes for most flanges
            torqueTestingDB.Bolts.Add( new Bolt() { Size = "3/4\"", SizeInch = .75, LoadLbs = 21060, NutSize = "1-1/4\"" } );
            // Each bolt pairs a display size with the same size in inches, which RequiredTorque
            // uses, and the load in pounds that the torque is sized for.
            torqueTestingDB.Bolts.Add( new Bolt() { Size = "7/8\"", SizeInch = .875, LoadLbs = 29074, NutSize = "1-7/16\"" } );
            torqueTestingDB.Bolts.Add( new Bolt() { Size = "1\"", SizeInch = 1.0, LoadLbs = 38143, NutSize = "1-5/8\"" } );
            torqueTestingDB.Bolts.Add( new Bolt() { Size = "1-1/8\"", SizeInch = 1.125, LoadLbs = 49773, NutSize = "1-13/16\"" } );
            torqueTestingDB.Bolts.Add( new Bolt() { Size = "1-1/4\"", SizeInch = 1.25, LoadLbs = 62949, NutSize = "2\"" } );
            torqueTestingDB.Bolts.Add( new Bolt() { Size = "1-3/8\"", SizeInch = 1.375, LoadLbs = 77671, NutSize = "2-3/16\"" } );
            torqueTestingDB.Bolts.Add( new Bolt() { Size = "1-1/2\"", SizeInch = 1.5, LoadLbs = 93938, NutSize = "2-3/8\"" } );
            torqueTestingDB.Bolts.Add( new Bolt() { Size = "1-5/8\"", SizeInch = 1.625, LoadLbs = 111751, NutSize = "2-9/16\"" } );
            torqueTestingDB.Bolts.Add( new Bolt() { Size = "1-3/4\"", SizeInch = 1.75, LoadLbs = 131109, NutSize = "2-3/4\"" } );
            torqueTestingDB.Bolts.Add( new Bolt() { Size = "1-7/8\"", SizeInch = 1.875, LoadLbs = 152013, NutSize = "2-15/16\"" } );
            torqueTestingDB.Bolts.Add( new Bolt() { Size = "2\"", SizeInch = 2.0, LoadLbs = 174462, NutSize = "3-1/8\"" } );
            torqueTestingDB.Bolts.Add( new Bolt() { Size = "2-1/8\"", SizeInch = 2.125, LoadLbs = 198456, NutSize = "3-5/16\"" } );
            torqueTestingDB.Bolts.Add( new Bolt() { Size = "2-1/4\"", SizeInch = 2.25, LoadLbs = 223996, NutSize = "3-1/2\"" } );
            torqueTestingDB.Bolts.Add( new Bolt() { Size = "2-1/2\"", SizeInch = 2.5, LoadLbs = 253075, NutSize = "3-7/8\"" } );
            torqueTestingDB.Bolts.Add( new Bolt() { Size = "3\"", SizeInch = 3.0, LoadLbs = 370672, NutSize = "4-5/8\"" } );

            //Lubricants
            torqueTestingDB.Lubricants.Add( new Lubricant() { Id = "Molybdenum", Name = "Molybdenum", KFactor = .1 } );
            // KFactor is the multiplier RequiredTorque applies; the values run from 0.1 up to 0.44
            // for dry steel, so an unlubricated joint needs over four times the torque that
            // molybdenum needs.
            torqueTestingDB.Lubricants.Add( new Lubricant() { Id = "Moly_LeadOxide_Graphite", Name = "Moly/Lead Oxide/Graphite", KFactor = .125 } );
            torqueTestingDB.Lubricants.Add( new Lubricant() { Id = "CopperGraphite", Name = "Copper & Graphite", KFactor = .14 } );
            torqueTestingDB.Lubricants.Add( new Lubricant() { Id = "NickelGraphite", Name = "Nickel & Graphite", KFactor = .15 } );
            torqueTestingDB.Lubricants.Add( new Lubricant() { Id = "APISA2", Name = "API SA2", KFactor = .157 } );
            torqueTestingDB.Lubricants.Add( new Lubricant() { Id = "Dry Steel", Name = "Dry Steel", KFactor = 0.44 } );

            // Each sequence lists every bolt number from 1 to the bolt count exactly once, in
            // tightening order; a size can appear more than once, as 5-1/8" does with 8 and 12
            // bolts, so Size alone does not pick a flange.
            torqueTestingDB.Flanges.Add(new Flange() { Size = "1-13/16\"", TighteningSequence = new int[] { 1, 5, 3, 7, 2, 6, 4, 8 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "2-1/16\"", TighteningSequence = new int[] { 1, 5, 3, 7, 2, 6, 4, 8 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "2-9/16\"", TighteningSequence = new int[] { 1, 5, 3, 7, 2, 6, 4, 8 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "3-1/16\"", TighteningSequence = new int[] { 1, 5, 3, 7, 2, 6, 4, 8 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "4-1/16\"", TighteningSequence = new int[] { 1, 5, 3, 7, 2, 6, 4, 8 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "5-1/8\"", TighteningSequence = new int[] { 1, 5, 3, 7, 2, 6, 4, 8 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "5-1/8\"", TighteningSequence = new int[] { 1, 5, 9, 3, 7, 11, 2, 6, 10, 4, 8, 12 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "7-1/16\"", TighteningSequence = new int[] { 1, 5, 9, 3, 7, 11, 2, 6, 10, 4, 8, 12 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "9\"", TighteningSequence = new int[] { 1, 5, 9, 3, 7, 11, 2, 6, 10, 4, 8, 12 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "11\"", TighteningSequence = new int[] { 1, 5, 9, 3, 7, 11, 2, 6, 10, 4, 8, 12 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "7-1/16\"", TighteningSequence = new int[] { 1, 9, 5, 13, 3, 11, 7, 15, 2, 10, 6, 14, 4, 12, 8, 16 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "9\"", TighteningSequence = new int[] { 1, 9, 5, 13, 3, 11, 7, 15, 2, 10, 6, 14, 4, 12, 8, 16 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "11\"", TighteningSequence = new int[] { 1, 9, 5, 13, 3, 11, 7, 15, 2, 10, 6, 14, 4, 12, 8, 16 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "13-5/8\"", TighteningSequence = new int[] { 1, 9, 5, 13, 3, 11, 7, 15, 2, 10, 6, 14, 4, 12, 8, 16 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "11\"", TighteningSequence = new int[] { 1, 13, 5, 17, 9, 3, 15, 7, 19, 11, 2, 14, 6, 18, 10, 4, 16, 8, 20, 12 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "13-5/8\"", TighteningSequence = new int[] { 1, 13, 5, 17, 9, 3, 15, 7, 19, 11, 2, 14, 6, 18, 10, 4, 16, 8, 20, 12 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "16-3/4\"", TighteningSequence = new int[] { 1, 13, 5, 17, 9, 3, 15, 7, 19, 11, 2, 14, 6, 18, 10, 4, 16, 8, 20, 12 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "18-3/4\"", TighteningSequence = new int[] { 1, 13, 5, 17, 9, 3, 15, 7, 19, 11, 2, 14, 6, 18, 10, 4, 16, 8, 20, 12 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "26-3/4\"", TighteningSequence = new int[] { 1, 13, 5, 17, 9, 3, 15, 7, 19, 11, 2, 14, 6, 18, 10, 4, 16, 8, 20, 12 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "16-3/4\"", TighteningSequence = new int[] { 1, 9, 17, 5, 13, 21, 3, 11, 19, 7, 15, 23, 2, 10, 18, 6, 14, 22, 4, 12, 20, 8, 16, 24 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "18-3/4\"", TighteningSequence = new int[] { 1, 9, 17, 5, 13, 21, 3, 11, 19, 7, 15, 23, 2, 10, 18, 6, 14, 22, 4, 12, 20, 8, 16, 24 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "21-1/4\"", TighteningSequence = new int[] { 1, 9, 17, 5, 13, 21, 3, 11, 19, 7, 15, 23, 2, 10, 18, 6, 14, 22, 4, 12, 20, 8, 16, 24 }, });
            torqueTestingDB.Flanges.Add(new Flange() { Size = "26-3/4\"", TighteningSequence = new int[] { 1, 9, 17, 5, 13, 21, 3, 11, 19, 7, 15, 23, 2, 10, 18, 6, 14, 22, 4, 12, 20, 8, 16, 24 }, });

            //tools
            torqueTestingDB.Tools.Add( new Tool() { SerialNumber = "XXX", Type = "2000x", Manufacturer = "Enerpac", KFactor = 0.204 } );
            // Tool KFactor values are stored with each tool and are not used by RequiredTorque.
            torqueTestingDB.Tools.Add(new Tool() { SerialNumber = "XXX", Type = "2000x Ultra Slim", Manufacturer = "Enerpac", KFactor = .200 });
            torqueTestingDB.Tools.Add(new Tool() { SerialNumber = "XXX", Type = "4000x", Manufacturer = "Enerpac", KFactor = .4175 });
            torqueTestingDB.Tools.Add(new Tool() { SerialNumber = "XXX", Type = "4000x Ultra Slim", Manufacturer = "Enerpac", KFactor = .43 });
            torqueTestingDB.Tools.Add(new Tool() { SerialNumber = "XXX", Type = "800x", Manufacturer = "Enerpac", KFactor = .800 });

            torqueTestingDB.Tools.Add(new Tool() { SerialNumber = "XXX", Type = "XLCT 2x", Manufacturer = "Hytorc", KFactor = 0.1687 });
            torqueTestingDB.Tools.Add(new Tool() { SerialNumber = "XXX", Type = "XLCT 4x", Manufacturer = "Hytorc", KFactor = 0.3855 });
            torqueTestingDB.Tools.Add(new Tool() { SerialNumber = "XXX", Type = "XLCT 8x", Manufacturer = "Hytorc", KFactor = 0.8141 });

            return torqueTestingDB;
        }

        /// <summary>
        /// Multiplies friction factor, bolt load and diameter, then divides by 12 to turn
        /// inch-pounds into foot-pounds and rounds to a whole number.
        /// </summary>
        public static double RequiredTorque( Bolt bolt, Lubricant lubricant )
        {
            // For a 1" bolt with molybdenum: 0.1 × 38143 × 1.0 / 12 = 317.86, which rounds to 318.
            double torque = lubricant.KFactor * bolt.LoadLbs * bolt.SizeInch / 12;
            // Math.Round with no mode rounds halves to the even neighbour, so 317.5 gives 318 and
            // 318.5 also gives 318.
            return System.Math.Round( torque, 0 );
        }

        /// <summary>
        /// Uses only the setup's bolt and lubricant, never the tool's KFactor or any instance data;
        /// the whole-number result is cast to float. A setup with no bolt or lubricant makes
        /// RequiredTorque throw a NullReferenceException.
        /// </summary>
        public float GetTorqueSetpoint( FlangeSetup flangeSetup )
        {
            return (float)RequiredTorque( flangeSetup.Bolt, flangeSetup.Lubricant );
        }

        /// <summary>
        /// Makes a deep copy by serializing to JSON and reading it back: only what System.Text.Json
        /// writes survives, so JsonIgnore properties and anything not serialized come back at their
        /// defaults.
        /// </summary>
        public static T Copy<T>( T obj ) {
            var jsonString = JsonSerializer.Serialize(obj);
            return JsonSerializer.Deserialize<T>(jsonString);
        }
        /// <summary>
        /// Uses the same round trip for this object, giving SettingsWindow an independent set of
        /// lists and tools to edit.
        /// </summary>
        public TorqueTestingDB Copy() {
            var jsonString = JsonSerializer.Serialize(this);
            return JsonSerializer.Deserialize<TorqueTestingDB>(jsonString);
        }
    }
}
