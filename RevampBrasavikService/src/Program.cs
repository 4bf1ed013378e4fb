using System.ServiceProcess;

namespace RevampBrasavikService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            // This process hosts only this one service.
            ServicesToRun = new ServiceBase[]
            {
                 new RevampBrasavikSvc()
            };
            // Blocks and hands control to the Service Control Manager, which calls OnStart and
            // OnStop.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
