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
            using (Bitmap start = Plain(Color.FromArgb(255, 210, 210)), end = Plain(Color.FromArgb(210, 210, 255)), frame = new Bitmap(60, 40))
            using (var graphics = Graphics.FromImage(frame))
            {
                transition.Render(graphics, start, end, 0, 10);
                Color first = frame.GetPixel(8, 20);
                transition.Render(graphics, start, end, 9, 10);
                Color last = frame.GetPixel(30, 20);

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
            var stations = DataLoader.JSONToData<List<Station>>("[{\"Name\":\"Station 1\",\"Status\":\"available\",\"PlayCmd\":\"queue intro\",\"CmdTime\":\"\\/Date(1000)\\/\"}]");
            var info = DataLoader.JSONToData<ServerInfo>("{\"slides\":[{\"url\":\"http://127.0.0.1/a.png\"}],\"files\":[{\"Name\":\"intro\",\"Url\":\"http://127.0.0.1/i.wmv\"}]}");

            Assert.Equal("queue intro", stations.Single().PlayCmd);
            Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Utc), stations.Single().CmdTime.ToUniversalTime());
            Assert.Equal("http://127.0.0.1/a.png", info.slides.Single().url);
            Assert.Equal("intro", info.files.Single().Name);
            Assert.Null(DataLoader.JSONToData<List<Station>>("{not json"));
        }

        [Fact]
        public void XmlUserDataRoundTripAndMissingFile()
        {
            string name = "roundtrip-" + Guid.NewGuid().ToString("N") + ".xml";
            var info = new SlideInfo() { videofile = "ss1.wmv", fps = 3 };
            info.files.Add(new MediaFile() { Name = "intro", Url = "http://127.0.0.1/i.wmv", LocalFile = "xbm1.wmv" });

            DataLoader.SaveXmlSettingsToUserData(info, name);
            var read = DataLoader.ReadXmlSettingsFromUserData<SlideInfo>(name);
            File.Delete(Path.Combine(DataLoader.GetUserAppDataPath(false), name));

            Assert.Equal("ss1.wmv", read.videofile);
            Assert.Equal(3, read.fps);
            Assert.Equal("xbm1.wmv", read.files.Single().LocalFile);
            Assert.Null(DataLoader.ReadXmlSettingsFromUserData<SlideInfo>("missing-" + name));
        }
    }
}
