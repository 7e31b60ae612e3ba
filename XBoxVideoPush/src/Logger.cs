/*
 * Writes formatted log lines to one TextWriter, filtered by a verbosity level. With no writer
 * given and no console window attached, output goes to a LoggerWriter paired with a LogWindow that
 * ShowConsoleWindow and HideConsoleWindow control; with a console it goes to Console.Out. LogError
 * also writes a timestamped copy to Err when one is set.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BelviNia
{
    class Logger 
    {
        /// <summary>
        /// Higher values are more verbose; a message is written when ErrorLevel is at least its
        /// level, so WARNING lets errors and warnings through.
        /// </summary>
        public enum ERRORLEVEL
        {
            ERROR = 1,
            WARNING = 3,
            INFO = 5,
            DEBUG = 7
        }


        LogWindow logwindow;



        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        public void HideConsoleWindow()
        {
            if (logwindow != null)
                logwindow.Hide();
        }
        public void ShowConsoleWindow()
        {
            if (logwindow != null)
                logwindow.Show();
        }
        public bool IsConsoleVisible()
        {
            return logwindow != null && logwindow.Visible;
        }

        /// <summary>
        /// GetConsoleWindow returns zero when the process has no console, as in a Windows-subsystem
        /// build; only then is the window created.
        /// </summary>
        public TextWriter GetConsoleOutput()
        {
            if (GetConsoleWindow() == IntPtr.Zero)
            {
                var writer = new LoggerWriter();
                this.logwindow = new LogWindow(writer);
                return writer;
            }
            return Console.Out;
        }
        public TextWriter Out { get; set; }
        public TextWriter Err { get; set; }
        public ERRORLEVEL ErrorLevel { get; set; }

        public static Logger Default = new Logger(null);

        public Logger(TextWriter writer = null)
        {
            if (writer == null)
                Out = GetConsoleOutput();
            else
                this.Out = writer;
            // Starts at DEBUG, the most verbose level, so every message is written until a caller
            // lowers it.
            ErrorLevel = ERRORLEVEL.DEBUG;
        }

        /// <summary>
        /// Writes without any level check; the Log* methods call it after filtering.
        /// </summary>
        public void Log(String format, params Object[] list)
        {
          

            this.Out.WriteLine(format, list);



        }
        public void LogError(String format, params Object[] list)
        {
            if (ErrorLevel >= ERRORLEVEL.ERROR)
            {
                Log(format, list);
                if (Err != null)
                {
                    Err.Write(String.Format("{0:G} ", DateTime.Now));
                    Err.WriteLine(format, list);
                    Err.Flush();
                }
            }
        }
        public void LogWarning(String format, params Object[] list)
        {
            if (ErrorLevel >= ERRORLEVEL.WARNING)
            {
                Log(format, list);

            }
        }
        public void LogInfo(String format, params Object[] list)
        {
            if (ErrorLevel >= ERRORLEVEL.INFO)
            {
                Log(format, list);

            }
        }
        public void LogDebug(String format, params Object[] list)
        {

            if (ErrorLevel >= ERRORLEVEL.DEBUG)
            {
                Log(format, list);

            }
        }
    }
}
