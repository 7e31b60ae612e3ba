/*
 * Tests ConsoleList and Program's periodic station check against a stations list served by
 * HttpStub and two local MediaRenderer instances that the code under test finds and drives. The
 * constructor writes three small files into a fresh temp folder. It then puts a SlideInfo naming
 * them as the video, the endvideo and the intro into Program's private static fields by
 * reflection, and points the registry settings at that folder and at the stub server. Each test
 * publishes stations with Stations, runs Tick or LoadAndMatch to call the private check method,
 * and asserts on the renderers' transport state and URIs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using BelviNia.XBoxVideoPush;
using Renderer;
using UPNPLib;
using Xunit;
using Console = BelviNia.XBoxVideoPush.Console;

namespace BelviNia.Tests
{
    /// <summary>
    /// Program's 20-second tick, as the timer runs it, with ConsoleList matching the stations of a
    /// stations list to two renderer stand-ins.
    /// </summary>
    [Collection(UiCollection.Name)]
    public class ConsoleListTests : IDisposable
    {
        /// <summary>
        /// Written to the videofolderurl setting; the assertions expect every URI sent to a
        /// renderer to be this prefix plus a local file name, for example Folder + "ss1.wmv".
        /// </summary>
        const string Folder = "http://127.0.0.1:18000/";
        /// <summary>
        /// Uses a port of its own, apart from the two renderer ports and the server that
        /// SlideInfoTests starts.
        /// </summary>
        readonly HttpStub server = new HttpStub(18006);
        /// <summary>
        /// A GUID in the name gives each test instance its own folder; Dispose deletes it
        /// recursively.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "belvinia-consoles-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Named to pair with the stations in the list; the first test lists "station a" and
        /// expects it to pair with "Station A", so the name match ignores case.
        /// </summary>
        readonly MediaRenderer first = new MediaRenderer("Station A", 18111, 60), second = new MediaRenderer("Station B", 18112, 60);
        /// <summary>
        /// The same instance is placed into Program's static consoles field, so the tests inspect
        /// exactly the list that the tick fills.
        /// </summary>
        readonly ConsoleList consoles = new ConsoleList();

        public ConsoleListTests()
        {
            Directory.CreateDirectory(folder);
            // Each file's content is just its own name; they exist so the names in the SlideInfo
            // below point at real files in the folder.
            foreach (string name in new[] { "ss1.wmv", "xbm1.wmv", "xbm2.wmv" })
                File.WriteAllText(Path.Combine(folder, name), name);
            // videofile is what an available or restored station is sent; the media named endvideo
            // and intro map to xbm1.wmv and xbm2.wmv, as the expected URIs show.
            var info = new SlideInfo() { videofile = "ss1.wmv", checkedupdate = DateTime.UtcNow };
            info.files.Add(new MediaFile() { Name = "endvideo", LocalFile = "xbm1.wmv" });
            info.files.Add(new MediaFile() { Name = "intro", LocalFile = "xbm2.wmv" });
            // Program keeps this state in private static fields shared by all tests; the
            // UiCollection attribute makes xUnit run these classes one after another instead of in
            // parallel.
            SetStatic("infoexisting", info);
            SetStatic("consoles", consoles);
            DataLoader.SetRegistryValue("videofolderurl", Folder);
            DataLoader.SetRegistryValue("videofolderpath", folder);
            DataLoader.SetRegistryValue("stationsurl", server.Url + "stations.json");
            DataLoader.SetRegistryValue("orgid", 1);
            first.Start();
            second.Start();
        }

        public void Dispose()
        {
            server.Dispose();
            first.Dispose();
            second.Dispose();
            Directory.Delete(folder, true);
        }

        static void SetStatic(string field, object value)
        {
            // GetField returns null for a wrong name, so a typo fails here with a
            // NullReferenceException.
            typeof(Program).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        }

        void Tick()
        {
            // Calls the timer's handler directly with a null sender and null event args, so one
            // call is exactly one tick with no 20-second wait.
            typeof(Program).GetMethod("CheckStationsAndLaunchVideo", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { null, null });
        }

        /// <summary>
        /// Serves the stations list: name, status, command and the command's age in minutes.
        /// </summary>
        void Stations(params object[] stations)
        {
            var json = new List<string>();
            // Reads flat groups of four; the length must be a multiple of four, and the fourth
            // item must be a boxed int, or the cast throws.
            for (int i = 0; i < stations.Length; i += 4)
                json.Add(string.Format("{{\"Name\":\"{0}\",\"Status\":\"{1}\",\"PlayCmd\":\"{2}\",\"CmdTime\":\"\\/Date({3})\\/\"}}", stations[i], stations[i + 1], stations[i + 2],
                    (long)(DateTime.UtcNow.AddMinutes(-(int)stations[i + 3]) - new DateTime(1970, 1, 1)).TotalMilliseconds));
            // Replaces the whole list, so a later call drops any station it does not name.
            server.Put("stations.json", "[" + string.Join(",", json) + "]");
        }

        /// <summary>
        /// Loads the stations, then rescans and matches them, and acts on the commands.
        /// </summary>
        void LoadAndMatch()
        {
            Tick();
            Tick();
        }

        /// <summary>
        /// Drives a renderer from outside, as a person at the console would.
        /// </summary>
        static UPnPDeviceSafe Remote(MediaRenderer renderer)
        {
            // Builds a separate UPnP device object from the renderer's description URL, so the
            // calls go around the Device objects that ConsoleList holds.
            var document = new UPnPDescriptionDocument();
            document.Load(renderer.Location);
            return new UPnPDeviceSafe(document.RootDevice());
        }

        static void Stop(MediaRenderer renderer)
        {
            object output = null;
            // Sends AVTransport Stop for instance 0, as a person stopping playback would; the
            // output is ignored.
            Remote(renderer).FindService("urn:schemas-upnp-org:service:AVTransport:1").InvokeAction("Stop", new object[] { "0" }, ref output);
        }

        [Fact]
        public void StationsAreMatchedToRenderersByName()
        {
            // "station a" must pair with renderer Station A, and Station C has no renderer and
            // must stay unmatched; each entry has an empty command with an age of 60 minutes.
            Stations("station a", "busy", "", 60, "Station B", "busy", "", 60, "Station C", "busy", "", 60);

            LoadAndMatch();

            var matched = consoles.GetMatchedConsoles();
            Assert.Equal(new[] { "station a", "Station B" }, matched.Select(c => c.StationName).OrderBy(n => n));
            Assert.Equal("Station A", matched.Single(c => c.StationName == "station a").Device.FriendlyName);
            // A busy station with no command leaves its renderer untouched.
            Assert.Equal("NO_MEDIA_PRESENT", first.TransportState);
        }

        [Fact]
        public void AnAvailableStationGetsTheVideoWithTheEndvideoNextOnce()
        {
            Stations("Station A", "available", "", 60);

            LoadAndMatch();
            Assert.Equal("PLAYING", first.TransportState);
            Assert.Equal(Folder + "ss1.wmv", first.CurrentURI);
            Assert.Equal(Folder + "xbm1.wmv", first.NextURI);

            // After playback is stopped from outside, one more tick must not start it again.
            Stop(first);
            Tick();
            Assert.Equal("STOPPED", first.TransportState);
        }

        [Fact]
        public void APausedStationIsRestoredOnlyWhilePlaying()
        {
            Stations("Station A", "paused", "", 60, "Station B", "paused", "", 60);
            // Only the second renderer is playing when matching happens, so only it should be
            // switched to the video.
            UPnPHelper.PlayURL(Remote(second), Folder + "other.wmv");

            LoadAndMatch();

            Assert.Equal("NO_MEDIA_PRESENT", first.TransportState);
            Assert.Equal(Folder + "ss1.wmv", second.CurrentURI);
            Assert.Equal("PLAYING", second.TransportState);
        }

        [Fact]
        public void QueueAndPlayCommandsReachTheConsoleOnce()
        {
            // An age of 0 makes both commands fresh; "queue" is expected to load xbm2.wmv without
            // playing it, and "play" to load it and play it.
            Stations("Station A", "busy", "queue intro", 0, "Station B", "busy", "play intro", 0);

            LoadAndMatch();
            Assert.Equal(Folder + "xbm2.wmv", first.CurrentURI);
            Assert.Equal("STOPPED", first.TransportState);
            Assert.Equal(Folder + "xbm2.wmv", second.CurrentURI);
            Assert.Equal("PLAYING", second.TransportState);

            // Media changed from outside, followed by another tick, must stay as set: each command
            // is applied only once.
            UPnPHelper.PlayURL(Remote(first), Folder + "other.wmv");
            UPnPHelper.PlayURL(Remote(second), Folder + "other.wmv");
            Tick();
            Assert.Equal(Folder + "other.wmv", first.CurrentURI);
            Assert.Equal(Folder + "other.wmv", second.CurrentURI);
        }

        [Fact]
        public void RepeatPlaysAgainWhenItStopsWhileTheStatusHolds()
        {
            // The command's last word matches the current status, and the test expects the
            // renderer to play again after a stop while that status holds.
            Stations("Station A", "available", "repeat intro available", 0);

            LoadAndMatch();
            Assert.Equal(Folder + "xbm2.wmv", first.CurrentURI);
            Stop(first);
            Tick();
            Assert.Equal("PLAYING", first.TransportState);

            // Once the status changes to busy, a stop is expected to stay stopped.
            Stations("Station A", "busy", "repeat intro available", 0);
            Stop(first);
            Tick();
            Assert.Equal("STOPPED", first.TransportState);
        }

        [Fact]
        public void CommandsOlderThanTwoMinutesAreIgnored()
        {
            // Three minutes is past the two-minute limit, so neither command is applied.
            Stations("Station A", "busy", "play intro", 3, "Station B", "busy", "queue intro", 3);

            LoadAndMatch();

            Assert.Equal("NO_MEDIA_PRESENT", first.TransportState);
            Assert.Equal("NO_MEDIA_PRESENT", second.TransportState);
        }

        [Fact]
        public void StationsNotListedForTheGivenMinutesArePurged()
        {
            Stations("Station A", "busy", "", 60, "Station B", "busy", "", 60);
            LoadAndMatch();
            var device = consoles.GetMatchedConsoles().Single(c => c.StationName == "Station A").Device;

            // Station A is re-added with a Time 41 minutes old, just outside the 40-minute window
            // passed to PurgeOldConsoles; Station B is not re-added.
            consoles.AddStations(new List<Station>() { new Station() { Name = "Station A", Status = "busy", Time = DateTime.UtcNow.AddMinutes(-41) } });
            consoles.PurgeOldConsoles(40);

            Assert.Equal("Station B", consoles.GetMatchedConsoles().Single().StationName);
            // The purged console's device is expected to be marked not alive.
            Assert.False(device.Alive);
        }

        [Fact]
        public void DeviceErrorsInARowUnmatchTheDeviceUntilARescanFindsItAgain()
        {
            Stations("Station A", "busy", "", 60);
            LoadAndMatch();
            Console con = consoles.GetMatchedConsoles().Single();

            consoles.DeviceError(con);
            // Two errors in a row leave the device in place; the third unmatches it.
            consoles.DeviceError(con);
            Assert.NotNull(con.Device);
            consoles.DeviceError(con);
            Assert.Null(con.Device);
            Assert.Empty(consoles.GetMatchedConsoles());

            // A rescan straight after the errors returns true but does not restore the device,
            // even though the renderer is still running.
            Assert.True(consoles.CheckForRescan());
            Assert.Null(con.Device);
            // Setting the private lastScan to DateTime.MinValue makes the next check treat the
            // last scan as long past.
            typeof(ConsoleList).GetField("lastScan", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(consoles, DateTime.MinValue);
            // With the renderer gone, a rescan has nothing to find.
            first.Dispose();
            Assert.True(consoles.CheckForRescan());
            Assert.Null(con.Device);

            // A new renderer with the same name and port is expected to be matched back into the
            // same Console object.
            var back = new MediaRenderer("Station A", 18111, 60);
            back.Start();
            typeof(ConsoleList).GetField("lastScan", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(consoles, DateTime.MinValue);
            Assert.True(consoles.CheckForRescan());
            // Disposed before the assertion, which reads a device name that the rescan has already
            // set.
            back.Dispose();
            Assert.Equal("Station A", con.Device.FriendlyName);
        }
    }
}
