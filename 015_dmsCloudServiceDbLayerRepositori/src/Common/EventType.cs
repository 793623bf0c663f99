namespace dmsCloudService.Common.Enums
{
    /// <summary>
    /// Type of an event; stored as int in [{job}_Events].[TypeOfEvent].
    /// Its names match the channel names of the "Events" export settings.
    /// </summary>
    public enum EventType
    {
        Event = 0,
        Warning = 1,
        Alarm = 2
    }
}
