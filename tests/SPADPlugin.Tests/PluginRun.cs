/*
 * Gives each test a fresh temporary folder with a copy of the built SPADPlugin.dll and a free
 * loopback port. It also has helpers that start the WebSocket host, load the plug-in through
 * PluginService and read what either side printed. StartConnected writes the port into
 * pluginconfig.json before loading, then waits until the host has printed the plug-in's
 * RemoteQueryPages message. Dispose unloads the plug-in before it stops the host.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HostApi;
using LoupedeckService;
using Newtonsoft.Json.Linq;
using Plugins.Tests;
using Xunit;

namespace SPADPlugin.Tests
{
    /// <summary>
    /// A copy of the built plug-in in a folder of its own, loaded by the service stand-in and talking
    /// to the WebSocket API stand-in.
    /// </summary>
    public abstract class PluginRun : IDisposable
    {
        /// <summary>
        /// These collect the lines printed by the host and by the service, passed to them as print
        /// callbacks.
        /// </summary>
        protected readonly Lines HostPrinted = new Lines(), ServicePrinted = new Lines();
        /// <summary>
        /// The GUID in the name keeps every test instance's copy, config and log apart.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "spadplugin-" + Guid.NewGuid().ToString("N"));
        protected readonly int Port;
        protected WebSocketHost Host;
        protected PluginService Service;

        protected PluginRun()
        {
            Directory.CreateDirectory(Folder);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "SPADPlugin.dll"), Path.Combine(Folder, "SPADPlugin.dll"));
            // Binding to port 0 lets the system pick a free port, and the listener is stopped
            // right away so the host can bind that port later.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
        }

        protected string ConfigFile => Path.Combine(Folder, "pluginconfig.json");

        protected void StartHost(int port)
        {
            Host = new WebSocketHost(port, Path.Combine(AppContext.BaseDirectory, "pages.json"), HostPrinted.Add);
            Host.Start();
        }

        protected void LoadPlugin() => Service = new PluginService(Path.Combine(Folder, "SPADPlugin.dll"), ServicePrinted.Add);

        protected void StartConnected()
        {
            // This is written before LoadPlugin so the plug-in finds the port when it starts.
            File.WriteAllText(ConfigFile, "{ \"SpadRemotePort\": " + Port + " }");
            StartHost(Port);
            LoadPlugin();
            HostPrinted.WaitFor("\"Type\":\"RemoteQueryPages\"");
        }

        /// <summary>
        /// Each host line starting with "Received " is parsed as JSON and kept if its Tag equals
        /// tag. A null tag selects messages without a Tag, since a missing token casts to null.
        /// </summary>
        protected JObject[] Received(string tag)
            => HostPrinted.Matching("Received ").Select(l => JObject.Parse(l.Substring("Received ".Length))).Where(m => (string)m["Tag"] == tag).ToArray();

        protected void WaitForLog(string text)
        {
            var log = Path.Combine(Folder, "SPADPlugin.log");
            // The log is polled every 100 ms for about ten seconds, because it may not exist yet
            // when polling starts.
            for (int tries = 0; !(File.Exists(log) && File.ReadAllText(log).Contains(text)); tries++)
            {
                if (tries == 100)
                    Assert.Fail("'" + text + "' not in the plug-in's log");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // The null-conditional calls let tests that never loaded the plug-in, never started
            // the host, or cleared Service themselves dispose without error.
            Service?.Plugin.Unload();
            Host?.Stop();
        }
    }
}
