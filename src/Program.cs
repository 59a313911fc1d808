/*
 * Hands control to the service runtime, which hosts one Service1 instance.
 */
using System.ServiceProcess;

namespace WindowsService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[]
            {
                new Service1()
            });
        }
    }
}
