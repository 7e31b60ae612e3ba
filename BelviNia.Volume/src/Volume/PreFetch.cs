/*
 * Caches remote media in a local document folder, served under a local URL prefix, and keeps a
 * persisted list of URL-to-file records so the same URL is not downloaded twice. Initialize loads
 * that list from XML, drops stale or unfinished records and starts a once-a-minute auto-save.
 * PreFetchItem then returns the local URL once a file is ready, or an empty string while a
 * background download runs, so clients poll until they get a URL. Shared state is the record list
 * and the active-download list, each locked on itself, plus a dirty flag that Flush clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Web;
using System.Net;
using System.IO;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Win32;

namespace BelviNia.Volume
{
    /// <summary>
    /// Persisted record mapping one remote URL to its downloaded file. Completed stays false until
    /// the download has finished, and both times are taken from DateTime.UtcNow.
    /// </summary>
    public class FetchItem
    {
        public string OriginURL { get; set; }
        public string LocalFile { get; set; }
        public DateTime Started { get; set; }
        public DateTime LastAccessed { get; set; }
        public bool Completed { get; set; }
    }

    /// <summary>
    /// Pairs a record with its running download, so later requests for the same URL find that
    /// download instead of starting another.
    /// </summary>
    class ActiveFetch
    {
        public FetchItem item { get; set; }
        public Task<bool> task { get; set; }
    }

    public class PeriodicTask
    {
        public static async Task Run(Action action, TimeSpan period, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The delay comes first, so the action first runs one period after the start.
                // Cancelling during the delay makes Task.Delay throw, and the returned task then
                // ends as cancelled.
                await Task.Delay(period, cancellationToken);

                if (!cancellationToken.IsCancellationRequested)
                    action();
            }
        }
        public static Task Run(Action action, TimeSpan period)
        {
            return Run(action, period, CancellationToken.None);
        }

    }

    /// <summary>
    /// PreFetch is a class for fetching remote articles in to a local directory to reduce media delays.  To reduce repetitive
    /// downloads of media, something that we want to avoid, a database of previous downloads is used to map a remote URL to a
    /// locally stored document.
    /// </summary>
    public class PreFetch : IDisposable
    {
        string _XmlFile;
        XmlSerializer _xml;
        string _strDocRoot;
        Uri _urlPrefix;

        /// <summary>
        /// The in memory store of data to be saved
        /// </summary>
        List<FetchItem> _FetchData;

        /// <summary>
        /// The record of ongoing downloads
        /// </summary>
        List<ActiveFetch> _Active;
        bool _isDirty;

        Task _AutoSaveTask;
        Random _rand = new Random();
        CancellationTokenSource _quitting;

        public PreFetch()
        {
            // These defaults apply unless ReadSettings finds registry overrides.
            _strDocRoot = "C:\\MiniWeb\\htdocs";
            _urlPrefix = new Uri("http://localhost:8000/");
        }

        public void Dispose()
        {
            _quitting.Cancel();
            Flush();
        }

        protected void ReadSettings()
        {
            try
            {
                RegistryKey localKey = Registry.LocalMachine;
                // The registry values Folder and Uri under this subkey override the document
                // folder and the URL prefix. A missing subkey, or any error while reading, keeps
                // the defaults.
                RegistryKey subKey = localKey.OpenSubKey(@"Software\BelviNia\Volume\PreFetch");

                if (subKey == null)
                {
                    return;
                }

                // Read from the registry to override defaults
                object folderValue = subKey.GetValue("Folder");
                string Folder = folderValue != null ? folderValue.ToString() : null;
                if (Folder != null)
                    _strDocRoot = Folder;

                // Read from the registry to override defaults
                object uriValue = subKey.GetValue("Uri");
                string uri = uriValue != null ? uriValue.ToString() : null;
                if (uri != null)
                    _urlPrefix = new Uri(uri);

                subKey.Close();
                localKey.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads the record of previous downloads, purges stale entries and starts the periodic auto-save.
        /// </summary>
        public void Initialize()
        {
            // Settings are read before any path is built. _quitting, _XmlFile and _xml are only
            // set here, so Initialize has to run before Dispose or Flush.
            ReadSettings();
            _isDirty = false;
            _quitting = new System.Threading.CancellationTokenSource();

            // Application.UserAppDataPath ends in a version folder, so going one level up keeps a
            // single record file across versions.
            _XmlFile = Path.GetFullPath(Path.Combine(Application.UserAppDataPath, "..\\prefetch.xml"));
            _xml = new XmlSerializer(typeof(List<FetchItem>));
            _Active = new List<ActiveFetch>();

            try
            {
                using (FileStream stream = new FileStream(_XmlFile, FileMode.Open))
                {
                    _FetchData = (List<FetchItem>)_xml.Deserialize(stream);
                }
            }
            catch (InvalidOperationException)
            {
                // A record file that cannot be deserialized gives an empty list, and files it
                // listed are no longer tracked.
                _FetchData = new List<FetchItem>();
            }
            catch (FileNotFoundException)
            {
                _FetchData = new List<FetchItem>();
            }
            PurgeOldFiles();

            _AutoSaveTask = AutoSave(_quitting.Token);
        }

        internal void PurgeOldFiles()
        {
            DateTime now = DateTime.UtcNow;
            // Stale records are unfinished downloads, which no task resumes after a restart,
            // records not accessed for more than 30 days, and records whose file is gone. ToArray
            // takes a copy so the list can be changed inside the loop.
            var list = _FetchData.Where(item => !item.Completed || now.Subtract(item.LastAccessed).TotalDays > 30 || !File.Exists(item.LocalFile)).ToArray();

            foreach (FetchItem item in list)
            {
                try
                {
                    // Deleting the file is best effort; the record is dropped even if the delete
                    // fails.
                    if (File.Exists(item.LocalFile))
                        File.Delete(item.LocalFile);
                }
                catch { }
                _FetchData.Remove(item);
                _isDirty = true;
            }
            if (_isDirty)
                Flush();
        }

        internal async Task AutoSave(CancellationToken cancellationToken)
        {
            TimeSpan ts = new TimeSpan(0, 1, 0);

            while (!cancellationToken.IsCancellationRequested)
            {
                // Runs once a minute. Dispose cancels the token, which makes Task.Delay throw and
                // ends this task.
                await Task.Delay(ts, cancellationToken);
                if (!cancellationToken.IsCancellationRequested)
                {
                    if (_isDirty)
                        Flush();

                    // Clean up a task if it is completed
                    ActiveFetch[] completed;
                    // Finished downloads are collected under the lock, then removed one at a time.
                    // Membership is rechecked because PreFetchItem may have removed the same entry
                    // in the meantime.
                    lock (_Active)
                        completed = _Active.Where(a => a.task.IsCompleted).ToArray();
                    foreach (var item in completed)
                    {
                        lock (_Active)
                        {
                            if (_Active.Contains(item))
                                _Active.Remove(item);
                        }
                    }
                }
            }
        }

        public void Flush()
        {
            try
            {
                // Serializes to a .new file first and then copies it over the real file, so a
                // failure while serializing leaves the previous record file intact.
                string s = _XmlFile + ".new";

                using (FileStream writer = new FileStream(s, FileMode.Create))
                {
                    lock (_FetchData)
                    {
                        _xml.Serialize(writer, _FetchData);
                        _isDirty = false;
                    }
                }
                File.Copy(s, _XmlFile, true);
            }
            catch
            {
                // Any failure leaves the data marked dirty, so the next auto-save tries again.
                _isDirty = true;
            }
        }

        internal string GetItemLocalUrl(FetchItem item)
        {
            return new Uri(_urlPrefix, System.IO.Path.GetFileName(item.LocalFile)).ToString();
        }

        public string PreFetchItem(string url)
        {
            // An empty string means either work in progress or a URL that will not be fetched;
            // callers retry until they get a non-empty local URL.
            if (url == null)
            {
                return @"";
            }

            FetchItem fetched = null;

            // Look for a completed request for this item
            foreach (FetchItem item in _FetchData)
            {
                // Only the first record for a URL is considered. A completed record has its
                // LastAccessed refreshed, which keeps it out of the 30-day purge.
                if (item.OriginURL.Equals(url))
                {
                    if (item.Completed)
                    {
                        lock (_FetchData)
                        {
                            item.LastAccessed = DateTime.UtcNow;
                            _isDirty = true;
                        }
                        return GetItemLocalUrl(item);
                    }
                    else
                        fetched = item; // It is in progress
                    break;
                }
            }
            if (fetched != null)
            {
                ActiveFetch[] matching;
                lock (_Active)
                    matching = _Active.Where(af => af.item.OriginURL.Equals(fetched.OriginURL)).ToArray();
                // A download still running means wait. A successful finished one returns the local
                // URL. A failed one is removed, and execution falls through to start a new
                // download into the same record and file.
                foreach (ActiveFetch a in matching)
                {
                    Task<bool> t = a.task;
                    if (t.IsCompleted)
                    {
                        lock (_Active)
                        {
                            if (_Active.Contains(a))
                                _Active.Remove(a);
                        }
                        if (t.Result)
                            return GetItemLocalUrl(fetched);
                        // else fall through
                    }
                    else
                        return @""; // In progress
                }
            }

            // Not started and no pending action
            if (fetched == null)
            {
                // Files that must be fetched afresh are given a new record here. File URLs are
                // never copied.
                Uri xUrl = new Uri(url);
                if (xUrl.IsFile)
                    return @"";
                string name = Path.GetFileNameWithoutExtension(xUrl.AbsolutePath);
                string ext = Path.GetExtension(xUrl.AbsolutePath);

                // A random number makes the local name unique: .../media/intro.mp3 becomes intro,
                // then the number, then .mp3. Random is not thread-safe, hence the lock.
                lock (_rand)
                    name = name + _rand.Next().ToString() + ext;

                fetched = new FetchItem()
                {
                    OriginURL = url,
                    LocalFile = Path.Combine(_strDocRoot, name),
                    Completed = false,
                    Started = DateTime.UtcNow,
                    LastAccessed = DateTime.UtcNow
                };
            }

            // This point is reached for a new record, or for an unfinished one whose earlier
            // download failed or was already cleared from _Active; both start a fresh download.
            // Contains prevents a duplicate when an existing record is reused.
            lock (_FetchData)
            {
                if (!_FetchData.Contains(fetched))
                    _FetchData.Add(fetched);
                _isDirty = true;
            }

            // The download runs in the background and this call returns at once with an empty
            // string.
            ActiveFetch active = new ActiveFetch()
            {
                item = fetched,
                task = Downloader(fetched)
            };
            lock (_Active)
                _Active.Add(active);

            // Meanwhile, while client retries, get the remote URL to fetch in the mean time
            return @""; // In progress

        }

        /// <summary>
        /// Download an item if needed and mark the properties.   The caller had already established
        /// that this is not completed and there is no downloader active, so we don't need to check
        /// again.
        /// </summary>
        private async Task<bool> Downloader(FetchItem item)
        {
            try
            {
                WebRequest webRequest = WebRequest.Create(item.OriginURL);

                // File.Create overwrites any partial file that an earlier failed attempt left
                // under the same name.
                using (Stream inputStream = (await webRequest.GetResponseAsync()).GetResponseStream())
                using (Stream outputStream = File.Create(item.LocalFile))
                {
                    byte[] buffer = new byte[16384];
                    int bytesRead;

                    while ((bytesRead = await inputStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await outputStream.WriteAsync(buffer, 0, bytesRead);
                    }
                }

                lock (_FetchData)
                {
                    // Completed is set only after the whole stream was written and the file
                    // closed. On any failure it stays false and false is returned, leaving the
                    // record for a retry or for the next purge.
                    item.Completed = true;
                    _isDirty = true;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
