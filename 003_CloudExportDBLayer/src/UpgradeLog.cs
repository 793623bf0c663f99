/*
 * Forwards DbUp's upgrade log output to NLog, mapping each DbUp level to the NLog level of the
 * same name, with information going to Info. The format string and arguments are passed through
 * unchanged, so NLog performs the placeholder formatting and attaches the exception where one is
 * given.
 */
using DbUp.Engine.Output;
using NLog;

namespace CloudExport.DBLayer;

public class UpgradeLog : IUpgradeLog
{
	private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

	public void LogTrace(string format, params object[] args)
	{
		_logger.Trace(format, args);
	}
	public void LogDebug(string format, params object[] args)
	{
		_logger.Debug(format, args);
	}
	public void LogInformation(string format, params object[] args)
	{
		_logger.Info(format, args);
	}
	public void LogWarning(string format, params object[] args)
	{
		_logger.Warn(format, args);
	}
	public void LogError(string format, params object[] args)
	{
		_logger.Error(format, args);
	}
	public void LogError(Exception ex, string format, params object[] args)
	{
		_logger.Error(ex, format, args);
	}
}
