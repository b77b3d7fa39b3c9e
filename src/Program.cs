/*
 * Hands a single TorteVio instance to the service control manager; ServiceBase.Run blocks until
 * the service stops.
 */
using System.ServiceProcess;

namespace NetService
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new TorteVio() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
