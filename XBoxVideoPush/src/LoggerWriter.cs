using System;
using System.IO;
using System.Linq;
using System.Text;

namespace BelviNia
{
    /// <summary>
    /// Event governed writer for logging messages from the Logger class
    /// </summary>
    public class LoggerWriter : StringWriter
    {
        /// <summary>
        /// Handler for a data changed delgate
        /// </summary>
        public delegate void DataChangedDelegate(object sender, string args);
        /// <summary>
        /// Raised with the text of each newly written line
        /// </summary>
        public event DataChangedDelegate OnDataChanged;

        /// <summary>
        /// Override for string writer that provides new line events to subscribers
        /// </summary>
        public override void WriteLine(string format, params object[] arg)
        {

            // Formatting happens outside the lock so a bad format string throws before any state
            // changes.
            string pending = String.Format(format, arg);
            DataChangedDelegate eh;
            // Locks on the writer itself so writes and trims from different threads never
            // interleave in the buffer.
            lock (this)
            {
                base.WriteLine(pending);
                StringBuilder builder = this.GetStringBuilder();
                if (builder.Length > 16384)
                {

                    Trim(builder);
                }
            }
            // The event is raised outside the lock so a blocking handler, such as LogWindow's UI
            // Invoke, never holds it. Copying to a local first guards against an unsubscribe
            // racing with the null check.
            eh = OnDataChanged;
            if (eh != null)
                eh(this, pending + "\r\n");
        }
        /// <summary>
        /// Implements a simple trim to the log file so it doesn't grow forever
        /// </summary>
        private void Trim(StringBuilder builder)
        {
            // Keeps the last 16384 chars, then moves up to 2048 chars forward to a newline so the
            // buffer starts on a whole line. Length 17000 gives trimpoint 616.
            int trimpoint = builder.Length - 16384;
            if (trimpoint <= 0)
            {

                return;
            }

            for (int loop = 0; builder[trimpoint] != '\n' && loop < 2048; ++trimpoint, ++loop) ;

            builder.Remove(0, trimpoint + 1);
        }
    }
}
