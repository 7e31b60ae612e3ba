/*
 * Checks the volume service through its REST interface, its tray menu and its command parser. The
 * extern alias reaches the service's types through volume::, and the using aliases give them short
 * names here. Volume.Configure writes the service's settings to the environment and the registry
 * before a run. VolumeServiceFixture then starts Program.Main on the UI thread and waits for the
 * port, and HttpStub on 18002 receives the version log posts and serves the files that PreFetch
 * downloads. VolumeTrayTests runs a host on its own port and ends it from the menu.
 * VolumeCommandTests call Program.ReceiveCommand and PreFetch directly, with no listener. Every
 * class calls Configure and so overwrites the same registry values, which works only because tests
 * run one at a time.
 */
extern alias volume;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Program = volume::BelviNia.Volume.Program;
using PreFetch = volume::BelviNia.Volume.PreFetch;
using VolumeServiceHost = volume::BelviNia.Volume.VolumeServiceHost;
using VolumeDataLoader = volume::BelviNia.DataLoader;

namespace BelviNia.Tests
{
    static class Volume
    {
        /// <summary>
        /// Value given to BELVINIA_AUDIO_SESSIONS; the tests address these names through app= and
        /// the command prefixes.
        /// </summary>
        public const string Sessions = "music,video,speech";

        /// <summary>
        /// Settings of a run: the port, the version log and the PreFetch folder and URL.
        /// </summary>
        public static void Configure(int port, string prefetchFolder, string swLogUrl)
        {
            // This is set in the process environment, which the service reads because it runs in
            // this same process.
            Environment.SetEnvironmentVariable("BELVINIA_AUDIO_SESSIONS", Sessions);
            VolumeDataLoader.SetRegistryValue("port", port);
            VolumeDataLoader.SetRegistryValue("SWLogUrl", swLogUrl);
            VolumeDataLoader.SetRegistryValue("PreFetch\\Folder", prefetchFolder);
            VolumeDataLoader.SetRegistryValue("PreFetch\\Uri", "http://127.0.0.1:18000/");
        }

        public static Dictionary<string, object> Json(string json)
        {
            // JavaScriptSerializer turns small JSON integers into int and true or false into bool,
            // which is why the tests compare with int and bool literals.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        }

        public static Dictionary<string, object> Command(string command)
        {
            // Takes the text form, such as "music=set,30", and parses the JSON answer, with no
            // HTTP in between.
            return Json(Program.ReceiveCommand(command));
        }

        /// <summary>
        /// Calls a tray menu item's handler on the UI thread, as a click does.
        /// </summary>
        public static void Click(VolumeServiceHost host, string handler)
        {
            // The handlers are private instance methods with a (sender, EventArgs) signature, so a
            // null sender and EventArgs.Empty stand in for a real click.
            MethodInfo click = typeof(VolumeServiceHost).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic);
            // UiThread.Invoke marshals onto a running message loop, so this works only while a
            // service loop runs on the UI thread.
            UiThread.Invoke(() => click.Invoke(host, new object[] { null, EventArgs.Empty }));
        }

