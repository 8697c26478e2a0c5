/*
 * Under the service control manager it hosts the service normally. From a console it starts the
 * same service directly, waits for Enter, and then stops it.
 */
using System;
using System.ServiceProcess;

namespace Dorsatec.Agora.Exchange
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (!Environment.UserInteractive)
            {
                ServiceBase.Run(new ServiceBase[] { new Service() });
            }
            else
            {
                Service service = new Service();
                service.Start(args);
                Console.ReadLine();
                service.Stop();
            }
        }
    }
}
