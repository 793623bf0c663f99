namespace dmslib
{
    /// <summary>
    /// Settings of the bottom-hole, wireline and pumping-schedule programs
    /// </summary>
    public partial class LDData
    {
        public BottomHoleSettings bottomHoleSettings;
        public WirelineSettingsType wirelineSettings;
        public PumpingScheduleSettings pumpingScheduleSettings;
    }
}
