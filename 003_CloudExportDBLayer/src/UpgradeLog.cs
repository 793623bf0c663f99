using DbUp.Engine.Output;
using NLog;

namespace CloudExport.DBLayer;

public class UpgradeLog : IUpgradeLog
{
	private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

	public void WriteInformation(string mess, params object[] args)
	{
		_logger.Info(mess, args);
	}
	public void WriteWarning(string mess, params object[] args)
	{
		_logger.Warn(mess, args);
	}
	public void WriteError(string mess, params object[] args)
	{
		_logger.Error(mess, args);
	}
}
