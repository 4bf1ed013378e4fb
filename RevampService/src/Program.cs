using System.ServiceProcess;

namespace RevampService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new RevampSvc() };
            // Blocks while the service control manager runs the service; the process ends when the
            // service stops.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
