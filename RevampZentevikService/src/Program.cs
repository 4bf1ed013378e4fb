using System.ServiceProcess;

namespace RevampZentevikService
{
    /// <summary>
    /// The service process entry point; ServiceBase.Run blocks until the service stops.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new RevampZentevikSvc() 
            };
            ServiceBase.Run(ServicesToRun);
        }//Main()

    }//class Program
}//namespace RevampZentevikService
