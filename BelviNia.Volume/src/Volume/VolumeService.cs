/*
 * Exposes the volume controller through a local HTTP REST endpoint and a tray icon. Each
 * VolumeService operation turns its request into a text command for Program.ReceiveCommand, or
 * passes a URL to Program.Prefetch. It returns the reply string as UTF-8 with a JSON content type
 * and a header allowing any origin. VolumeServiceHost creates the tray menu, opens the web host on
 * the given port and runs the Windows Forms message loop, which keeps the service alive until the
 * menu's Exit item or disposal of the icon ends it.
 */
using System;
using System.Text;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using Microsoft.Win32;
using BelviNia.Audio;

namespace BelviNia.Volume
{
    /// <summary>
    /// Request body for Set. The volume stays a string and is copied into the command without being
    /// parsed.
    /// </summary>
    public class SetParam
    {
        public string app { get; set; }
        public string volume { get; set; }
    }

    public class MuteParam
    {
        public string app { get; set; }
        public bool mute { get; set; }
    }


    public class VolumeService : IVolumeService
    {
        public void Options()
        {
            // Answers a CORS preflight, so pages from any origin may send GET and POST requests
            // with a Content-Type header.
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Accept");
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Methods", "GET, POST");
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Public", "OPTIONS, GET, POST");
        }

        public Stream Fade(string app, decimal seconds, string volume)
        {
            // Invariant formatting keeps a dot as the decimal separator whatever the machine's
            // locale: app music, 2.5 seconds and volume 40 give music=fade,2.5,40.
            string s_cmd = String.Format("{0}=fade,{1},{2}", app, seconds.ToString(CultureInfo.InvariantCulture), volume);
            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=utf-8";
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");

            string s_resp = Program.ReceiveCommand(s_cmd);
            return new MemoryStream(Encoding.UTF8.GetBytes(s_resp));
        }

        public Stream Set(SetParam param)
        {
            // Builds a command such as music=set,40; the volume text is passed through as sent.
            string s_cmd = String.Format("{0}=set,{1}", param.app, param.volume);
            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=utf-8";
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");

            string s_resp = Program.ReceiveCommand(s_cmd);
            return new MemoryStream(Encoding.UTF8.GetBytes(s_resp));
        }

        public Stream Get(string app)
        {
            // Builds the check command, for example music=check, to query an application's current
            // state.
            string s_cmd = String.Format("{0}=check", app);
            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=utf-8";
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");

            string s_resp = Program.ReceiveCommand(s_cmd);
            return new MemoryStream(Encoding.UTF8.GetBytes(s_resp));
        }

        public Stream Map(string name, string value)
        {
            // This command has a different shape from the others: Remap:name=value, with no app
            // prefix.
            string s_cmd = String.Format("Remap:{0}={1}", name, value);

            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=utf-8";
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");

            string s_resp = Program.ReceiveCommand(s_cmd);
            return new MemoryStream(Encoding.UTF8.GetBytes(s_resp));
        }

        public Stream Mute(MuteParam param)
        {
            // bool.ToString yields True or False, so a request gives a command such as
            // music=mute,True.
            string s_cmd = String.Format("{0}=mute,{1}", param.app, param.mute.ToString());
            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=utf-8";
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");

            string s_resp = Program.ReceiveCommand(s_cmd);
            return new MemoryStream(Encoding.UTF8.GetBytes(s_resp));
        }

        public Stream PreFetch(string url)
        {
            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=utf-8";
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");

            // Goes to Program.Prefetch instead of the command handler.
            string s_resp = Program.Prefetch(url);
            return new MemoryStream(Encoding.UTF8.GetBytes(s_resp));
        }
    }

    public class VolumeServiceHost
    {
        WebServiceHost host;
        /// <summary>
        /// The finalizer closes the host if RunService has not already closed or aborted it.
        /// </summary>
        ~VolumeServiceHost()
        {
            if (host != null)
                host.Close();
        }

        // Tray icon
        NotifyIcon notifyIcon = new NotifyIcon();
        ContextMenu contextMenu = new ContextMenu();
        private void CreateIcon()
        {
            // Uses the icon associated with this executable.
            Icon appIcon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);

            // The two line-in entries send fixed commands along the same path that web requests
            // use.
            contextMenu.MenuItems.Add("Line In High").Click += new EventHandler(menuItemLineInHigh_Click);
            contextMenu.MenuItems.Add("Line In Low").Click += new EventHandler(menuItemLineInLow_Click);
            contextMenu.MenuItems.Add("-");
            contextMenu.MenuItems.Add("E&xit").Click += new EventHandler(menuItemExit_Click);

            notifyIcon.Icon = appIcon;
            notifyIcon.Visible = true;
            notifyIcon.Text = "BelviNia Volume Service";
            notifyIcon.ContextMenu = contextMenu;
            // Disposing the icon ends the message loop, which lets RunService go on to close the
            // host.
            notifyIcon.Disposed += notifyIcon_Disposed;
        }

        private void notifyIcon_Disposed(object Sender, EventArgs e)
        {
            // Our notify icon went away so it is time to exit the application
            Application.Exit();
        }

        private void menuItemExit_Click(object Sender, EventArgs e)
        {
            notifyIcon.Visible = false;
            Application.Exit();
        }

        // These menu items set the line in level
        private void menuItemLineInHigh_Click(object Sender, EventArgs e)
        {
            Program.ReceiveCommand("linein=set,high");
        }

        private void menuItemLineInLow_Click(object Sender, EventArgs e)
        {
            Program.ReceiveCommand("linein=set,low");
        }

        /// <summary>
        /// Blocks the calling thread until the application exits.
        /// </summary>
        public void RunService(int port)
        {
            // Add the Notification icon elements
            CreateIcon();

            // URL to use
            Uri baseURL = new Uri("http://localhost:" + port.ToString() + "/");

            host = new WebServiceHost(typeof(VolumeService), baseURL);

            try
            {
                host.AddServiceEndpoint(typeof(IVolumeService), new WebHttpBinding(), "");
                host.Open();

                // Do a complete forever loop here running the notifyicon interface
                Application.Run();

                // Reached only after Application.Exit ends the message loop started above; until
                // then the host keeps serving requests.
                host.Close();
                host = null;
            }
            catch (CommunicationException cex)
            {
                notifyIcon.Visible = false;

                // Show the instructions for granting access to the local URL
                Console.WriteLine("An exception occurred: {0}", cex.Message);
                Console.WriteLine("You may need to assign access right for this user to the local URL. Run as admin:");
                Console.WriteLine("netsh http add urlacl url=http://+:{0}/ user=Users", port);

                // Abort tears the host down at once, without a graceful close.
                host.Abort();
                host = null;
            }
        }
    }
}
