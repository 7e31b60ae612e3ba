/*
 * Starts the program's Main through reflection on the UI thread, with an empty argument array and
 * SWLogUrl pointing at an HttpStub on 18005. The fixture waits until Main has set its private
 * static icon field, then a further half second. Tests reach the TaskbarIcon's private context
 * menu and click items by index. Index 0 toggles the log window, 1 pauses, 2 starts and 4 ends
 * Main. Each test class gets its own fixture, so Main starts once for XBoxProgramTests and once
 * for XBoxQuitTests, which ends it through Quit.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelviNia.XBoxVideoPush;
using Xunit;

namespace BelviNia.Tests
{
    /// <summary>
    /// Runs XBoxVideoPush from Program.Main, as it starts, for the tests of its tray menu.
    /// </summary>
    public class XBoxProgramFixture : IDisposable
    {
        internal readonly HttpStub Server = new HttpStub(18005);
        public readonly Task Main;

        public XBoxProgramFixture()
        {
            DataLoader.SetRegistryValue("SWLogUrl", Server.Url + "log/{0}");
            MethodInfo entry = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            Main = UiThread.Start(() => entry.Invoke(null, new object[] { new string[0] }));
            // This waits up to 10 s for the icon. The extra half second lets start-up go on after
            // the icon exists.
            for (int i = 0; i < 100 && Icon == null; i++)
                Thread.Sleep(100);
            Thread.Sleep(500);
        }

        internal TaskbarIcon Icon
        {
            // The private static field is read on each access and stays null until Main creates
            // the icon.
            get { return (TaskbarIcon)typeof(Program).GetField("icon", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null); }
        }

        /// <summary>
        /// Clicks the tray menu item at the index, on the UI thread.
        /// </summary>
        public void Click(int item)
        {
            var menu = (ContextMenu)typeof(TaskbarIcon).GetField("contextMenu", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Icon);
            // PerformClick runs on the UI thread through Invoke, because Main's message loop runs
            // there.
            UiThread.Invoke(() => menu.MenuItems[item].PerformClick());
        }

        public void Dispose()
        {
            // Main may already have ended through Quit, and then there is no menu left to click.
            if (!Main.IsCompleted)
            {
                Click(4);
                Main.Wait(10000);
            }
            Server.Dispose();
        }
    }

    [Collection(UiCollection.Name)]
    public class XBoxProgramTests : IClassFixture<XBoxProgramFixture>
    {
        readonly XBoxProgramFixture program;

        public XBoxProgramTests(XBoxProgramFixture program)
        {
            this.program = program;
        }

        static string Log()
        {
            return Logger.Default.Out.ToString();
        }

        [Fact]
        public void StartOpensTheErrorLogAndLogsTheVersion()
        {
            for (int i = 0; i < 50 && program.Server.Posts.Count == 0; i++)
                Thread.Sleep(100);

            Assert.False(program.Main.IsCompleted);
            Assert.Contains("Starting Xbox Slideshow ver.", Log());
            // Start-up creates error.log under the user file path.
            Assert.True(File.Exists(DataLoader.GetUserFilePath("error.log", true)));
            Assert.Contains("\"Module\":\"XBoxVideoPush.exe\"", program.Server.Posts.Single());
        }

        [Fact]
        public void TheTrayShowsAndHidesTheLogWindow()
        {
            // The private log window of Logger.Default; its first control holds the logged text.
            var window = (Form)typeof(Logger).GetField("logwindow", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Logger.Default);

            program.Click(0);
            bool shown = false;
            string text = null;
            // Visibility and text are read on the UI thread, between the click that shows the
            // window and the click that hides it again.
            UiThread.Invoke(() => { shown = Logger.Default.IsConsoleVisible(); text = window.Controls[0].Text; });
            program.Click(0);

            Assert.True(shown);
            Assert.Contains("Starting Xbox Slideshow ver.", text);
            Assert.False(Logger.Default.IsConsoleVisible());
        }

        [Fact]
        public void TheTrayPausesAndStartsTheSlideshow()
        {
            program.Click(2);
            // EndsWith checks that the click's message is the latest log line, not just one
            // somewhere in the shared log.
            Assert.EndsWith("Slideshow Started" + Environment.NewLine, Log());
            program.Click(1);
            Assert.EndsWith("Slideshow paused." + Environment.NewLine, Log());
        }
    }

    [Collection(UiCollection.Name)]
    public class XBoxQuitTests : IClassFixture<XBoxProgramFixture>
    {
        readonly XBoxProgramFixture program;

        public XBoxQuitTests(XBoxProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>
        /// The self-restart quits from the timer's thread.
        /// </summary>
        [Fact]
        public void QuitFromAnotherThreadEndsMain()
        {
            // Quit is called from a thread-pool thread, not the UI thread, and Main still has to
            // end within 10 s.
            Task.Run(() => program.Icon.Quit()).Wait();

            Assert.True(program.Main.Wait(10000));
        }
    }
}
