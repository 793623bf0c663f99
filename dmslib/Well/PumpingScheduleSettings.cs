using System.Collections.Generic;

namespace dmslib
{
    /// <summary>
    /// Settings of the pumping-schedule view: units and custom selection per channel, and the page and filter shown
    /// </summary>
    public class PumpingScheduleSettings
    {
        public List<PumpingScheduleType.ChannelIntType> ChannelListSettings = new List<PumpingScheduleType.ChannelIntType>();
        /// <summary>0 main, 1 fluid, 2 proppant, 3 additives, 4 base, 5 custom</summary>
        public int pumpingScheduleViewFilterIndex1;
        /// <summary>0 current, 1 design, 2 both</summary>
        public int pumpingScheduleViewFilterIndex2 = 2;
    }
}