        /// <summary>
        /// Waits until the service answers on the port.
        /// </summary>
        public static void WaitForPort(int port)
        {
            // The exception filter lets the WebException escape once tries reaches 100. Tries 0 to
            // 99 each sleep 100 ms, so a service that never listens fails after about 10 s instead
            // of looping forever.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    // Music is a configured session, so a listening service answers this request
                    // without an error.
                    new WebClient().DownloadString("http://localhost:" + port + "/get?app=music");
                    return;
                }
                catch (WebException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    /// <summary>
    /// Runs the service from Program.Main, as the program starts, for the tests of its REST calls.
    /// </summary>
    public class VolumeServiceFixture : IDisposable
    {
        public const int Port = 18088;
        /// <summary>
        /// The GUID name gives each fixture an empty PreFetch folder of its own, and Dispose
        /// deletes it with its contents.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "belvinia-prefetch-" + Guid.NewGuid().ToString("N"));
        internal readonly HttpStub Server = new HttpStub(18002);
        readonly Task main;

        public VolumeServiceFixture()
        {
            Directory.CreateDirectory(Folder);
            // Settings have to be in place before Main reads them.
            Volume.Configure(Port, Folder, Server.Url + "log/{0}");
            // Main is static, non-public and takes no arguments. It runs the message loop on the
            // UI thread, so the task from Start ends only when that loop ends.
            MethodInfo entry = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            main = UiThread.Start(() => entry.Invoke(null, null));
            // The constructor blocks until the service listens, so the first test doesn't race its
            // start-up.
            Volume.WaitForPort(Port);
        }

        public string Get(string path)
        {
            return new WebClient().DownloadString("http://localhost:" + Port + "/" + path);
        }

        public string Post(string path, string json)
        {
            var client = new WebClient();
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            return client.UploadString("http://localhost:" + Port + "/" + path, json);
        }

        public void Dispose()
        {
            // Exit ends the loop that Main runs, which lets the task finish. Only after that wait
            // are the stub and the folder removed.
            Application.Exit();
            main.Wait(10000);
            Server.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    [Collection(UiCollection.Name)]
    public class VolumeServiceTests : IClassFixture<VolumeServiceFixture>
    {
        readonly VolumeServiceFixture service;

        public VolumeServiceTests(VolumeServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void StartLogsTheSoftwareVersion()
        {
            // This polls for up to 5 s. Single then requires exactly one version post during the
            // fixture's whole life.
            for (int i = 0; i < 50 && service.Server.Posts.Count == 0; i++)
                Thread.Sleep(100);
            string post = service.Server.Posts.Single();
            // The {0} in SWLogUrl is filled with 1, and the stub records the path followed by a
            // space and the body.
            Assert.StartsWith("log/1 ", post);
            Assert.Contains("\"Module\":\"BelviNia.Volume.exe\"", post);
        }

        [Fact]
        public void SetThenCheckAnswersTheVolume()
        {
            // The name is sent as "MUSIC" and checked as "music", and the volume is sent as the
            // string "30" and answered as the number 30.
            var set = Volume.Json(service.Post("set", "{\"app\":\"MUSIC\",\"volume\":\"30\"}"));
            var check = Volume.Json(service.Get("get?app=music"));

            Assert.Equal(30, set["volume"]);
            Assert.Equal("music", check["name"]);
            Assert.Equal(30, check["volume"]);
        }

        [Fact]
        public void FadeReachesItsVolume()
        {
            service.Post("set", "{\"app\":\"video\",\"volume\":\"90\"}");
            // The fade goes from 90 to 10 over one second. The immediate answer may be anywhere in
            // that range, and 1.8 s later only the target value is accepted.
            var fade = Volume.Json(service.Get("fade?app=video&seconds=1&volume=10"));
            Thread.Sleep(1800);

            Assert.InRange((int)fade["volume"], 10, 90);
            Assert.Equal(10, Volume.Json(service.Get("get?app=video"))["volume"]);
        }

        [Fact]
        public void FadeTakesFractionalSecondsWhereTheCultureWritesDecimalCommas()
        {
            CultureInfo culture = CultureInfo.DefaultThreadCurrentCulture;
            // Handler threads that don't set their own culture take this default. Under de-DE the
            // decimal separator is a comma, so "0.5" must still parse as half a second. The
            // finally block restores the default for later tests.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                service.Post("set", "{\"app\":\"music\",\"volume\":\"90\"}");
                var fade = Volume.Json(service.Get("fade?app=music&seconds=0.5&volume=20"));
                Thread.Sleep(1300);

                Assert.False(fade.ContainsKey("error"));
                Assert.Equal(20, Volume.Json(service.Get("get?app=music"))["volume"]);
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }
        }

        [Fact]
        public void MuteAndUnmute()
        {
            // Mute takes a JSON bool, not a string, and answers one.
            Assert.Equal(true, Volume.Json(service.Post("mute", "{\"app\":\"music\",\"mute\":true}"))["mute"]);
            Assert.Equal(true, Volume.Json(service.Get("get?app=music"))["mute"]);
            Assert.Equal(false, Volume.Json(service.Post("mute", "{\"app\":\"music\",\"mute\":false}"))["mute"]);
        }

        [Fact]
        public void RemappedNameActsOnItsValue()
        {
            // Map stores voice as a name for speech. A set on voice then reports and changes
            // speech, and the mapping persists in the registry under Remap\voice.
            service.Get("map?name=voice&value=speech");
            var set = Volume.Json(service.Post("set", "{\"app\":\"voice\",\"volume\":\"55\"}"));

            Assert.Equal("speech", set["name"]);
            Assert.Equal(55, Volume.Json(service.Get("get?app=speech"))["volume"]);
            Assert.Equal("speech", VolumeDataLoader.GetRegistryValue("Remap\\voice", null));
        }

        [Fact]
        public void PreFetchAnswersEmptyWhileDownloadingThenTheLocalUrl()
        {
            // A fresh path guarantees PreFetch has no record of this URL, since it remembers
            // completed downloads, as the restart test shows.
            string path = "media/" + Guid.NewGuid().ToString("N") + "/clip.mp4";
            service.Server.Put(path, "clip bytes");
            // The stub URL is escaped because it travels as a query value and contains :// and
            // slashes.
            string url = Uri.EscapeDataString(service.Server.Url + path);

            // The first request only starts the download and answers an empty url, so the loop
            // polls for up to 5 s until the local URL appears.
            Assert.Equal("", Volume.Json(service.Get("prefetch?url=" + url))["url"]);
            string local = "";
            for (int i = 0; i < 50 && local == ""; i++)
            {
                Thread.Sleep(100);
                local = (string)Volume.Json(service.Get("prefetch?url=" + url))["url"];
            }

            Assert.StartsWith("http://127.0.0.1:18000/clip", local);
            Assert.EndsWith(".mp4", local);
            // The local file name is the part of the URL after its last slash, and the file sits
            // in the fixture's folder with the served bytes.
            Assert.Equal("clip bytes", File.ReadAllText(Path.Combine(service.Folder, local.Substring(local.LastIndexOf('/') + 1))));
        }

        [Fact]
        public void LineInMenuItemsSetTheLineInPart()
        {
            VolumeServiceHost tray = null;
            // The fixture's message loop is already running on the UI thread, so the host is
            // created through Invoke rather than Run.
            UiThread.Invoke(() => tray = new VolumeServiceHost());

            // The high item sets linein to 80, and the low item sets it to 20.
            Volume.Click(tray, "menuItemLineInHigh_Click");
            Assert.Equal(80, Volume.Json(service.Get("get?app=linein"))["volume"]);
            Volume.Click(tray, "menuItemLineInLow_Click");
            Assert.Equal(20, Volume.Json(service.Get("get?app=linein"))["volume"]);
        }

        [Fact]
        public void OptionsAnswersTheCorsHeaders()
        {
            // An OPTIONS preflight to /set has to answer 200 with the CORS headers and no body
            // processing.
            var response = new HttpClient().SendAsync(new HttpRequestMessage(HttpMethod.Options, "http://localhost:" + VolumeServiceFixture.Port + "/set")).Result;

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("GET, POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
        }
    }
}

namespace BelviNia.Tests
{
    [Collection(UiCollection.Name)]
    public class VolumeTrayTests
    {
        [Fact]
        public void ExitFromTheTrayEndsTheService()
        {
            // Port 18090 keeps this host apart from the fixture's 18088. RunService takes the port
            // explicitly.
            Volume.Configure(18090, Path.GetTempPath(), "http://127.0.0.1:18002/log/{0}");
            VolumeServiceHost host = null;
            // No loop runs on the UI thread yet, so Run is used. RunService then occupies the
            // thread, and its task ends when the loop does.
            UiThread.Run(() => host = new VolumeServiceHost());
            Task loop = UiThread.Start(() => host.RunService(18090));
            Volume.WaitForPort(18090);

            Volume.Click(host, "menuItemExit_Click");

            // The exit item has to end RunService within 10 s, after which nothing answers on the
            // port.
            Assert.True(loop.Wait(10000));
            Assert.Throws<WebException>(() => new WebClient().DownloadString("http://localhost:18090/get?app=music"));
        }
    }

    /// <summary>
    /// The rules of the commands and of PreFetch that the REST interface rests on.
    /// </summary>
    [Collection(UiCollection.Name)]
    public class VolumeCommandTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "belvinia-prefetch-" + Guid.NewGuid().ToString("N"));

        public VolumeCommandTests()
        {
            Directory.CreateDirectory(folder);
            // Nothing listens on 18091, because these tests call ReceiveCommand and PreFetch
            // directly. Configure is still needed for the sessions and the PreFetch folder.
            Volume.Configure(18091, folder, "http://127.0.0.1:18002/log/{0}");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The cases are a name with no verb, set with no value, set with a word that gives no
        /// volume, fade with non-numeric seconds, mute on linein given True, and Remap without "=".
        /// A well-formed check on a name that isn't a session answers "unknown name" instead.
        /// </summary>
        [Theory]
        [InlineData("music", "malformed command")]
        [InlineData("music=set", "malformed command")]
        [InlineData("music=set,loud", "malformed command")]
        [InlineData("music=fade,soon,10", "malformed command")]
        [InlineData("linein=mute,True", "malformed command")]
        [InlineData("Remap:tunes", "malformed command")]
        [InlineData("nobody=check", "unknown name")]
        public void MalformedOrUnknownCommandsAnswerAnError(string command, string error)
        {
            var response = Volume.Command(command);

            Assert.Equal(error, response["error"]);
            Assert.False(response.ContainsKey("volume"));
        }

        [Fact]
        public void AVolumeWordIsReadFromTheRegistry()
        {
            // A volume word is looked up as a registry value, so set,quiet resolves to 35.
            VolumeDataLoader.SetRegistryValue("quiet", 35);

            Assert.Equal(35, Volume.Command("music=set,quiet")["volume"]);
        }

        [Fact]
        public void ANewerCommandStopsAFade()
        {
            // The fade from 100 to 0 over 2 s is interrupted after 0.5 s by a set to 70. Checking
            // 2 s later, past the fade's end, still gives 70 only if the fade stopped.
            Volume.Command("speech=set,100");
            Volume.Command("speech=fade,2,0");
            Thread.Sleep(500);
            Volume.Command("speech=set,70");
            Thread.Sleep(2000);

            Assert.Equal(70, Volume.Command("speech=check")["volume"]);
        }

        [Fact]
        public void PreFetchLeavesFileUrlsAlone()
        {
            var prefetch = new PreFetch();
            prefetch.Initialize();

            // A file URL is answered empty on every call and is never copied into the folder.
            Assert.Equal("", prefetch.PreFetchItem("file:///etc/hostname"));
            Assert.Equal("", prefetch.PreFetchItem("file:///etc/hostname"));
            prefetch.Dispose();
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void PreFetchRemembersACompletedDownloadAfterARestart()
        {
            // Port 18003 keeps this stub apart from the fixture's 18002.
            using (var server = new HttpStub(18003))
            {
                string url = server.Url + Guid.NewGuid().ToString("N") + "/song.mp3";
                // Put takes the path relative to the stub's Url, hence the Substring.
                server.Put(url.Substring(server.Url.Length), "song");
                var prefetch = new PreFetch();
                prefetch.Initialize();
                string local = prefetch.PreFetchItem(url);
                Assert.Equal("", local);
                for (int i = 0; i < 50 && local == ""; i++)
                {
                    Thread.Sleep(100);
                    local = prefetch.PreFetchItem(url);
                }
                prefetch.Dispose();
                // Clearing the served files means the restarted PreFetch cannot download again. It
                // can only answer the same local URL from what it recorded.
                server.Files.Clear();

                var restarted = new PreFetch();
                restarted.Initialize();
                Assert.StartsWith("http://127.0.0.1:18000/song", local);
                Assert.Equal(local, restarted.PreFetchItem(url));
                restarted.Dispose();
            }
        }
    }
}
