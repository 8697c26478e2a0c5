using System;
using System.ServiceProcess;

namespace Dorsatec.Agora.Update
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // False when started by the service control manager, true when run from a console.
            if (!Environment.UserInteractive)
            {
                // Running as service
                ServiceBase.Run(new ServiceBase[] { new Service() });
            }
            else
            {
                // Running as console app
                var service = new Service();
                service.Start(args);
                // Blocks until Enter is pressed, keeping the service running until then.
                Console.ReadLine();
                service.Stop();
            }
        }
    }
}
