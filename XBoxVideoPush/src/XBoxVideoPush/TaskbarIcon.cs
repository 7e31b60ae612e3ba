using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace BelviNia.XBoxVideoPush
{
    /// <summary>
    /// The tray icon: shows or hides the log window, pauses and starts the slideshow, and exits.
    /// </summary>
    class TaskbarIcon
    {
        NotifyIcon notifyIcon = new NotifyIcon();
        ContextMenu contextMenu = new ContextMenu();
        ApplicationContext context = new ApplicationContext();
        /// <summary>
        /// Created on the thread that runs the loop, so Quit can be called from any thread.
        /// </summary>
        Control uiThread = new Control();

        public TaskbarIcon()
        {
            IntPtr handle = uiThread.Handle;
            Icon appIcon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);

            contextMenu.MenuItems.Add("Show/Hide Log").Click += new EventHandler(menuItemLog_Click);
            contextMenu.MenuItems.Add("Pause Slideshow").Click += (sender, e) => Program.PauseTimer();
            contextMenu.MenuItems.Add("Start Slideshow").Click += (sender, e) => Program.StartTimer();
            contextMenu.MenuItems.Add("-");
            contextMenu.MenuItems.Add("E&xit").Click += (sender, e) => Quit();

            notifyIcon.Icon = appIcon;
            notifyIcon.Visible = true;
            notifyIcon.Text = "XBox Video Push";
            notifyIcon.ContextMenu = contextMenu;
        }

        private void menuItemLog_Click(object Sender, EventArgs e)
        {
            if (Logger.Default.IsConsoleVisible())
                Logger.Default.HideConsoleWindow();
            else
                Logger.Default.ShowConsoleWindow();
        }

        /// <summary>
        /// Runs the message loop until Exit or Quit.
        /// </summary>
        public void Run()
        {
            Application.Run(context);
        }

        public void Quit()
        {
            if (uiThread.InvokeRequired)
            {
                uiThread.BeginInvoke((MethodInvoker)Quit);
                return;
            }
            notifyIcon.Visible = false;
            context.ExitThread();
        }
    }
}
