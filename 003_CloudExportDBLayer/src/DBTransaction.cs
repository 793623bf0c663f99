/*
 * Defines slow-operation thresholds shared by DBConnection and DBTransaction, plus a transaction
 * wrapper that starts a transaction when it is constructed. Commit, rollback and dispose calls
 * slower than their threshold are logged with the transaction's name. The thresholds are protected
 * static fields, so a change to one affects every instance of both classes.
 */
using NLog;
using System.Data.Common;
using System.Diagnostics;

namespace CloudExport.DBLayer;

public class DBTimeouts
{
    protected static int CommitLogTimeoutMs = 500;
    protected static int RollbackLogTimeoutMs = 500;
    protected static int OpenConnectionLogTimeoutMs = 500;
    protected static int QueryLogTimeoutMs = 500;
}

public class DBTransaction(DbConnection connection, string transactionName) : DBTimeouts, IDisposable
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Initialized from the primary-constructor parameter, so the transaction begins the moment the
    /// object is created. This needs an open connection.
    /// </summary>
    public DbTransaction Transaction { get; private set; } = connection.BeginTransaction();

    public void Commit()
    {
        var stopwatch = Stopwatch.StartNew();
        Transaction.Commit();
        stopwatch.Stop();
        if (stopwatch.ElapsedMilliseconds > CommitLogTimeoutMs)
            _logger.Warn($"DBTransaction.Commit execution time: {stopwatch.ElapsedMilliseconds} ms. Transaction: {transactionName}");
    }

    public void Rollback()
    {
        var stopwatch = Stopwatch.StartNew();
        Transaction.Rollback();
        stopwatch.Stop();
        if (stopwatch.ElapsedMilliseconds > RollbackLogTimeoutMs)
            _logger.Warn($"DBTransaction.Rollback execution time: {stopwatch.ElapsedMilliseconds} ms. Transaction: {transactionName}");
    }

    public void Dispose()
    {
        var stopwatch = Stopwatch.StartNew();
        Transaction.Dispose();
        stopwatch.Stop();
        // Dispose uses the rollback threshold. Disposing a transaction that was never committed
        // normally rolls it back, which is why it can be slow.
        if (stopwatch.ElapsedMilliseconds > RollbackLogTimeoutMs)
            _logger.Warn($"DBTransaction.Dispose execution time: {stopwatch.ElapsedMilliseconds} ms. Transaction: {transactionName}");
    }
}
