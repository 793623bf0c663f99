/*
 * Registers a process-exit handler, then runs the data reader. On exit the handler stops whichever
 * of the two recording jobs is running and blocks until each Stop completes.
 */
using NLog;

namespace CloudExport.DataReader
{
    public class Program
    {
        static DataReader dr = new();
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public static void Main(string[] args)
        {
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;

            dr.Run();
        }

        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            // The null-conditional with == true skips stopping when the manager was never created.
            if (dr.DataPortsMng?.DataPortsJob.IsStarted == true)
            {
                logger.Info("Process exit. Stopping recording (Job 1)");
                dr.DataPortsMng.DataPortsJob.Stop().Wait();
            }
            if (dr.DataPortsMng?.DataPortsJob2.IsStarted == true)
            {
                logger.Info("Process exit. Stopping recording (Job 2)");
                dr.DataPortsMng.DataPortsJob2.Stop().Wait();
            }
        }
    }
}
