/*
 * Access turns the option flags into a list of modules through GetModules, answers from a
 * process-wide cache when inMemory is set, and otherwise calls Check. Check reads the JSON licence
 * file, gets this computer's hardware code and validates each licence id in turn. The first
 * licence in which every required module is valid wins, and it reports the earliest expiry and any
 * warning among those modules. Any other outcome, including an exception, gives an all-default
 * Statuses with valid false, and most of those cases are logged through MyLog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using dmsl;
using dmsl.Extensions;
using dmsl.Models;
using Newtonsoft.Json;

namespace dmslib
{
    /// <summary>
    /// Licence check of the DMS desktop programs: the licence file in the config folder is
    /// validated by 004's LicenseLibrary for this computer's hardware code, and every module
    /// that the options name must be valid.
    /// </summary>
    public static class Checker
    {
        /// <summary>
        /// Each member is a separate bit, so callers can combine them; inMemory and WithExpDate
        /// have no entry in the modules table and so add no module.
        /// </summary>
        [Flags]
        public enum Options
        {
            None = 0,
            /// <summary>Keeps the result for the rest of the program's run</summary>
            inMemory = 1 << 0,
            /// <summary>Reports the expiry date and warnings (always filled in)</summary>
            WithExpDate = 1 << 1,
            /// <summary>The DMS base module</summary>
            CheckLicense = 1 << 2,
            /// <summary>The program's extra modules: job report</summary>
            Modules = 1 << 3,
            CheckAll = 1 << 4,
            FUM = 1 << 5,
            Monitoring = 1 << 6,
            BottomHole = 1 << 7,
            ppskd = 1 << 8,
            WVBhc = 1 << 9,
            WVBhp = 1 << 10,
            WVJobSimulation = 1 << 11
        }

        /// <summary>
        /// A default instance means not valid, with expDate left at DateTime.MinValue; Check
        /// returns one on every failure.
        /// </summary>
        public class Statuses
        {
            public bool valid;
            /// <summary>A module's validity (support) ends within 30 days</summary>
            public bool warning1;
            /// <summary>A module expires within 30 days</summary>
            public bool warning2;
            /// <summary>
            /// Local time of the earliest expiry among the required modules of the accepted
            /// licence.
            /// </summary>
            public DateTime expDate;
        }

        /// <summary>
        /// BottomHole and WVBhc both give BHC, and ppskd and WVJobSimulation both give
        /// JobSimulation; GetModules lists such a module once.
        /// </summary>
        static readonly Dictionary<Options, LicenseType.AppModules> modules = new Dictionary<Options, LicenseType.AppModules>()
        {
            { Options.CheckLicense, LicenseType.AppModules.DMS },
            { Options.Modules, LicenseType.AppModules.JobReport },
            { Options.CheckAll, LicenseType.AppModules.DataSender },
            { Options.FUM, LicenseType.AppModules.DataCreator },
            { Options.Monitoring, LicenseType.AppModules.Email },
            { Options.BottomHole, LicenseType.AppModules.BHC },
            { Options.ppskd, LicenseType.AppModules.JobSimulation },
            { Options.WVBhc, LicenseType.AppModules.BHC },
            { Options.WVBhp, LicenseType.AppModules.BHP },
            { Options.WVJobSimulation, LicenseType.AppModules.JobSimulation }
        };

        /// <summary>
        /// Shared by every caller for the life of the process and locked on each access; keys are
        /// licence path, "|" and the numeric flag value.
        /// </summary>
        static readonly Dictionary<string, Statuses> kept = new Dictionary<string, Statuses>();

        /// <summary>
        /// The modules that the options ask for; the DMS module when they name none
        /// </summary>
        public static List<LicenseType.AppModules> GetModules(Options options)
        {
            // Example: CheckLicense | Modules | inMemory (4 + 8 + 1 = 13) gives DMS and JobReport,
            // and BottomHole | WVBhc gives BHC once.
            List<LicenseType.AppModules> list = new List<LicenseType.AppModules>();
            foreach (KeyValuePair<Options, LicenseType.AppModules> m in modules)
                if ((options & m.Key) != 0 && !list.Contains(m.Value)) list.Add(m.Value);
            if (list.Count == 0) list.Add(LicenseType.AppModules.DMS);
            return list;
        }

        public static bool Access(MainData mainData, string licensePath, Options options, out Statuses statuses)
        {
            // The key holds the whole flag value, inMemory included, so the same modules asked for
            // with different flags are kept apart; e.g. "lic.json|13".
            string key = licensePath + "|" + (int)options;
            if ((options & Options.inMemory) != 0)
            {
                lock (kept)
                {
                    if (kept.TryGetValue(key, out Statuses saved))
                    {
                        statuses = saved;
                        return saved.valid;
                    }
                }
            }

            // Check runs outside the lock, so two callers that both miss the cache each run it,
            // and the later write stays.
            statuses = Check(mainData, licensePath, GetModules(options));

            // Invalid results are kept as well, so a failed check is not repeated for that key
            // during the run.
            if ((options & Options.inMemory) != 0) lock (kept) kept[key] = statuses;
            return statuses.valid;
        }

        private static Statuses Check(MainData mainData, string licensePath, List<LicenseType.AppModules> required)
        {
            Statuses statuses = new Statuses();
            try
            {
                if (!File.Exists(licensePath))
                {
                    MyLog.Write(mainData, "Licence file not found: " + licensePath);
                    return statuses;
                }
                string content = File.ReadAllText(licensePath);
                LicenseLibrary.LicenseFile file = JsonConvert.DeserializeObject<LicenseLibrary.LicenseFile>(content);
                // JSON that is "null", or that has no Licenses, returns the default without a log
                // line.
                if (file?.Licenses == null) return statuses;

                // Every licence is validated against this code, so without it no licence can be
                // accepted.
                if (!LicenseLibrary.GenerateHardwareCode(out string hardwareCode, out LicenseLibrary.Statuses hwStatus))
                {
                    MyLog.Write(mainData, "Licence: no hardware code (" + hwStatus + ")");
                    return statuses;
                }

                foreach (string licenseId in file.GetLicenseIds())
                {
                    // validated off the caller's (UI) thread: 004 continues on the context it was called from
                    LicenseType license = Task.Run(() => LicenseLibrary.ValidateLicenseAsync(licenseId, hardwareCode, content)).GetAwaiter().GetResult();
                    // One module object for each required module, looked up in this licence.
                    List<ModuleType> found = required.ConvertAll(m => license.Module(m));
                    // A licence that lacks any required valid module is skipped, and the next id
                    // is tried.
                    if (!found.TrueForAll(m => m.IsValid)) continue;

                    statuses.valid = true;
                    // Starting at MaxValue lets the loop keep the minimum; e.g. DMS expiring in 90
                    // days and JobReport in 20 gives the JobReport date.
                    statuses.expDate = DateTime.MaxValue;
                    foreach (ModuleType m in found)
                    {
                        if (m.ExpirationDateTimeUtc < statuses.expDate) statuses.expDate = m.ExpirationDateTimeUtc;
                        statuses.warning1 |= m.ValidityWarning;
                        statuses.warning2 |= m.ExpirationWarning;
                    }
                    // Converted once, after the minimum has been found among the UTC dates.
                    statuses.expDate = statuses.expDate.ToLocalTime();
                    return statuses;
                }
                // Reached only when no licence id has all the required modules valid.
                MyLog.Write(mainData, "Licence: no valid licence for " + string.Join(", ", required));
            }
            catch (Exception ex)
            {
                MyLog.Write(mainData, "Licence check failed: " + ex.Message);
            }
            // Reached after the log line above or after an exception; the caller gets a fresh
            // default instance.
            return new Statuses();
        }
    }
}
