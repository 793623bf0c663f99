namespace CloudExport.App.Services
{
    /// <summary>
    /// Base of the app's background services: their logger and the delays of their loops
    /// </summary>
    public abstract class BaseHostedService : BackgroundService
    {
        protected readonly ILogger _logger;
        protected TimeSpan refreshDelay = TimeSpan.FromSeconds(5);
        protected TimeSpan errorDelay = TimeSpan.FromSeconds(10);
        protected TimeSpan importDelay = TimeSpan.FromSeconds(1);
        protected TimeSpan importJobPropertiesDelay = TimeSpan.FromSeconds(10);

        protected BaseHostedService(ILogger logger)
        {
            _logger = logger;
        }
    }
}
