/*
 * Runs the plug-in end to end. Scripted service commands raise button, encoder and touch events,
 * and the host records the JSON messages they produce. Host commands send images, errors and
 * disconnects, whose effects show in the service output and the plug-in log. Event tests connect
 * in their constructor, while connection and configuration tests arrange for themselves the order
 * of host start, config file and plug-in load.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SPADPlugin.Tests
{
    public class PluginEventTests : PluginRun
    {
        /// <summary>
        /// Each event test starts from a plug-in that is already connected and has queried the
        /// pages.
        /// </summary>
        public PluginEventTests() => StartConnected();

        /// <summary>
        /// Returns the Trigger of each message sent for one tag, in the order the messages arrived.
        /// </summary>
        private string[] Triggers(string tag) => Received(tag).Select(m => (string)m["Trigger"]).ToArray();

        [Fact]
        public void ButtonPressAndReleaseSendTheirStateAndRepeatSendsPressRepeat()
        {
            Service.Execute("press LPDB_3");
            Service.Execute("release LPDB_3");
            Service.Execute("repeat LPDE_2_1");
            // The repeat is sent last, so waiting for it gives the earlier press and release time
            // to arrive.
            HostPrinted.WaitFor("\"Tag\":\"LPDE_2_1\"");

            // A press is sent with State 1 and a release with State 0.
            Assert.Equal(new[] { 1, 0 }, Received("LPDB_3").Select(m => (int)m["State"]));
            Assert.All(Received("LPDB_3"), m => Assert.Equal("RemoteStateEvent", (string)m["Type"]));
            Assert.Equal(new[] { "PRESSREPEAT" }, Triggers("LPDE_2_1"));
        }

        [Fact]
        public void EncoderTurnSendsItsDirectionAndClicks()
        {
            // A negative click count is reported counter-clockwise, and zero is reported
            // clockwise, each with its click count as Value.
            Service.Execute("turn LPDE_1_2 -2");
            Service.Execute("turn LPDE_1_2 0");
            HostPrinted.WaitFor("\"Tag\":\"LPDE_1_2\"", 2);

            Assert.Equal(new[] { "TUNER_COUNTERCLOCKWISE", "TUNER_CLOCKWISE" }, Triggers("LPDE_1_2"));
            Assert.Equal(new[] { -2, 0 }, Received("LPDE_1_2").Select(m => (int)m["Value"]));
        }

        [Fact]
        public void TouchGesturesSendSwipesForTheKeyAndTheSharedId()
        {
            // A vertical flick with a negative Y offset gives SWIPE_UP.
            Service.Execute("touch EGSD_1_1 FlickV 0 -8 0");
            Service.Execute("touch EGSD_1_1 DoubleTap");
            // One slide: right, still right, then left and down; after a pause right again.
            foreach (var slide in new[] { "15 0 1000", "30 40 1050", "-12 0 1100", "5 20 1150", "5 3 1200", "11 0 1500" })
                Service.Execute("touch EGSD_1_1 Slide " + slide);
            // The tap is sent last, and waiting for its PRESSSHORT marks the end of the sequence.
            Service.Execute("touch EGSD_1_1 Tap");
            HostPrinted.WaitFor("PRESSSHORT");

            // Slides that keep their direction send one swipe, and the longer gap before the final
            // slide lets the same direction count again.
            var expected = new[] { "SWIPE_UP", "DOUBLETAP", "SWIPE_RIGHT", "SWIPE_LEFT", "SWIPE_DOWN", "SWIPE_RIGHT" };
            Assert.Equal(expected.Append("PRESSSHORT"), Triggers("EGSD_1_1"));
            // The shared LPDB_G id gets the same swipes and double tap, but not the tap.
            Assert.Equal(expected, Triggers("LPDB_G"));
        }
    }

    public class PluginConnectionTests : PluginRun
    {
        [Fact]
        public void ConnectsQueriesThePagesAndReportsItsStatus()
        {
            StartConnected();
            // Received(null) selects the one untagged message, the pages query, sent with Id 1.
            var query = Received(null).First();
            Assert.Equal("RemoteQueryPages", (string)query["Type"]);
            Assert.Equal(1, (int)query["Id"]);
            // The host's Connected line names the path the plug-in opened.
            Assert.Contains("/serialapi/73446714-7667-4062-88CA-D68920921DB9/LOUPEDECK/0", HostPrinted.WaitFor("Connected "));
            // The status goes through Warning before it reaches Normal.
            ServicePrinted.WaitFor("Plugin status Warning: No Connection to ");
            ServicePrinted.WaitFor("Plugin status Normal: Connection established");
        }

        [Fact]
        public void RetriesUntilTheHostIsThere()
        {
            // The config is written but no host runs yet, so the plug-in has to keep retrying.
            File.WriteAllText(ConfigFile, "{ \"SpadRemotePort\": " + Port + " }");
            LoadPlugin();
            // After the warnings, the pause checks that no connection is reported while the host
            // is absent.
            ServicePrinted.WaitFor("Plugin status Warning", 2);
            Thread.Sleep(1000);
            Assert.Empty(ServicePrinted.Matching("Plugin status Normal"));
            StartHost(Port);
            ServicePrinted.WaitFor("Plugin status Normal: Connection established");
        }

        [Fact]
        public void ImagesReachTheirKeysAndADroppedConnectionClearsThem()
        {
            StartConnected();
            var image = Path.Combine(AppContext.BaseDirectory, "key.png");
            Host.Execute("image LPDE_1_1 " + image);
            Host.Execute("image EGSD_2_3 " + image);
            // LPDB_9 has no registered class, so its image only causes a log warning.
            Host.Execute("image LPDB_9 " + image);
            // pages.json is not an image, so this key reports no image and logs a Create failure.
            Host.Execute("image LPDE_2_2 " + Path.Combine(AppContext.BaseDirectory, "pages.json"));
            ServicePrinted.WaitFor("LPDE_1_1: image 90x90");
            ServicePrinted.WaitFor("EGSD_2_3: image 90x90");
            ServicePrinted.WaitFor("LPDE_2_2: no image");
            WaitForLog("WARNING SPAD: LPDB_9: No registered class");
            WaitForLog("WARNING SPAD: GetButtonImage Create failed for LPDE_2_2");

            // Dropping the connection clears the images, and the plug-in then reports no image for
            // its keys.
            Host.Execute("drop");
            ServicePrinted.WaitFor(": no image", 19);
            Assert.Contains("EGSD_2_3: no image", ServicePrinted.Matching("EGSD_2_3"));
        }

        [Fact]
        public void ErrorsAndUnknownMessagesAreLoggedAsWarnings()
        {
            StartConnected();
            Host.Execute("error 42 Page not found");
            Host.Execute("unknown RemoteFancy");
            // The error's text and code both appear in the warning.
            WaitForLog("WARNING SPAD: Received Error for RemoteAction: Page not found (42)");
            WaitForLog("WARNING SPAD: Received unkown action RemoteFancy");
        }

        [Fact]
        public async Task UnloadClosesTheSocketAndEndsBothLoops()
        {
            StartConnected();
            // Unload runs on another thread so that a hang ends as a five-second timeout instead
            // of a stuck test.
            var unload = Task.Run(Service.Plugin.Unload);
            // Service is cleared so that Dispose does not unload a second time.
            Service = null;
            Assert.Same(unload, await Task.WhenAny(unload, Task.Delay(5000)));
            HostPrinted.WaitFor("Disconnected");
        }
    }

    public class PluginConfigurationTests : PluginRun
    {
        [Theory]
        [InlineData(null)]
        [InlineData("{ \"SpadRemotePort\": ")]
        public void LoadWritesTheDefaultsAndKeepsThemWhenTheFileDoesNotParse(string config)
        {
            if (config != null)
                File.WriteAllText(ConfigFile, config);
            // The host listens on 28001, the port the plug-in connects to when it has no usable
            // config.
            StartHost(28001);
            LoadPlugin();
            HostPrinted.WaitFor("Connected /serialapi/");
            ServicePrinted.WaitFor("Plugin status Warning: No Connection to ");
            // Without a file, the written defaults contain port 28001, and a file that does not
            // parse keeps its text unchanged.
            Assert.Contains(config ?? "\"SpadRemotePort\": 28001", File.ReadAllText(ConfigFile));
        }
    }
}
