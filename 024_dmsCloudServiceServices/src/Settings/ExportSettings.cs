/*
 * Export configuration that Program binds from the ExportSettings section as a list of these, each
 * with a setting type, a language and per-unit choices. A unit may be marked None, select all
 * channels or list channels by name, each with a special-privileges flag.
 */
using System.Collections.Generic;
using dmsCloudService.Services.Enums;

namespace dmsCloudService.Services.Settings
{
    public class ExportSettings
    {
        public SettingType SettingsType { get; set; }

        public Language Language { get; set; }

        public List<ExportUnitSettings> Units { get; set; }
    }

    /// <summary>
    /// What to export of one unit (by connection) or of "Events" / "Job Properties"
    /// </summary>
    public class ExportUnitSettings
    {
        public string Connection { get; set; }

        public bool None { get; set; }

        public AllChannelsSettings AllChannels { get; set; } = new AllChannelsSettings();

        public List<ChannelSettings> Channels { get; set; } = new List<ChannelSettings>();
    }

    public class AllChannelsSettings
    {
        public bool Selected { get; set; }

        public bool RequiresSpecialPrivileges { get; set; }
    }

    public class ChannelSettings
    {
        public string Name { get; set; }

        public bool RequiresSpecialPrivileges { get; set; }
    }
}
