// Start of the WebSocket API stand-in: the pages file and the port as arguments, commands on
// standard input.
using System;

namespace HostApi
{
    static class Program
    {
        static void Main(string[] args)
        {
            var port = args.Length > 1 ? int.Parse(args[1]) : 28001;
            var host = new WebSocketHost(port, args.Length > 0 ? args[0] : "pages.json", Console.WriteLine);
            host.Start();
            Console.WriteLine("WebSocket API stand-in on 127.0.0.1:" + port + ". " + WebSocketHost.Usage);
            string line;
            while ((line = Console.ReadLine()) != null && host.Execute(line))
            {
            }
            host.Stop();
        }
    }
}
