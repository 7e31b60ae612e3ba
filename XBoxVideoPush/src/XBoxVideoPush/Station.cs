/*
 * Station carries one entry of a JSON station list. StationLoader downloads that list for one
 * OrgID from a URL that the registry can override. Each station is stamped with the load time, and
 * the method returns null if the download or the parse fails.
 */
using System;
using System.Collections.Generic;

namespace BelviNia.XBoxVideoPush
{
    class Station
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string Type { get; set; }
        public decimal Balance { get; set; }
        public decimal Red { get; set; }
        public DateTime Time { get; set; }
        // this is just a property used by the service, not web server
        public string PlayCmd { get; set; } // clear, play, or media file name
        public DateTime CmdTime { get; set; }
    }

    class StationLoader
    {
        public int OrgID { get; set; }
        public StationLoader(int OrgID)
        {
            this.OrgID = OrgID;
        }

        public List<Station> LoadStations()
        {
            // The registry value "stationsurl", if set, replaces the default URL built from OrgID.
            var url = DataLoader.GetRegistryValue("stationsurl", string.Format("https://localhost:44301/api/stations/{0}", OrgID)).ToString();
            var json = DataLoader.DownloadFile(url, 30000);
            if (json == null)
                return null;
            try
            {
                var stations = DataLoader.JSONToData<List<Station>>(json);
                // All stations get one shared UTC timestamp taken after parsing.
                var now = DateTime.UtcNow;
                foreach (var s in stations)
                    s.Time = now;
                return stations;
            }
            catch (System.Exception ex)
            {
                Logger.Default.LogError("error calling JSONTOData {0} {1}", ex.Message, ex.GetType().Name);
                return null;
            }
        }
    }

}
