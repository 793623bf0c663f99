/*
 * Matches a saved list of channel views against the servers that hold them and fills in display
 * names. ReadDatabases builds one DatabaseType per server IP with its job list. It reads unit and
 * channel lists only for the jobs and units the channels name, drops channels it cannot find and
 * marks the others selected. CheckAndModifyChannelList is the combined entry point: it retargets
 * the list to a chosen job, calls ReadDatabases, warns about lost channels, and then calls
 * RenameChannelAcordingLanguage to copy names from the loaded tree. A separate DB instance is
 * built for each server from GetConnectionString.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using dct;

namespace dmslib
{
    public partial class DB
    {
        /// <summary>
        /// Reads the servers, jobs, units and channels that a channel list refers to. Channels that are not found
        /// are removed from the list; the ones found are marked selected. dbIndex and jobIndex point at the job of
        /// the first channel (-1 if none).
        /// </summary>
        public static List<DatabaseType> ReadDatabases(List<ChannelViewType> channels, MainData mainData, List<ServerIpAndPortType> serverList, LngDictionary dictionary, out int dbIndex, out int jobIndex)
        {
            // The outputs are set to -1 first, so they stay -1 when every channel is removed.
            dbIndex = -1;
            jobIndex = -1;
            List<DatabaseType> databases = new List<DatabaseType>();
            // First pass: one entry per distinct serverIp, so each server's job list is read only
            // once, however many channels point at it.
            foreach (ChannelViewType channel in channels)
            {
                DatabaseType database = databases.Find(x => x.ip == channel.serverIp);
                if (database == null)
                {
                    database = new DatabaseType() { ip = channel.serverIp, port = mainData.SQLServerName };
                    // Only the job list is read here; units and channels are read in the second
                    // pass, and only for the jobs and units that a channel asks for.
                    database.jobList = new DB(GetConnectionString(channel.serverIp, mainData), mainData).ReadJobList();
                    databases.Add(database);
                }
            }

            // The loop walks backwards so that RemoveAt does not shift the indexes of channels
            // still to be visited.
            for (int c = channels.Count - 1; c >= 0; c--)
            {
                ChannelViewType channel = channels[c];
                // The first pass added an entry for every serverIp, so this lookup always finds a
                // database.
                DatabaseType database = databases.Find(x => x.ip == channel.serverIp);
                JobType job = database.jobList.Find(x => x.identifier == channel.identifier);
                ChannelType found = null;
                if (job != null)
                {
                    DB db = new DB(GetConnectionString(database.ip, mainData), mainData);
                    // An empty unit list counts as not yet read. A job is therefore read once and
                    // then reused by later channels of the same job, as long as the read returned
                    // units.
                    if (job.unitList.Count == 0) job.unitList = db.ReadUnitList(job.identifier, dictionary);
                    UnitType unit = job.unitList.Find(x => x.connection == channel.unitConnection);
                    if (unit != null)
                    {
                        if (unit.channelList.Count == 0) unit.channelList = db.ReadChannelList(job.identifier, unit.connection, dictionary);
                        found = unit.channelList.Find(x => x.name == channel.channelName);
                    }
                }
                // The mark is set on the shared tree, so the returned databases carry which
                // channels were kept.
                if (found == null) channels.RemoveAt(c);
                else found.isSelected = true;
            }

            if (channels.Count > 0)
            {
                // channels[0] survived the loop, so its server and job were found, and both
                // indexes are non-negative here.
                dbIndex = databases.FindIndex(x => x.ip == channels[0].serverIp);
                jobIndex = databases[dbIndex].jobList.FindIndex(x => x.identifier == channels[0].identifier);
            }
            return databases;
        }

        /// <summary>
        /// Gives the channels the job name and the user names of the program's language
        /// </summary>
        public static void RenameChannelAcordingLanguage(List<ChannelViewType> channels, List<DatabaseType> databases, MainData mainData, LngDictionary dictionary)
        {
            // A null list makes this a no-op.
            if (channels == null || databases == null) return;
            foreach (ChannelViewType channel in channels)
            {
                // The null-conditional chain skips any channel whose server, job, unit or channel
                // is not in the loaded tree instead of failing.
                JobType job = databases.Find(x => x.ip == channel.serverIp)?.jobList.Find(x => x.identifier == channel.identifier);
                UnitType unit = job?.unitList.Find(x => x.connection == channel.unitConnection);
                ChannelType found = unit?.channelList.Find(x => x.name == channel.channelName);
                if (found == null) continue;
                channel.jobName = job.name;
                channel.unitName = unit.name;
                // With no dictionary, the stored user names are used as they are. Units pass
                // nameUser to ExcludeTranslation, while channels pass channelTranslations.
                channel.unitNameUser = dictionary == null ? unit.nameUser : dictionary.ExcludeTranslation(unit.nameUser, unit.name);
                channel.channelNameUser = dictionary == null ? found.nameUser : dictionary.ExcludeTranslation(found.channelTranslations, found.name);
                // This name is only filled when empty, so a value already set on the view is kept.
                if (string.IsNullOrEmpty(channel.channelUnitNameUser)) channel.channelUnitNameUser = found.unitUser;
            }
        }

        /// <summary>
        /// True if the channel's server, job, unit and channel are there
        /// </summary>
        public static bool CheckIfChannelExists(ChannelViewType channel, MainData mainData)
        {
            // Reads the whole channel list of the channel's unit with no dictionary and only
            // compares names.
            DB db = new DB(GetConnectionString(channel.serverIp, mainData), mainData);
            return db.ReadChannelList(channel.identifier, channel.unitConnection, null).Exists(x => x.name == channel.channelName);
        }

        /// <summary>
        /// Moves a loaded channel list to the selected job ("server;identifier") and reads that job. Channels
        /// that the job lacks are dropped, with a warning when showMessages is set. False if none is left.
        /// </summary>
        public bool CheckAndModifyChannelList(Window owner, List<ChannelViewType> channels, string selectedJob, MainData mainData, LngDictionary dictionary, bool showMessages,
            ref List<DatabaseType> databases, ref int dbIndex, ref int jobIndex)
        {
            if (channels == null) return false;
            // selectedJob is split on ';'. Only exactly two parts (server and job identifier)
            // retarget the list; null, empty or other shapes leave the channels pointing where
            // they were.
            string[] job = (selectedJob ?? "").Split(';');
            if (job.Length == 2) RenameServerAndJobIdInChannelList(channels, job[0], mainData.SQLServerName, job[1]);

            // The count before reading is kept because ReadDatabases removes missing channels, and
            // a smaller count afterwards means some were lost.
            int count = channels.Count;
            // The caller's databases and indexes are replaced by the result of this read.
            databases = ReadDatabases(channels, mainData, null, dictionary, out dbIndex, out jobIndex);
            if (channels.Count == 0)
            {
                if (showMessages) ShowWarning(owner, dictionary, "CannotFindLoadedChannelsInChosenJob!");
                return false;
            }
            if (channels.Count != count && showMessages) ShowWarning(owner, dictionary, "CannotFindSomeLoadedChannelsInChosenJob");
            // Renaming runs after pruning, so only channels found in the tree are renamed.
            RenameChannelAcordingLanguage(channels, databases, mainData, dictionary);
            return true;
        }

        private static void ShowWarning(Window owner, LngDictionary dictionary, string key)
        {
            // Without a dictionary, or when Translate returns null, the key itself is shown as the
            // text.
            string text = dictionary?.Translate(key) ?? key;
            string caption = dictionary?.Translate("Warning!") ?? "Warning!";
            // With no owner window the message box is shown without an owner.
            if (owner != null) MessageBox.Show(owner, text, caption);
            else MessageBox.Show(text, caption);
        }
    }
}
