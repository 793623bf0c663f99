namespace CloudExport.Common.Models.NamedPipe
{
    /// <summary>
    /// Asks the data reader for its total channels
    /// </summary>
    public class GetTotalChannelsRequest : namedpipe.NamedPipeRequest
    {
    }

    /// <summary>
    /// Reply: the request has been carried out
    /// </summary>
    public class ACK
    {
    }
}
