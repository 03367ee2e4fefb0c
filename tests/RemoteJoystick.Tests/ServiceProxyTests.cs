/*
 * Runs a RemoteServiceHost in this process with its printed lines kept in a Lines, and checks
 * RemoteJoystick's ServiceProxy against it: host events raised as RemoteEventReceived, Close
 * ending the connection, refusal on an API version mismatch, and settings text read back or read
 * as null. Dispose shuts NetworkComms down because the host and the proxy share it here.
 */
using System;
using NetworkCommsDotNet;
using NetworkingDataContracts;
using Plugins.Tests;
using RemoteService;
using Xunit;

namespace RemoteJoystick.Tests
{
    public class ServiceProxyTests : IDisposable
    {
        private readonly Lines printed = new Lines();

        public void Dispose() => NetworkComms.Shutdown(1000);

        private RemoteServiceHost host;

        private ClientSettings StartHost(int acceptedApiVersion)
        {
            host = new RemoteServiceHost(printed.Add, acceptedApiVersion);
            // Start(0) picks a free port and returns the bound end point, whose port the proxy is
            // given.
            return new ClientSettings { ServerAddress = "localhost", ServerPort = host.Start(0).Port };
        }

        [Fact]
        public void HostEventsArriveAsRemoteEventsAndCloseEndsTheConnection()
        {
            var proxy = new ServiceProxy(StartHost(ContractConstants.RemoteApiVersion));
            var events = new Lines();
            proxy.RemoteEventReceived += (sender, eventName) => events.Add(eventName);
            proxy.TryToConnect();
            printed.WaitFor("NetworkConnect RemoteJoystick API " + ContractConstants.RemoteApiVersion);

            host.Execute("event BUTTON.3.PRESS");
            Assert.Equal("BUTTON.3.PRESS", events.WaitFor("BUTTON"));

            proxy.Close();
            printed.WaitFor("Closed 127.0.0.1:");
        }

        [Fact]
        public void ConnectRefusedByTheHostThrows()
        {
            // The host accepts only one more than the API version the proxy sends, so it answers
            // CONNECTION_VERSION_MISMATCH.
            var proxy = new ServiceProxy(StartHost(ContractConstants.RemoteApiVersion + 1));
            var refused = Assert.Throws<CommsException>(() => proxy.TryToConnect());
            Assert.Contains("CONNECTION_VERSION_MISMATCH", refused.Message);
        }

        [Fact]
        public void SettingsFileTextThatDoesNotParseGivesNull()
        {
            var settings = new ClientSettings { AutoConnect = true, ServerPort = 1234 };
            var read = myExtensions.DeserializeObject<ClientSettings>(settings.SerializeObject());
            Assert.True(read.AutoConnect);
            Assert.Equal(1234, read.ServerPort);
            // Text that is not XML gives null rather than an exception.
            Assert.Null(myExtensions.DeserializeObject<ClientSettings>("{ not xml"));
        }
    }
}
