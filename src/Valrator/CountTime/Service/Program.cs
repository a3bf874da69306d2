using System.ServiceProcess;

namespace Valrator.CountTime.Service
{
    /// <summary>
    /// Hosts the single CountTime service; Run blocks until the service stops.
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
				new TimeControlService() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
