using System;
using System.Collections.Generic;
using System.Linq;

namespace BelviNia.XBoxVideoPush
{
    /// <summary>
    /// A station's console: its status from the stations list, the command bookkeeping that
    /// Program keeps, and the UPnP device it is matched to (null when none).
    /// </summary>
    class Console
    {
        public Console(string stationName)
        {
            StationName = stationName;
            CommandExecuted = DateTime.MinValue;
            CommandCompleted = true;
            LastPlayed = DateTime.MinValue;
        }

        public string StationName { get; private set; }
        public string LastStatus { get; set; }
        public DateTime StatusTime { get; set; }
        public string PlayCmd { get; set; }
        public DateTime CommandTime { get; set; }
        public DateTime CommandExecuted { get; set; }
        public bool CommandCompleted { get; set; }
        public bool PlayVerified { get; set; }
        public DateTime LastPlayed { get; set; }
        public int ErrorCount { get; set; }
        public UPnPDeviceSafe Device { get; set; }
    }

    /// <summary>
    /// The consoles of the stations, matched by name to the media renderers that a UPnP search
    /// finds.
    /// </summary>
    class ConsoleList
    {
        /// <summary>
        /// Errors in a row after which a console's device is dropped, to be found again.
        /// </summary>
        const int MaxDeviceErrors = 3;

        List<Console> consoles = new List<Console>();
        UPnPHelper helper = new UPnPHelper();
        /// <summary>
        /// Description URLs of the devices seen, loaded again directly on each rescan.
        /// </summary>
        HashSet<string> knownUrls = new HashSet<string>();
        DateTime lastScan = DateTime.MinValue;

        public void AddStations(List<Station> stations)
        {
            lock (consoles)
            {
                foreach (Station station in stations)
                {
                    Console con = consoles.FirstOrDefault(c => c.StationName.Equals(station.Name, StringComparison.InvariantCultureIgnoreCase));
                    if (con == null)
                    {
                        con = new Console(station.Name);
                        consoles.Add(con);
                    }
                    con.LastStatus = station.Status;
                    con.StatusTime = station.Time;
                    con.PlayCmd = station.PlayCmd;
                    con.CommandTime = station.CmdTime;
                }
            }
        }

        /// <summary>
        /// Searches for devices, at most once a minute, when a console has no live device, and
        /// matches them to consoles by friendly name. False when the search can't be started.
        /// </summary>
        public bool CheckForRescan()
        {
            lock (consoles)
            {
                if (consoles.All(c => c.Device != null && c.Device.Alive) || (DateTime.UtcNow - lastScan).TotalSeconds < 60)
                    return true;
                lastScan = DateTime.UtcNow;
                if (!helper.StartDeviceSearch())
                    return false;
                try
                {
                    string addresses = DataLoader.GetRegistryValue("ipaddresses", "").ToString();
                    helper.CheckIPAddresses(knownUrls.ToList().Concat(addresses.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim())));
                    helper.Wait(10000);
                    foreach (UPnPDeviceSafe device in helper.FoundDevices())
                    {
                        if (!string.IsNullOrEmpty(device.DocumentURL))
                            knownUrls.Add(device.DocumentURL);
                        Console con = consoles.FirstOrDefault(c => c.StationName.Equals(device.FriendlyName, StringComparison.InvariantCultureIgnoreCase));
                        if (con != null && (con.Device == null || !con.Device.Alive))
                        {
                            Logger.Default.LogInfo("Station {0} matched to {1}", con.StationName, device.DocumentURL);
                            con.Device = device;
                            con.ErrorCount = 0;
                        }
                        else
                            device.Kill();
                    }
                }
                finally
                {
                    helper.StopDeviceSearch();
                }
                return true;
            }
        }

        public List<Console> GetMatchedConsoles()
        {
            lock (consoles)
                return consoles.Where(c => c.Device != null && c.Device.Alive).ToList();
        }

        /// <summary>
        /// Drops the consoles whose station has not been listed for the given minutes.
        /// </summary>
        public void PurgeOldConsoles(int minutes)
        {
            lock (consoles)
            {
                foreach (Console con in consoles.Where(c => (DateTime.UtcNow - c.StatusTime).TotalMinutes > minutes).ToList())
                {
                    Logger.Default.LogInfo("Station {0} no longer listed", con.StationName);
                    if (con.Device != null)
                        con.Device.Kill();
                    consoles.Remove(con);
                }
            }
        }

        /// <summary>
        /// Counts an error; after a few in a row the device is released and unmatched, so the next
        /// rescan finds it again.
        /// </summary>
        public void DeviceError(Console con)
        {
            con.ErrorCount++;
            if (con.ErrorCount >= MaxDeviceErrors && con.Device != null)
            {
                Logger.Default.LogWarning("Too many errors on {0}. Searching for it again.", con.StationName);
                con.Device.Kill();
                con.Device = null;
                con.ErrorCount = 0;
            }
        }

        public void LogDeviceState(Console con)
        {
            Logger.Default.LogError("Device state of {0}:", con.StationName);
            UPnPHelper.LogDeviceInfo(con.Device);
        }
    }
}
