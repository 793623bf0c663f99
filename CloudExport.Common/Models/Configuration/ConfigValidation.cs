/*
 * Collects every problem in an AppConfig rather than stopping at the first one, so a single
 * message can list them all. Both jobs are checked the same way, and then the two data streams are
 * checked against each other.
 */
using CloudExport.Common.Enums;
using System.Collections.Generic;
using System.Linq;

namespace CloudExport.Common.Models.Configuration
{
    public static class ConfigValidation
    {
        /// <summary>
        /// Checks the settings that the data reader cannot run with
        /// </summary>
        /// <param name="message">what is wrong, empty if nothing</param>
        public static bool CheckAppConfig(AppConfig appConfig, out string message)
        {
            var errors = new List<string>();

            if (appConfig == null)
            {
                message = "No configuration";
                return false;
            }

            CheckJob("Job 1", appConfig.JobSettings, appConfig.DataPorts, errors);
            CheckJob("Job 2", appConfig.JobSettings2, appConfig.DataPorts2, errors);

            // Only a clash counts: the same port number is allowed while at most one of the
            // streams has TCP/IP enabled.
            if (appConfig.DataStreamSettings.TcpIpIsEnabled && appConfig.DataStreamSettings2.TcpIpIsEnabled
                && appConfig.DataStreamSettings.Port == appConfig.DataStreamSettings2.Port)
                errors.Add($"Both data streams use port {appConfig.DataStreamSettings.Port}");

            // Errors are joined one per line; with no errors the message is empty and the result
            // is true.
            message = string.Join("\n", errors);
            return errors.Count == 0;
        }

        private static void CheckJob(string name, JobSettings jobSettings, List<PortConfig_Base> ports, List<string> errors)
        {
            // A disabled job may keep a period of 0 or less.
            if (jobSettings.IsEnabled && jobSettings.BaseRecordingPeriodSec <= 0)
                errors.Add($"{name}: recording period must be greater than 0");

            for (int p = 0; p < ports.Count; p++)
            {
                var port = ports[p];
                // Names the port by its 1-based place, e.g. the third port of Job 2, of type AB,
                // reads "Job 2, port 3 (AB)".
                var portName = $"{name}, port {p + 1} ({port.PortType})";

                // Catches a port whose class does not fit its PortType, e.g. one that was created
                // for one type and whose PortType was changed afterwards.
                if (port.GetType() != PortConfigTypes.GetPortConfigType(port.PortType))
                    errors.Add($"{portName}: settings do not match the port type");

                if (port is PortConfig_AsciiBase ascii && ascii.GetDataSeparator() == ascii.GetDecimalSeparator())
                    errors.Add($"{portName}: data separator and decimal separator are the same");

                // Only Value and Status channels are compared, and empty ids are grouped too, so
                // two such channels both left with an empty ChannelUId are reported.
                var duplicateIds = port.ChannelList.Where(c => c.DataType == ChannelDataTypes.Value || c.DataType == ChannelDataTypes.Status)
                    .GroupBy(c => c.ChannelUId).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
                if (duplicateIds.Count > 0)
                    errors.Add($"{portName}: channel id used more than once: {string.Join(", ", duplicateIds)}");
            }
        }
    }
}
