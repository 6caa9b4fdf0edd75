using System.ServiceProcess;

namespace CaldaLin
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Blocks until the service stops; the service control manager starts this process.
            ServiceBase.Run(new Posmatik_Service());

        }
    }
}
