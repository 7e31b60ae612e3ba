/*
 * Keeps a slideshow video up to date and pushes it, plus queued or requested media, to consoles
 * over UPnP on a 20-second timer. Main sets TLS and the error log, starts the MiniWeb service and
 * the timer, restores saved slideshow.xml state, then stays in TaskbarIcon.Run; afterwards it
 * stops the timer and waits for the version-logging task. Each tick refreshes the slide info under
 * lockSlideInfo, then drives matched consoles under lockStations. Both use Monitor.TryEnter, so an
 * overlapping tick skips a busy section. Failures raise the shared ErrorCount and successes lower
 * it; above 100 with nothing pending, the program restarts itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;

namespace BelviNia.XBoxVideoPush
{
    class Program
    {
        /// <summary>
        /// Held only with Monitor.TryEnter around the slide refresh, so a tick that finds it taken
        /// skips the refresh instead of waiting.
        /// </summary>
        static object lockSlideInfo = new object();
        /// <summary>
        /// Guards the console and command processing the same way; a tick that cannot take it does
        /// no station work at all.
        /// </summary>
        static object lockStations = new object();
        /// <summary>
        /// Together with Restarted, makes the self-restart happen at most once even if several
        /// ticks cross the error threshold together.
        /// </summary>
        static object lockRestart = new object();

        /// <summary>
        /// Drives CheckStationsAndLaunchVideo; Elapsed is raised on thread-pool threads, so a slow
        /// tick can still be running when the next one starts.
        /// </summary>
        static System.Timers.Timer timer;
        static bool Restarted = false;
        static ConsoleList consoles;
        /// <summary>
        /// Net failure count shared by all ticks: failed pushes, failed rescans and caught
        /// exceptions add one, and verified plays subtract one but never go below zero. Example:
        /// 103 failures and 2 successes leave 101, which allows the restart at the end of a tick
        /// with no command pending.
        /// </summary>
        static int ErrorCount = 0;

        /// <summary>
        /// get the machine local IP address.
        /// Assumes one IP address on one local network adapter, will return the first if
        /// there are multiple.
        /// </summary>
        /// <returns></returns>
        public static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                // InterNetwork is IPv4; IPv6 entries are passed over, so a host with only IPv6
                // addresses falls through to the fallback.
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            return "localhost"; // fallback
        }

        /// <summary>
        /// Stops ticks without touching any slide or console state; StartTimer resumes them with
        /// the same 20-second interval.
        /// </summary>
        public static void PauseTimer()
        {
            timer.Stop();
            Logger.Default.LogInfo("Slideshow paused.");
        }

        public static void StartTimer()
        {
            timer.Start();
            Logger.Default.LogInfo("Slideshow Started");
        }

        /// <summary>
        /// Makes sure the Windows service named MiniWeb is running, starting it when stopped and
        /// continuing it when paused. The timer handler's defaults put video files under
        /// C:\miniweb\htdocs and build URLs for a local server on port 8000. Any failure, such as
        /// the service not being installed or access being denied, is only logged, and Main carries
        /// on.
        /// </summary>
        private static void StartHTTPService()
        {
            try
            {
                ServiceController service = new ServiceController();
                service.ServiceName =  "MiniWeb";
                if(service.Status == ServiceControllerStatus.Stopped)
                    service.Start();
                else if(service.Status == ServiceControllerStatus.Paused)
                    service.Continue();
                // After Start or Continue the status is usually still pending. The wait ends after
                // 30 seconds with an exception, which is logged below, and startup goes on.
                if (service.Status != ServiceControllerStatus.Running)
                {
                    Logger.Default.LogInfo("Waiting for MiniWeb Service to start");
                    service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));                               
                }
            }
            catch (Exception ex)
            {
                Logger.Default.LogError("Error starting MiniWeb service: ", ex.Message);
            }

        }


        [STAThread]
        static void Main(string[] args)
        {
            // Allows TLS 1.1 and 1.2 for outgoing HTTPS requests made through ServicePointManager,
            // such as the default https slides URL; older protocols are no longer offered.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // start logging first
            try
            {
                // Error output is appended to error.log in the user file path, so logs from
                // earlier runs are kept; if the file cannot be opened, the failure is reported
                // through the logger as it stands.
                Logger.Default.Err = new StreamWriter(new FileStream(DataLoader.GetUserFilePath("error.log", true), FileMode.Append, FileAccess.Write));
            }
            catch (Exception ex)
            {
                Logger.Default.LogError("Failed to open error log file: ", ex.Message);
            }

            // Placeholder {1} takes the product version and {0} the start time, so the arguments
            // appear in reverse order of their use in the text.
            Logger.Default.LogInfo("Starting Xbox Slideshow ver. {1} at {0} ", DateTime.Now, Application.ProductVersion);

            if (!Environment.Is64BitProcess)
            {
                Logger.Default.LogWarning("WARNING: Application running in 32 bit mode.");
            }

            // Runs before the timer is created; the wait inside is bounded at 30 seconds for the
            // service to reach Running.
            StartHTTPService();

            // Runs in the background for the whole session and is only waited on at the very end
            // of Main.
            Task taskversion = DataLoader.LogSoftwareVersion();

            // start our loop
            timer = new System.Timers.Timer();
            timer.Elapsed += CheckStationsAndLaunchVideo;
            // The first tick comes only after a full interval, not immediately when the timer is
            // enabled.
            timer.Interval = 20000; // 20 seconds

            timer.Enabled = true;
            consoles = new ConsoleList();
            // Restores the slideshow state saved by earlier runs; a null result is replaced with
            // an empty SlideInfo so the first tick starts from a non-null object.
            infoexisting = DataLoader.ReadXmlSettingsFromUserData<SlideInfo>("slideshow.xml");

            if (infoexisting == null)
            {
                infoexisting = new SlideInfo();
            }

            // GetRegistryValue returns an object, so this compares it with a boxed int 0. Only an
            // int value of zero, including the default 0 passed here, leaves low-space mode off.
            // Any other value passes the video folder to DeleteUnknownFiles once at startup.
            if (!DataLoader.GetRegistryValue("lowspacemode", 0).Equals(0))
            {
                string videofolderpath = DataLoader.GetRegistryValue("videofolderpath", "C:\\miniweb\\htdocs").ToString();
                infoexisting.DeleteUnknownFiles(videofolderpath);
            }

            icon = new TaskbarIcon();
            // Main stays here while the tray icon runs; the timer is stopped once Run returns so
            // no new tick starts during shutdown.
            icon.Run();
            timer.Stop();

            // block to make sure log version task finished. Otherwise when this program stops
            // it may close the HTTP connection on that task in mid stream.
            taskversion.Wait();
        }

        /// <summary>
        /// Current slideshow state: loaded in Main, replaced or updated by the refresh section, and
        /// read by the console section to build video URLs.
        /// </summary>
        static SlideInfo infoexisting;

        /// <summary>
        /// Timer handler doing one pass: read settings, rescan consoles, refresh slide info and
        /// video if due, then push commands and the main video to consoles. Finally it restarts the
        /// program when errors have piled up. Every exception is caught at the end and counted, so
        /// none escapes to the timer.
        /// </summary>
        [STAThread]
        static void CheckStationsAndLaunchVideo(Object source, ElapsedEventArgs e)
        {
            try
            {
                // Settings are read from the registry on every tick, so edits take effect on the
                // next tick; the second argument is the default passed to GetRegistryValue.
                string videofolderurl = DataLoader.GetRegistryValue("videofolderurl", "http://localhost:8000/").ToString();
                string videofolderpath = DataLoader.GetRegistryValue("videofolderpath", "C:\\miniweb\\htdocs").ToString();
                string slidesurl = DataLoader.GetRegistryValue("slidesurl", "https://slides.example/slideshow/slides.json.txt").ToString();
                int orgid = Convert.ToInt32(DataLoader.GetRegistryValue("orgid", 1123));

                // A failed rescan counts as one error towards the restart threshold.
                if (!consoles.CheckForRescan())
                    ErrorCount++;

                StationLoader sl = new StationLoader(orgid);
                Logger.Default.LogDebug("Loaded station status for ORGID = {0}.", orgid);

                // The URL is handed to the consoles, which fetch it themselves; 'localhost' would
                // name the console, so it is replaced by this machine's first IPv4 address.
                if (videofolderurl.Contains("localhost"))
                {
                    // localhost won't work. Convert to IP address
                    videofolderurl = videofolderurl.Replace("localhost", GetLocalIPAddress());
                }

                // see if we need to update our download
                if (Monitor.TryEnter(lockSlideInfo))
                {
                    try
                    {
                        // if the last check was too long ago or the video file doesn't exist
                        if ((infoexisting == null) || ((DateTime.UtcNow - infoexisting.checkedupdate).TotalMinutes > 30) || string.IsNullOrEmpty(infoexisting.videofile) || !(infoexisting.VideoExists(videofolderpath)))
                        {
                            SlideInfo info = new SlideInfo();
                            Logger.Default.LogDebug("checking for new slides at {0}", slidesurl);
                            // InitFromServer reports success. On failure only the timestamp moves,
                            // so a retry waits another 30 minutes unless the video is missing, in
                            // which case the next tick tries again.
                            if (info.InitFromServer(slidesurl))
                            {
                                // Only a changed slide list or a missing video triggers a full
                                // rebuild; otherwise the existing video is kept.
                                if ((infoexisting == null) || string.IsNullOrEmpty(infoexisting.videofile) || infoexisting.IsChanged(info) || !infoexisting.VideoExists(videofolderpath))
                                {
                                    Logger.Default.LogInfo("New Video Generating in {0}...", videofolderpath);
                                    if (info.MakeVideo(videofolderpath))
                                    {
                                        Logger.Default.LogInfo("Video saved {0}", info.videofile);
                                        // The previous video is not removed here; it is added to
                                        // the new info's filestodelete list.
                                        if (infoexisting != null && !string.IsNullOrEmpty(infoexisting.videofile))
                                            info.filestodelete.Add(infoexisting.videofile);

                                        // make sure we keep media files that were updated in the old slide XML
                                        if (infoexisting != null)
                                        {
                                            // After merging, the media list is taken from the old
                                            // info, so local file names recorded for earlier
                                            // downloads carry over into the new state.
                                            infoexisting.MergeMediaFiles(info);
                                            info.files = infoexisting.files;
                                        }

                                        Logger.Default.LogDebug("Saving Slideshow XML");
                                        // Order: stamp the check time, download media, save the
                                        // XML, clean up old files, and only then switch
                                        // infoexisting to the new info.
                                        info.checkedupdate = DateTime.UtcNow;
                                        infoexisting.DownloadMediaFiles(videofolderpath).Wait();
                                        DataLoader.SaveXmlSettingsToUserData(info, "slideshow.xml");
                                        if (infoexisting != null)
                                            infoexisting.DeleteOldFiles(videofolderpath);
                                        infoexisting = info;
                                    }
                                }
                                else if (infoexisting != null && infoexisting.IsMediaChange(info))
                                {
                                    infoexisting.MergeMediaFiles(info);
                                    Logger.Default.LogDebug("Saving XML with new media files");
                                    infoexisting.checkedupdate = DateTime.UtcNow;
                                    infoexisting.DownloadMediaFiles(videofolderpath).Wait();
                                    DataLoader.SaveXmlSettingsToUserData(infoexisting, "slideshow.xml");

                                }
                                else
                                {
                                    // just update the timer
                                    infoexisting.checkedupdate = DateTime.UtcNow;
                                    infoexisting.DownloadMediaFiles(videofolderpath).Wait();
                                    DataLoader.SaveXmlSettingsToUserData(infoexisting, "slideshow.xml");
                                }
                            }
                            else
                            {
                                Logger.Default.LogWarning("Time out or other error getting slide list.");
                                infoexisting.checkedupdate = DateTime.UtcNow;
                            }
                        }
                    }
                    finally
                    {
                        Monitor.Exit(lockSlideInfo);
                    }
                }

                // Read outside lockSlideInfo: if there is still no usable video, the tick ends
                // here and no console is touched, including consoles with pending commands.
                if (infoexisting == null || infoexisting.videofile == null || !infoexisting.VideoExists(videofolderpath))
                {
                    Logger.Default.LogError("ERROR. Cannot continue due to missing server information or video file.");
                    return;
                }

                // Counts consoles whose command is still running; a nonzero count blocks the
                // self-restart at the end.
                int pending = 0;


                // Skipped entirely when another tick is still working through the consoles.
                if (Monitor.TryEnter(lockStations))
                {
                    try
                    {
                        // load stations from server
                        List<Station> stations = sl.LoadStations();
                        // A null station list is logged, but processing continues with the
                        // consoles the list already holds.
                        if (stations == null)
                        {
                            Logger.Default.LogError("ERROR. LoadStations returned null.");
                        }
                        else
                        {
                            consoles.AddStations(stations);
                        }

                        string video = Path.Combine(videofolderurl, infoexisting.videofile);
                        // Optional clip named 'endvideo'; when it has no local file, endvideo
                        // stays empty and is passed on that way.
                        string endvideo = infoexisting.GetMediaLocalFile("endvideo", videofolderpath);
                        if (!string.IsNullOrEmpty(endvideo))
                            endvideo = Path.Combine(videofolderurl, endvideo);

                        consoles.PurgeOldConsoles(40);

                        List<Console> conmatched = consoles.GetMatchedConsoles();
                        // Collects consoles that need the main video pushed; at most a random five
                        // of them are tried per tick below.
                        List<Console> tryme = new List<Console>();

                        DateTime now = DateTime.UtcNow;
                        
                        // Look for play commands
                        foreach (Console con in conmatched)
                        {
                            // Commands are words separated by whitespace: 'queue <media>', 'play
                            // <media>' or 'repeat <media> <status>'. An empty separator array
                            // makes Split break on whitespace, so 'play intro' gives ['play',
                            // 'intro']. A console whose command is unfinished leaves through
                            // continue and skips the live-restore checks.
                            if (!string.IsNullOrEmpty(con.PlayCmd))
                            {
                                string[] split = con.PlayCmd.Split(new char[] { });
                                // Converted to UTC so it compares with DateTime.UtcNow and with
                                // CommandExecuted, which is stored in UTC.
                                var playCmdTime = con.CommandTime.ToUniversalTime();
                                if (split.Length >= 2 && split[0].Equals("queue", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // A command is new when it has not been executed since it was
                                    // issued and is at most 2 minutes old. Example: issued
                                    // 10:00:00, a tick at 10:01:40 runs it; one at 10:02:10 (about
                                    // 2.17 minutes) leaves it to the else branch.
                                    if (con.CommandExecuted < playCmdTime && (DateTime.UtcNow - playCmdTime).TotalMinutes <= 2)
                                    {
                                        string url = infoexisting.GetMediaLocalFile(split[1], videofolderpath);
                                        // CommandExecuted is kept at or after the command time.
                                        // Example: command time 10:00:05 and now 10:00:02 store
                                        // 10:00:05, so the next tick sees it as executed rather
                                        // than running it again.
                                        con.CommandExecuted = DateTime.UtcNow;
                                        if (con.CommandExecuted < playCmdTime)
                                            con.CommandExecuted = playCmdTime;
                                        if (!string.IsNullOrEmpty(url))
                                        {
                                            string url2 = Path.Combine(videofolderurl, url);
                                            con.CommandCompleted = false;
                                            con.PlayVerified = false;
                                            if (!UPnPHelper.QueueURL(con.Device, url2, endvideo))
                                            {
                                                // Resetting to MinValue makes the command look new
                                                // again, so the next tick retries it while it is
                                                // still inside the 2-minute window.
                                                con.CommandExecuted = DateTime.MinValue;
                                                ErrorCount++;
                                            }
                                        }
                                        else
                                        {
                                            Logger.Default.LogError("Could not find media for {0}", split[1]);
                                            // Marking it complete stops a command with unknown
                                            // media from counting as pending.
                                            con.CommandCompleted = true;
                                        }
                                    }
                                    else if (!con.CommandCompleted)
                                    {
                                        // Two minutes after execution, the command ends as soon as
                                        // the device reports it is not playing; until then it
                                        // stays pending.
                                        if ((DateTime.UtcNow - con.CommandExecuted).TotalSeconds > 120)
                                        {
                                            if (!UPnPHelper.IsPlaying(con.Device))
                                                con.CommandCompleted = true;
                                        } 
                                        else if (!con.PlayVerified)
                                        {
                                            // Before playback is verified, a device in a bad state
                                            // gets the same media queued again; otherwise the
                                            // first good check marks it verified.
                                            if (UPnPHelper.IsBadState(con.Device))
                                            {
                                                Logger.Default.LogDebug("Device {0} stuck in bad state.", con.StationName);
                                                consoles.LogDeviceState(con);

                                                string url = infoexisting.GetMediaLocalFile(split[1], videofolderpath);
                                                if (!string.IsNullOrEmpty(url))
                                                {
                                                    string url2 = Path.Combine(videofolderurl, url);
                                                    UPnPHelper.QueueURL(con.Device, url2, endvideo);
                                                }
                                            }
                                            else
                                                con.PlayVerified = true;
                                        }
                                    }

                                    if (!con.CommandCompleted)
                                    {
                                        pending++;
                                        continue;
                                    }
                                }
                                else if (split.Length >= 2 && split[0].Equals("play", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // Same 'new command' test and clock handling as the queue
                                    // branch, but the media is played at once with PLAYALWAYS; a
                                    // null result from PlayURL counts as a failure and resets the
                                    // command for a retry.
                                    if (con.CommandExecuted < playCmdTime && (DateTime.UtcNow - playCmdTime).TotalMinutes <= 2)
                                    {
                                        string url = infoexisting.GetMediaLocalFile(split[1], videofolderpath);
                                        con.CommandExecuted = DateTime.UtcNow;
                                        if (con.CommandExecuted < playCmdTime)
                                            con.CommandExecuted = playCmdTime;
                                        if (!string.IsNullOrEmpty(url))
                                        {
                                            string url2 = Path.Combine(videofolderurl, url);
                                            con.CommandCompleted = false;
                                            if (UPnPHelper.PlayURL(con.Device, url2, url2, UPnPHelper.PlayFlags.PLAYALWAYS) == null)
                                            {
                                                con.CommandExecuted = DateTime.MinValue;
                                                ErrorCount++;
                                            }
                                        }
                                        else
                                        {
                                            Logger.Default.LogError("Could not find media for {0}", split[1]);
                                        }
                                    }
                                    else if (!con.CommandCompleted)
                                    {

                                        // In this branch, CommandExecuted still before the command
                                        // time means the command was never run and is now past its
                                        // 2-minute window, so it is dropped.
                                        if (con.CommandExecuted < playCmdTime)
                                        {
                                            Logger.Default.LogDebug("Too much time passed since {0} {1} command issued. Aborting.", split[0], split[1]);
                                            con.CommandCompleted = true;
                                        }
                                        else if (con.Device == null)
                                        {
                                            Logger.Default.LogDebug("Device disappeared while playing command.");
                                            con.CommandCompleted = true;
                                        }
                                        else
                                        {
                                            Logger.Default.LogDebug("Already played {0} from {1:t} at {2:g}", split[1], con.CommandTime, con.CommandExecuted.ToLocalTime());
                                            // UPnP transport states: PAUSED_PLAYBACK ends the
                                            // command; STOPPED, TRANSITIONING or NO_MEDIA_PRESENT
                                            // replays the media; PLAYING keeps it pending;
                                            // anything else is logged and also stays pending.
                                            string state = con.Device.GetState();
                                            if ("PAUSED_PLAYBACK".Equals(state))
                                            {
                                                Logger.Default.LogDebug("Media interrupted or paused. Finishing command");
                                                con.CommandCompleted = true;
                                            }
                                            else if ("STOPPED".Equals(state) || "TRANSITIONING".Equals(state) || "NO_MEDIA_PRESENT".Equals(state))
                                            {
                                                Logger.Default.LogDebug("Media state is {0}. Playing again.", state);
                                                string url = infoexisting.GetMediaLocalFile(split[1], videofolderpath);
                                                if (!string.IsNullOrEmpty(url))
                                                {
                                                    string url2 = Path.Combine(videofolderurl, url);
                                                    UPnPHelper.PlayURL(con.Device, url2, url2, UPnPHelper.PlayFlags.PLAYALWAYS);
                                                }
                                            }
                                            else if (!"PLAYING".Equals(state))
                                            {
                                                Logger.Default.LogDebug("Unexpected state {0}", state);
                                            }
                                        }
                                    }
                                    if (!con.CommandCompleted)
                                    {
                                        pending++;
                                        continue;
                                    }
                                }
                                else if (split.Length >= 3 && split[0].Equals("repeat", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // A repeat command applies only while the console's last
                                    // status matches the third word, e.g. 'repeat loop available'
                                    // while the status is 'available'. The first tick after the
                                    // command plays with PLAYALWAYS and stamps CommandExecuted;
                                    // later ticks use ONLYIFNOTPLAYING to restart the media when
                                    // it ends. The console counts as pending throughout.
                                    if (split[2].Equals(con.LastStatus, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        string url = infoexisting.GetMediaLocalFile(split[1], videofolderpath);
                                        con.CommandCompleted = false;
                                        if (!string.IsNullOrEmpty(url))
                                        {
                                            string url2 = Path.Combine(videofolderurl, url);

                                            if (con.CommandExecuted < playCmdTime)
                                            {
                                                UPnPHelper.PlayURL(con.Device, url2, null, UPnPHelper.PlayFlags.PLAYALWAYS);
                                                con.CommandExecuted = DateTime.UtcNow;
                                            }
                                            else
                                            {
                                                UPnPHelper.PlayURL(con.Device, url2, null, UPnPHelper.PlayFlags.ONLYIFNOTPLAYING);
                                            }
                                            pending++;
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // CommandExecuted now equals the command time, so if the
                                        // status later matches again the command resumes with
                                        // ONLYIFNOTPLAYING rather than PLAYALWAYS; meanwhile the
                                        // console falls through to the live-restore checks.
                                        con.CommandExecuted = playCmdTime;
                                        con.CommandCompleted = true;
                                    }
                                }
                            }

                            // A paused console gets the main video again only when nothing was
                            // pushed to it for over 240 seconds and its status is under 10 seconds
                            // old. Example: last push 10:00:00, now 10:04:05 gives 245 seconds, so
                            // it qualifies if the status arrived after 10:03:55. A null result
                            // from PlayURL counts as a device error.
                            if (con.LastStatus.Equals("paused", StringComparison.InvariantCultureIgnoreCase))
                            {
                                if ((now - con.LastPlayed).TotalSeconds > 240)
                                {
                                    if ((now - con.StatusTime).TotalSeconds < 10)
                                    {
                                        // LIVE restore for when player switches to HDMI
                                        con.LastPlayed = now;
                                        if (UPnPHelper.PlayURL(con.Device, video, endvideo, UPnPHelper.PlayFlags.ONLYIFPLAYING) == null)
                                        {
                                            consoles.DeviceError(con);
                                            ErrorCount++;
                                        }
                                        else
                                        {
                                            if (ErrorCount > 0)
                                                ErrorCount--;
                                            con.ErrorCount = 0;
                                        }
                                    }
                                }
                            }

                            // LIVE restore for when a player is black
                            if (con.LastStatus.Equals("available", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Available consoles with a fresh status become candidates when
                                // the last push is over 240 seconds old, or when a recent push has
                                // not yet been seen playing; one seen playing is marked verified
                                // instead.
                                if ((now - con.StatusTime).TotalSeconds < 10)
                                {
                                    if ((now - con.LastPlayed).TotalSeconds > 240)
                                    {
                                        tryme.Add(con);
                                    }
                                    else if (!con.PlayVerified)
                                    {
                                        if (UPnPHelper.IsPlaying(con.Device))
                                        {
                                            con.PlayVerified = true;
                                            con.ErrorCount = 0;
                                        }
                                        else
                                        {
                                            tryme.Add(con);
                                        }
                                    }
                                }
                            }
                        }

                        // Shuffling and taking five caps how many consoles get a push per tick and
                        // spreads the work over later ticks when more are waiting.
                        System.Random rnd = new System.Random();
                        tryme = tryme.OrderBy(x => rnd.Next()).Take(5).ToList();
                        foreach (Console con in tryme)
                        {
                            // Time is re-read for each console because each PlayURL can take a
                            // while; a status older than 20 seconds by then is skipped until a
                            // later tick.
                            now = DateTime.UtcNow;
                            if ((now - con.StatusTime).TotalSeconds < 20)
                            {
                                con.LastPlayed = now;
                                con.PlayVerified = false;
                                // null means the push failed; 'PLAYING' verifies it; any other
                                // state leaves PlayVerified false, so the IsPlaying check above
                                // retries verification on a later tick.
                                var state = UPnPHelper.PlayURL(con.Device, video, endvideo, UPnPHelper.PlayFlags.PLAYALWAYS);
                                if (state == null)
                                {
                                    consoles.DeviceError(con);
                                    ErrorCount++;
                                }
                                else if ("PLAYING".Equals(state))
                                {
                                    con.PlayVerified = true;
                                    if (ErrorCount > 0)
                                        ErrorCount--;
                                    con.ErrorCount = 0;
                                }

                            }
                        }
                    }
                    finally
                    {
                        Monitor.Exit(lockStations);
                    }

                    // Restart only when no command is in progress and net errors exceed 100.
                    if ((pending == 0) && (ErrorCount > 100))
                    {
                        if (Monitor.TryEnter(lockRestart))
                        {
                            try
                            {
                                // Restarted stays true afterwards, so later ticks that cross the
                                // threshold do not launch another copy. The timer is disabled
                                // first, then the same executable is launched, then the icon is
                                // told to quit.
                                if (!Restarted)
                                {
                                    Logger.Default.LogError("Too many errors. Restarting application");
                                    timer.Enabled = false;
                                    System.Diagnostics.Process.Start(Application.ExecutablePath);
                                    icon.Quit();
                                    Restarted = true;
                                }
                            }
                            finally
                            {
                                Monitor.Exit(lockRestart);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the tick here: the message, type and stack trace are logged
                // and one error is counted toward the restart threshold.
                Logger.Default.LogError("Uncaught exception: {1}: {0}", ex.Message, ex.GetType().Name);
                if (!Environment.Is64BitProcess)
                {
                    Logger.Default.LogError("Running as 32 bit process. May require 64 bit OS");
                }
                Logger.Default.LogError(ex.StackTrace);
                ErrorCount++;
            }
        }


        /// <summary>
        /// Tray icon created in Main; the timer handler calls Quit on it when restarting.
        /// </summary>
        static TaskbarIcon icon;
    }
}
