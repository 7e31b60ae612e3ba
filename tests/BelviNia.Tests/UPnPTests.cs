/*
 * Checks device discovery and transport control through UPnPHelper against two MediaRenderer
 * instances, which the constructor starts on ports 18101 and 18102. xUnit builds a new instance
 * for each test, so every test gets fresh renderers and a fresh helper, and Dispose releases them.
 * Find runs a search, waits, and picks one device by friendly name. The tests then drive PlayURL,
 * QueueURL and the state queries, and compare the results with the CurrentURI and NextURI the
 * renderer reports.
 */
using System;
using System.Linq;
using BelviNia.XBoxVideoPush;
using Renderer;
using Xunit;

namespace BelviNia.Tests
{
    /// <summary>
    /// UPnPHelper and UPnPDeviceSafe against two renderer stand-ins, through the UPNPLib stand-in.
    /// </summary>
    [Collection(UiCollection.Name)]
    public class UPnPTests : IDisposable
    {
        /// <summary>
        /// These URLs are handed to the renderers and compared with the URIs they report back.
        /// </summary>
        const string Video = "http://127.0.0.1:18000/ss1.wmv", End = "http://127.0.0.1:18000/end.wmv", Intro = "http://127.0.0.1:18000/intro.wmv";
        /// <summary>
        /// Each renderer needs its own port so both can answer at once, and Find and the
        /// sorted-name assertion select them by these friendly names.
        /// </summary>
        readonly MediaRenderer first = new MediaRenderer("Stage A", 18101), second = new MediaRenderer("Stage B", 18102);
        readonly UPnPHelper helper = new UPnPHelper();

        public UPnPTests()
        {
            // Both renderers must be running before any search starts, or discovery misses them.
            first.Start();
            second.Start();
        }

        public void Dispose()
        {
            helper.StopDeviceSearch();
            helper.Dispose();
            first.Dispose();
            second.Dispose();
        }

        /// <summary>
        /// Single throws when no device, or more than one, has the name, so a missing or duplicated
        /// renderer fails the test. The search stays open until Dispose stops it.
        /// </summary>
        UPnPDeviceSafe Find(string name)
        {
            Assert.True(helper.StartDeviceSearch());
            helper.Wait(10000);
            return helper.FoundDevices().Single(d => d.FriendlyName == name);
        }

        [Fact]
        public void SearchFindsBothRenderers()
        {
            Assert.True(helper.StartDeviceSearch());
            helper.Wait(10000);
            var found = helper.FoundDevices();
            // Stopping the search clears the found list, as the final assertion shows, so the list
            // has to be taken before this call.
            helper.StopDeviceSearch();

            // Sorting makes the check independent of the order in which the devices answered.
            Assert.Equal(new[] { "Stage A", "Stage B" }, found.Select(d => d.FriendlyName).OrderBy(n => n));
            Assert.Equal(second.Location, found.Single(d => d.FriendlyName == "Stage B").DocumentURL);
            Assert.Null(helper.FoundDevices());
        }

        [Fact]
        public void CheckIPAddressesDiscoversAnAddressAndLoadsACachedUrl()
        {
            Assert.True(helper.StartDeviceSearch());
            helper.CheckIPAddresses(new[] { "127.0.0.1", second.Location });
            helper.Wait(10000);

            string log = Logger.Default.Out.ToString();
            Assert.Contains("Attempting load from cached URL: " + second.Location, log);
            Assert.Contains("Response from 127.0.0.1 = http://127.0.0.1:1810", log);
            Assert.Equal(2, helper.FoundDevices().Count);
        }

        [Fact]
        public void PlayAndQueueFollowTheRendererState()
        {
            var device = Find("Stage A");
            // A device found but never given a URI counts as bad state.
            Assert.True(UPnPHelper.IsBadState(device));

            // PlayURL answers the resulting transport state, and the second argument becomes the
            // renderer's next URI.
            Assert.Equal("PLAYING", UPnPHelper.PlayURL(device, Video, End));
            Assert.Equal(Video, first.CurrentURI);
            Assert.Equal(End, first.NextURI);
            Assert.True(UPnPHelper.IsPlaying(device));

            // Queueing replaces the current URI without starting playback, which is enough to
            // leave the bad state.
            Assert.True(UPnPHelper.QueueURL(device, Intro, End));
            Assert.Equal(Intro, first.CurrentURI);
            Assert.False(UPnPHelper.IsPlaying(device));
            Assert.False(UPnPHelper.IsBadState(device));

            // ONLYIFPLAYING does nothing on a stopped renderer and reports STOPPED, while
            // ONLYIFNOTPLAYING starts it.
            Assert.Equal("STOPPED", UPnPHelper.PlayURL(device, Video, null, UPnPHelper.PlayFlags.ONLYIFPLAYING));
            Assert.Equal("PLAYING", UPnPHelper.PlayURL(device, Video, null, UPnPHelper.PlayFlags.ONLYIFNOTPLAYING));
            object output = null;
            // Pause is sent straight to the AVTransport service with instance id "0", so IsPaused
            // is checked against a state that UPnPHelper did not set.
            device.FindService("urn:schemas-upnp-org:service:AVTransport:1").InvokeAction("Pause", new object[] { "0" }, ref output);
            Assert.True(UPnPHelper.IsPaused(device));
        }

        [Fact]
        public void LogDeviceInfoLogsTheStateAndTheMedia()
        {
            var device = Find("Stage B");
            UPnPHelper.PlayURL(device, Video, End);

            UPnPHelper.LogDeviceInfo(device);

            string log = Logger.Default.Out.ToString();
            Assert.Contains("Transport State is PLAYING", log);
            Assert.Contains("Current URI: " + Video, log);
            Assert.Contains("Next URI: " + End, log);
        }

        [Fact]
        public void AStoppedRendererAnswersNullAndKillReleasesTheDevice()
        {
            var device = Find("Stage B");
            // The device object outlives its renderer, so every call after this goes to a renderer
            // that no longer answers.
            second.Dispose();

            Assert.Null(UPnPHelper.PlayURL(device, Video, End));
            Assert.False(UPnPHelper.QueueURL(device, Video, End));
            Assert.Null(device.GetState());
            // After Kill the device reports not alive, and PlayURL still answers null.
            device.Kill();
            Assert.False(device.Alive);
            Assert.Null(UPnPHelper.PlayURL(device, Video, End));
        }
    }
}
