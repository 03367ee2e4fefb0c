// Start of the remote service stand-in: port as the first argument, commands on standard input.
using System;
using NetworkCommsDotNet;

namespace RemoteService
{
    static class Program
    {
        static void Main(string[] args)
        {
            var host = new RemoteServiceHost(Console.WriteLine);
            var endPoint = host.Start(args.Length > 0 ? int.Parse(args[0]) : RemoteServiceHost.DefaultPort);
            Console.WriteLine("Remote service stand-in on " + endPoint + " (UDP and TCP). " + RemoteServiceHost.Usage);
            string line;
            while ((line = Console.ReadLine()) != null && host.Execute(line))
            {
            }
            NetworkComms.Shutdown(1000);
        }
    }
}
