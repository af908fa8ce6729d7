/*
 * Runs the watchdog either under the Service Control Manager or, when the first argument ends with
 * "debug" in any case, as a console process that starts it, waits for ENTER, then stops it.
 */
using System;
using System.ServiceProcess;

namespace AzureWatchdogService
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0 &&
                args[0].EndsWith("debug", StringComparison.CurrentCultureIgnoreCase))
            {
                var s = new WatchdogService();
                s.Debug(args);
                Console.WriteLine("The Azure watchdog process is running...");
                Console.WriteLine("Hit ENTER to stop.");
                Console.ReadLine();
                s.Stop();
            }
            else
            {
                ServiceBase.Run(new ServiceBase[] { new WatchdogService() });
            }
        }
    }
}
