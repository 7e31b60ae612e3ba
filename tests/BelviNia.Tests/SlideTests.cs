/*
 * Tests the slide and video pipeline. The transitions must show their start and end images;
 * DataLoader must parse JSON and round-trip XML settings; and SlideInfo downloads slides and media
 * from an HttpStub and builds a WMV that ffprobe then inspects. SlideInfo's change and merge rules
 * are checked on lists built in memory. SlideInfoTests owns a server and a temp folder for each
 * instance, while the rule tests need neither.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BelviNia.XBoxVideoPush;
using Xunit;

namespace BelviNia.Tests
{
    [Collection(UiCollection.Name)]
    public class TransitionTests
    {
        public static IEnumerable<object[]> Transitions()
        {
            var rect = new Rectangle(0, 0, 60, 40);
            // Every transition gets a 60x40 rectangle that matches the bitmaps it draws.
            return new Transition[] { new Fade(rect), new ZoomAway(rect), new Wipe(rect), new ExpandIn(rect) }.Select(t => new object[] { t });
        }

        static Bitmap Plain(Color color)
        {
            var bitmap = new Bitmap(60, 40);
            using (var g = Graphics.FromImage(bitmap))
                g.Clear(color);
            return bitmap;
        }

        /// <summary>
        /// Pale colours: Mono's libgdiplus wraps a colour matrix's negative offsets around instead
        /// of clamping them, so Fade's darkening must not take a channel below zero here.
        /// </summary>
        [Theory]
        [MemberData(nameof(Transitions))]
        public void FirstFrameShowsTheStartAndLastFrameTheEnd(Transition transition)
        {
            // Start leans red and end leans blue, with a 45-point gap between the R and B
            // channels.
            using (Bitmap start = Plain(Color.FromArgb(255, 210, 210)), end = Plain(Color.FromArgb(210, 210, 255)), frame = new Bitmap(60, 40))
            using (var graphics = Graphics.FromImage(frame))
            {
                // Frames are numbered from 0, so 9 of 10 is the last frame.
                transition.Render(graphics, start, end, 0, 10);
                Color first = frame.GetPixel(8, 20);
                transition.Render(graphics, start, end, 9, 10);
                Color last = frame.GetPixel(30, 20);

                // The margin of 20 allows for some blending but not for showing the wrong image.
                Assert.True(first.R > first.B + 20, "first frame " + first);
                Assert.True(last.B > last.R + 20, "last frame " + last);
            }
        }
    }

    [Collection(UiCollection.Name)]
    public class DataLoaderTests
    {
        [Fact]
        public void JsonListAndObjectForms()
        {
            // /Date(1000)/ is 1000 ms after the Unix epoch, the one-second time asserted below.
            var stations = DataLoader.JSONToData<List<Station>>("[{\"Name\":\"Station 1\",\"Status\":\"available\",\"PlayCmd\":\"queue intro\",\"CmdTime\":\"\\/Date(1000)\\/\"}]");
            var info = DataLoader.JSONToData<ServerInfo>("{\"slides\":[{\"url\":\"http://127.0.0.1/a.png\"}],\"files\":[{\"Name\":\"intro\",\"Url\":\"http://127.0.0.1/i.wmv\"}]}");

            Assert.Equal("queue intro", stations.Single().PlayCmd);
            Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Utc), stations.Single().CmdTime.ToUniversalTime());
            Assert.Equal("http://127.0.0.1/a.png", info.slides.Single().url);
            Assert.Equal("intro", info.files.Single().Name);
            // Malformed JSON is expected to give null rather than throw.
            Assert.Null(DataLoader.JSONToData<List<Station>>("{not json"));
        }

        [Fact]
        public void XmlUserDataRoundTripAndMissingFile()
        {
            // A GUID in the name keeps runs from reading each other's file; it is deleted before
            // the assertions run.
            string name = "roundtrip-" + Guid.NewGuid().ToString("N") + ".xml";
            var info = new SlideInfo() { videofile = "ss1.wmv", fps = 3 };
            info.files.Add(new MediaFile() { Name = "intro", Url = "http://127.0.0.1/i.wmv", LocalFile = "xbm1.wmv" });

            DataLoader.SaveXmlSettingsToUserData(info, name);
            var read = DataLoader.ReadXmlSettingsFromUserData<SlideInfo>(name);
            File.Delete(Path.Combine(DataLoader.GetUserAppDataPath(false), name));

            Assert.Equal("ss1.wmv", read.videofile);
            Assert.Equal(3, read.fps);
            Assert.Equal("xbm1.wmv", read.files.Single().LocalFile);
            // A file that does not exist is expected to give null.
            Assert.Null(DataLoader.ReadXmlSettingsFromUserData<SlideInfo>("missing-" + name));
        }
    }
}

namespace BelviNia.Tests
{
    [Collection(UiCollection.Name)]
    public class SlideInfoTests : IDisposable
    {
        readonly HttpStub server = new HttpStub(18004);
        readonly string folder = Path.Combine(Path.GetTempPath(), "belvinia-video-" + Guid.NewGuid().ToString("N"));

        public SlideInfoTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(folder, true);
        }

        static byte[] Png(Color color)
        {
            using (var bitmap = new Bitmap(32, 18))
            using (var stream = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bitmap))
                    g.Clear(color);
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
        }

        static string Probe(string file)
        {
            // Needs ffprobe on the PATH; nw=1 prints plain key=value lines without section
            // wrappers, which the duration parse relies on.
            var info = new ProcessStartInfo("ffprobe", "-v error -select_streams v:0 -show_entries stream=codec_name,width,height:format=duration -of default=nw=1 \"" + file + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var probe = Process.Start(info))
                return probe.StandardOutput.ReadToEnd();
        }

        [Fact]
        public void SlidesFromTheServerMakeAWmvVideo()
        {
            // Width and Height are static on SlideInfo, so these values stay set for any later
            // test.
            DataLoader.SetRegistryValue("fps", 2);
            SlideInfo.Width = 160;
            SlideInfo.Height = 90;
            server.Put("red.png", Png(Color.Red));
            server.Put("green.png", Png(Color.Green));
            // Two image slides, one URL that the server answers with 404, and one text slide with
            // a background colour, plus a media list with one intro.
            server.Put("slides.json", "{\"slides\":[{\"url\":\"" + server.Url + "red.png\"},{\"url\":\"" + server.Url + "green.png\"},{\"url\":\"" + server.Url + "gone.png\"},"
                + "{\"bgcolor\":\"#2040A0\",\"textboxes\":[{\"text\":\"Hello\",\"color\":\"#FFFFFF\",\"bounding\":{\"x\":10,\"y\":10,\"w\":140,\"h\":40}}]}],"
                + "\"files\":[{\"Name\":\"intro\",\"Url\":\"" + server.Url + "intro.wmv\"}]}");
            var info = new SlideInfo();

            Assert.True(info.InitFromServer(server.Url + "slides.json"));
            Assert.True(info.MakeVideo(folder));

            // MakeVideo sets videofile to the name of the file it wrote.
            string probe = Probe(Path.Combine(folder, info.videofile));
            Assert.Contains("codec_name=wmv2", probe);
            Assert.Contains("width=160", probe);
            Assert.Contains("height=90", probe);
            // Splits ffprobe's output into lines and takes the text after "duration=".
            double seconds = double.Parse(probe.Split('\n').Single(l => l.StartsWith("duration=")).Substring(9), CultureInfo.InvariantCulture);
            Assert.InRange(seconds, 295, 305);
            Assert.Equal("intro", info.files.Single().Name);
        }

        [Fact]
        public void ADownloadedSlideImageIsReadFromItsStart()
        {
            server.Put("red.png", Png(Color.Red));

            // Copying from the stream's current position and comparing against the whole PNG
            // checks that the returned stream starts at position 0.
            using (Stream image = DataLoader.DownloadStream(server.Url + "red.png"))
            using (var read = new MemoryStream())
            {
                image.CopyTo(read);
                Assert.Equal(Png(Color.Red), read.ToArray());
            }
        }

        [Fact]
        public void AListWithNoValidSlideMakesNoVideo()
        {
            // A top-level JSON array whose only slide is a 404 loads, but MakeVideo must fail and
            // write no file.
            server.Put("slides.json", "[{\"url\":\"" + server.Url + "gone.png\"}]");
            var info = new SlideInfo();

            Assert.True(info.InitFromServer(server.Url + "slides.json"));
            Assert.False(info.MakeVideo(folder));
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void MediaFilesAreDownloadedAndRefreshed()
        {
            server.Put("intro.wmv", "intro 1");
            server.Put("end.wmv", "end 1");
            var info = new SlideInfo();
            info.files.Add(new MediaFile() { Name = "intro", Url = server.Url + "intro.wmv" });
            info.files.Add(new MediaFile() { Name = "endvideo", Url = server.Url + "end.wmv" });
            // Reads a media file's content through the local name that SlideInfo assigned to it.
            Func<string, string> content = name => File.ReadAllText(Path.Combine(folder, info.GetMediaLocalFile(name, folder)));

            info.DownloadMediaFiles(folder).Wait();
            // Looked up as "INTRO" and later as "intro", so the name lookup ignores case.
            string intro = info.GetMediaLocalFile("INTRO", folder);
            Assert.Equal("intro 1", content("intro"));
            Assert.Equal("end 1", content("endvideo"));

            info.DownloadMediaFiles(folder).Wait();
            // With nothing changed on the server, a second download keeps the same local file.
            Assert.Equal(intro, info.GetMediaLocalFile("intro", folder));

            server.Put("intro.wmv", "intro 2");
            // Set after Put, an hour ahead, so the server reports intro.wmv as newer than the copy
            // already downloaded.
            server.Modified["intro.wmv"] = DateTime.UtcNow.AddHours(1);
            server.Put("end2.wmv", "end 2");
            var changed = new SlideInfo();
            changed.files.Add(new MediaFile() { Name = "intro", Url = server.Url + "intro.wmv" });
            changed.files.Add(new MediaFile() { Name = "endvideo", Url = server.Url + "end2.wmv" });
            // Intro keeps its URL with a newer time; endvideo moves to a new URL.
            info.MergeMediaFiles(changed);
            info.DownloadMediaFiles(folder).Wait();

            // The refreshed intro is expected under a new local name.
            Assert.NotEqual(intro, info.GetMediaLocalFile("intro", folder));
            Assert.Equal("intro 2", content("intro"));
            Assert.Equal("end 2", content("endvideo"));
        }

        [Fact]
        public void DeleteUnknownFilesKeepsTheVideoAndTheMedia()
        {
            foreach (string name in new[] { "ss1.wmv", "xbm1.wmv", "stray.wmv" })
                File.WriteAllText(Path.Combine(folder, name), name);
            var info = new SlideInfo() { videofile = "ss1.wmv" };
            info.files.Add(new MediaFile() { Name = "intro", LocalFile = "xbm1.wmv" });

            info.DeleteUnknownFiles(folder);

            // Only stray.wmv, which neither videofile nor any media refers to, is removed.
            Assert.Equal(new[] { "ss1.wmv", "xbm1.wmv" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
        }
    }

    /// <summary>
    /// The rules that decide when the video is made again and which media are kept.
    /// </summary>
    [Collection(UiCollection.Name)]
    public class SlideInfoRuleTests
    {
        static SlideInfo Info(params string[] urls)
        {
            var info = new SlideInfo();
            // Every slide gets the same modified time, so only the differences a test sets itself
            // count.
            foreach (string url in urls)
                info.slides.Add(new Slide() { url = url, modified = new DateTime(2026, 1, 1) });
            return info;
        }

        static SlideInfo Media(params string[] nameAndUrl)
        {
            var info = new SlideInfo();
            // Takes name and URL pairs; an odd count would index past the end.
            for (int i = 0; i < nameAndUrl.Length; i += 2)
                info.files.Add(new MediaFile() { Name = nameAndUrl[i], Url = nameAndUrl[i + 1] });
            return info;
        }

        [Fact]
        public void IsChanged()
        {
            List<XBoxVideoPush.TextBox> Boxes(string words) => new List<XBoxVideoPush.TextBox>() { new XBoxVideoPush.TextBox() { text = words, bounding = new TextRectangle() } };
            var current = Info("a", "b");
            var newer = Info("a", "b");
            newer.slides[1].modified = new DateTime(2026, 2, 1);
            var text = Info("a", "b");
            text.slides[0].textboxes = Boxes("Hi");
            // A text slide has no url: it matches the other list's text slide by its text boxes.
            var withText = Info("a", null);
            withText.slides[1].textboxes = Boxes("Hi");
            var sameText = Info(null, "a");
            sameText.slides[0].textboxes = Boxes("Hi");
            var otherText = Info("a", null);
            otherText.slides[1].textboxes = Boxes("Ho");
            var faster = Info("a", "b");
            faster.fps = 20;

            // Slide order does not count, and an empty list from the server is not treated as a
            // change.
            Assert.False(current.IsChanged(Info("b", "a")));
            Assert.False(current.IsChanged(Info()));
            // A missing slide, a different URL, a newer time, added text boxes and a different fps
            // each count as a change.
            Assert.True(current.IsChanged(Info("a")));
            Assert.True(current.IsChanged(Info("a", "c")));
            Assert.True(current.IsChanged(newer));
            Assert.True(current.IsChanged(text));
            Assert.True(current.IsChanged(faster));
            // Text slides in different positions but with equal text match; different text does
            // not.
            Assert.False(withText.IsChanged(sameText));
            Assert.True(withText.IsChanged(otherText));
        }

        [Fact]
        public void IsMediaChange()
        {
            var current = Media("intro", "u1", "endvideo", "u2");
            var version = Media("intro", "u1", "endvideo", "u2");
            version.mediaversion = "1.1";

            // Media order does not count, and an empty server list is not treated as a change.
            Assert.False(current.IsMediaChange(Media("endvideo", "u2", "intro", "u1")));
            Assert.False(current.IsMediaChange(Media()));
            // A missing file, a changed URL, a renamed entry or a new mediaversion alone each
            // count as a change.
            Assert.True(current.IsMediaChange(Media("intro", "u1")));
            Assert.True(current.IsMediaChange(Media("intro", "u1", "endvideo", "u3")));
            Assert.True(current.IsMediaChange(Media("intro", "u1", "outro", "u2")));
            Assert.True(current.IsMediaChange(version));
        }

        [Fact]
        public void MergeMediaFilesKeepsLocalCopiesAndMarksChangedUrls()
        {
            var current = Media("intro", "u1", "endvideo", "u2", "old", "u4");
            current.files[0].LocalFile = "xbm1.wmv";
            current.files[1].LocalFile = "xbm2.wmv";
            var server = Media("intro", "u1", "endvideo", "u3", "new", "u5");

            // "old" is missing from the server list and is dropped; "new" is added at the end.
            current.MergeMediaFiles(server);

            Assert.Equal(new[] { "intro", "endvideo", "new" }, current.files.Select(f => f.Name));
            Assert.False(current.files[0].UrlChanged);
            Assert.Equal("xbm1.wmv", current.files[0].LocalFile);
            // A changed URL is taken and flagged, but the old LocalFile is kept until a download
            // replaces it.
            Assert.True(current.files[1].UrlChanged);
            Assert.Equal("u3", current.files[1].Url);
            Assert.Equal("xbm2.wmv", current.files[1].LocalFile);
        }
    }
}
