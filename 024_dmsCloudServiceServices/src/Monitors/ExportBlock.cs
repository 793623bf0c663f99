namespace dmsCloudService.Services.Monitors
{
    /// <summary>
    /// Key of an export block: the channels of a job's unit that share the same last processed time.
    /// A record, so that a key rebuilt for each look-up finds the stored one.
    /// </summary>
    public record ExportBlock(string JobIdentifier, string UnitConnection, string LastProcessed);
}
