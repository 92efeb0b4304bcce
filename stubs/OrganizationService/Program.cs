// Starts the stand-in Organization Service: Program DATAFILE PREFIX, e.g.
// organization.json http://127.0.0.1:5555/
using System;
using System.Threading;

namespace OrganizationService
{
    class Program
    {
        static void Main(string[] args)
        {
            OrganizationServiceHost.Start(args[0], args[1]);
            Console.WriteLine("Serving " + args[0] + " on " + args[1] + ", Ctrl+C stops.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
