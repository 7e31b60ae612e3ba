/*
 * Describes a media item the slideshow downloads: its remote Url, the name of its local copy
 * inside the video folder, and whether the Url has changed. Update first asks NeedsUpdate, then
 * downloads to a fresh, unique file name and records that name only on success. ServerInfo holds
 * the slide and media lists together.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BelviNia.XBoxVideoPush
{
    public class MediaFile
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string LocalFile { get; set; }
        public bool UrlChanged { get; set; }

        private bool Updating { get; set; }
        public bool ExistsLocally(string videopath)
        {
            if (string.IsNullOrEmpty(LocalFile))
                return false;
            return File.Exists(Path.Combine(videopath, LocalFile));
        }

        /// <summary>
        /// An update is needed when the Url changed, there is no local copy, or the remote
        /// modification time is newer than the local write time. Example: a local file written at
        /// 09:00 with a remote time of 09:30 is fetched again.
        /// </summary>
        public async Task<bool> NeedsUpdate(string videopath)
        {
            if ( this.UrlChanged || !ExistsLocally(videopath))
                return true;

            string path = Path.Combine(videopath, LocalFile);
            DateTime ts = File.GetLastWriteTime(path);
            DateTime CloudLastWriteTime = await DataLoader.GetRemoteFileModifiedTimeAsync(Url, 30000);
            if (CloudLastWriteTime > ts)
                return true;
            return false;
        }

        private static readonly object _lock = new object();

        /// <summary>
        /// Updating skips a second Update on the same item; it is checked again after the await
        /// because another call may have begun in the meantime.
        /// </summary>
        public async Task Update(string videopath)
        {
            if (Updating)
                return;

            if (!await NeedsUpdate(videopath))
                return;

            if (Updating)
                return;

            try
            {
                Updating = true;
                Uri uri = new Uri(Url);
                string ext = System.IO.Path.GetExtension(uri.LocalPath);
                string newpath = null;

                // Candidate names are 'xbm', a number from a generator seeded with the Url's hash
                // code, and the Url's extension; the loop tries names until one does not exist.
                Random r = new Random(Url.GetHashCode());

                string newMediaName = null;
                // The static lock is shared by all MediaFile objects; creating the empty file
                // inside it reserves the name, so two downloads cannot pick the same one.
                lock (_lock)
                {
                    do
                    {
                        newMediaName = "xbm" + r.Next() + ext;
                        newpath = Path.Combine(videopath, newMediaName);
                    } while (File.Exists(newpath));
                    File.Create(newpath).Close();
                }

                // On a failed download, LocalFile and UrlChanged are left as they were, so the
                // record keeps pointing at the previous local copy.
                if (await DataLoader.DownloadToFileAsync(Url, newpath))
                {
                    // Update the record if successfuly downloaded
                    LocalFile = newMediaName;
                    UrlChanged = false;
                }
            }
            finally
            {
                Updating = false;
            }
        }
    }
    public class ServerInfo
    {
        public List<Slide> slides { get; set; }
        public List<MediaFile> files { get; set; }
    }
}
