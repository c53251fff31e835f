/*
 * Entry point that hands one MivatiaService instance to the service control manager through
 * ServiceBase.Run. Run blocks while the service runs.
 */
using System.ServiceProcess;

namespace com.obrefen.mivatia.beautywall.service
{
    static class Program
    {
        /// <summary>
        /// Main entry point
        /// </summary>
        static void Main()
        {
            
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new MivatiaService()
            };
            // This must be started by the service control manager, not from a console.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
