// Start of the Loupedeck service stand-in: the plug-in assembly's path as the argument, commands on
// standard input; the plug-in is unloaded at the end.
using System;

namespace LoupedeckService
{
    static class Program
    {
        static void Main(string[] args)
        {
            var service = new PluginService(args[0], Console.WriteLine);
            Console.WriteLine("Loupedeck service stand-in. " + PluginService.Usage);
            string line;
            while ((line = Console.ReadLine()) != null && service.Execute(line))
            {
            }
            service.Plugin.Unload();
        }
    }
}
