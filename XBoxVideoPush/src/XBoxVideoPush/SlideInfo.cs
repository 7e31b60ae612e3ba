/*
 * Loads a slideshow description (slides, media files and video settings) from a server, compares
 * it with another instance to decide whether the video or the media must be redone, and renders
 * the slides into a WMV file in a given folder. IsChanged and IsMediaChange are called on one
 * instance with another, such as one just filled by InitFromServer, and return on the first
 * difference they find. MergeMediaFiles and DownloadMediaFiles bring the local media list and
 * files in line with that other instance. MakeVideo writes a new randomly named video and stores
 * its name in videofile. DeleteUnknownFiles then keeps only that video and the media files' local
 * names in the folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime;
using System.Linq;
using System.Threading.Tasks;
using BelviNia.WMV;

namespace BelviNia.XBoxVideoPush
{
    public class SlideInfo
    {
        /// <summary>
        /// Static, so one size is shared by every instance: slides are rendered at it and each
        /// video frame has it.
        /// </summary>
        public static int Width = 1920;
        public static int Height = 1080;
        /// <summary>
        /// The fps, bitrate and timeperslide defaults here differ from the ones InitFromServer
        /// reads from the registry (fps 10 here, 20 there). A fresh instance has an empty
        /// mediaversion, while a loaded one has "1.1", so the two compare as different in
        /// IsMediaChange.
        /// </summary>
        public SlideInfo()
        {
            slides = new List<Slide>();
            files = new List<MediaFile>();
            filestodelete = new List<string>();
            bitrate = 800000;
            fps = 10;
            timeperslide = 5;
            checkedupdate = DateTime.MinValue;
            videoversion = "1.1.22";
            mediaversion = "";
        }

        public List<Slide> slides { get; set; }
        public List<MediaFile> files { get; set; }
        public string videofile { get; set; }
        public DateTime videomade { get; set; }
        public DateTime checkedupdate { get; set; }
        public List<string> filestodelete { get; set; }    
        public string videoversion { get; set; }    
        public string mediaversion { get; set; }
        public int fps { get; set; }
        public int bitrate { get; set; }
        public int timeperslide { get; set; }

        /// <summary>
        /// Returns false if the download gives nothing, the JSON runs out of memory or no slide
        /// list results; other exceptions from parsing reach the caller. A JSON text starting with
        /// '[' is read as a bare slide list, and anything else as an object holding slides and
        /// files.
        /// </summary>
        public bool InitFromServer(string url)
        {
            mediaversion = "1.1";
            var json = DataLoader.DownloadFile(url, 30000);
            if (json == null)
                return false;
            try
            {
                if (json.StartsWith("[")) // default is a simple list
                    slides = DataLoader.JSONToData<List<Slide>>(json);
                else
                {
                    var info = DataLoader.JSONToData<ServerInfo>(json);
                    // Only lists present in the object replace the current ones, so a missing
                    // "files" keeps the empty list from the constructor.
                    if (info.slides != null)
                        slides = info.slides;
                    if (info.files != null)
                        files = info.files;
                }
            }
            catch (OutOfMemoryException memex)
            {
                Logger.Default.LogError("Out of memory loading json data.",memex.Message);
                return false;
            }
            if (slides == null)
                return false;
            // Sends one request per slide for its remote modification time, which IsChanged later
            // compares between instances.
            foreach (var slide in slides)
                slide.modified = DataLoader.GetRemoteFileModifiedTime(slide.url, 30000);

            bitrate = Convert.ToInt32(DataLoader.GetRegistryValue("bitrate", 1200000));
            fps = Convert.ToInt32(DataLoader.GetRegistryValue("fps", 20));
            timeperslide = Convert.ToInt32(DataLoader.GetRegistryValue("timeperslide", 5));
            // Clamps the registry value to 1..120 seconds; for example 0 becomes 1 and 500 becomes
            // 120.
            if (timeperslide < 1)
                timeperslide = 1;
            if (timeperslide > 120)
                timeperslide = 120;
            return true;
        }

        /// <summary>
        /// Null and empty lists count as the same. Otherwise the counts must match and every box
        /// must have an Equals match in the other list, in both directions, with order ignored.
        /// Matching is by presence only, so {A,A,B} and {A,B,B} compare equal.
        /// </summary>
        private bool TextBoxesEqual(List<TextBox> list1, List<TextBox> list2)
        {
            if ((list1 == null || list1.Count == 0) && (list2 == null || list2.Count == 0))
                return true;
            if (list1 == null || list1.Count == 0)
                return false;
            if (list2 == null || list2.Count == 0)
                return false;
            if (list1.Count != list2.Count)
                return false;
            foreach (var tb in list1)
                if (list2.FirstOrDefault(tb2 => tb.Equals(tb2)) == null)
                    return false;
            foreach (var tb in list2)
                if (list1.FirstOrDefault(tb2 => tb.Equals(tb2)) == null)
                    return false;
            return true;
        }

        /// <summary>
        /// Here info is the candidate. If it has no slides the result is false, even if this
        /// instance has some. Slides are paired by url. A slide counts as changed only when the
        /// candidate's time is later or its text boxes differ.
        /// </summary>
        public bool IsChanged(SlideInfo info)
        {
            if (info.slides.Count == 0)
                return false;   // makevideo is false, if there are no slides
            if (slides.Count != info.slides.Count)
                return true;
            if (videoversion != info.videoversion)
                return true;
            if (fps != info.fps || bitrate != info.bitrate || timeperslide != info.timeperslide)
                return true;
            foreach (var slide in info.slides)
            {
                var x = slides.FirstOrDefault(s => string.Equals(s.url, slide.url));
                if (x == null) // slide not found
                    return true;
                if (slide.modified > x.modified) // updated slide
                    return true;
                if (!TextBoxesEqual(slide.textboxes, x.textboxes)) // updated slide
                    return true;
            }
            return false;
        }

        public bool IsMediaChange(SlideInfo info)
        {
            // Files are paired by exact, case-sensitive Name. A change is a different count, a
            // different mediaversion, a name missing here, or a different Url.
            if (info.files.Count == 0)
                return false;   // makevideo is false, if there are no files
            if (files.Count != info.files.Count || mediaversion != info.mediaversion)
                return true;
            foreach (var file in info.files)
            {
                var x = files.FirstOrDefault(s => s.Name.Equals(file.Name));
                if (x == null) // file not found
                    return true;
                if (x.Url != file.Url) // url changed
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds unknown files, repoints known ones and marks them UrlChanged, then drops files that
        /// info no longer lists.
        /// </summary>
        public void MergeMediaFiles(SlideInfo info)
        {
            foreach (var file in info.files)
            {
                var x = files.FirstOrDefault(s => s.Name.Equals(file.Name));
                if (x == null) // file not found, just add it
                    files.Add(file);
                else if (x.Url != file.Url || mediaversion != info.mediaversion) // url changed or media changed
                {
                    x.Url = file.Url;
                    x.UrlChanged = true;
                }
            }
            // Assigned only after the loop, because the loop compares against the old
            // mediaversion. Moving this line earlier would stop a version change from marking
            // every file. The RemoveAll below then removes each file whose Name is absent from
            // info.files.
            mediaversion = info.mediaversion;
            // remove files
            files.RemoveAll(file => info.files.FirstOrDefault(s => s.Name.Equals(file.Name)) == null);
        }

        /// <summary>
        /// Starts every file's Update at once and completes when all have finished. If any of them
        /// faults, the awaited WhenAll rethrows.
        /// </summary>
        public async Task DownloadMediaFiles(string videopath)
        {
            var taskarr = new List<Task>();
            foreach (var file in files)
                taskarr.Add(file.Update(videopath));
            await Task.WhenAll(taskarr.ToArray());
        }

        public string GetMediaLocalFile(string Name, string videopath)
        {
            // Unlike the other lookups, the name match ignores case. The result is null when no
            // matching file exists locally.
            return files.Where(file => file.Name.Equals(Name, StringComparison.InvariantCultureIgnoreCase) && file.ExistsLocally(videopath)).Select(file => file.LocalFile).FirstOrDefault();
        }

        public bool VideoExists(string videopath)
        {
            return File.Exists(Path.Combine(videopath, videofile));
        }

        /// <summary>
        /// Deletes every file in the folder except the current video and the media files whose
        /// LocalFile equals the bare file name, compared case-sensitively. A delete that fails is
        /// ignored.
        /// </summary>
        public void DeleteUnknownFiles(string videopath)
        {
            var filepaths = Directory.GetFiles(videopath, "*.*");
            foreach (var filepath in filepaths)
            {
                if (!File.Exists(filepath)) // don't worry about the directory
                    continue;
                var basename = Path.GetFileName(filepath);
                if (basename.Equals(videofile))
                    continue;
                if (files.FirstOrDefault(file => file.LocalFile == basename) != null)
                    continue;

                try
                {
                    File.Delete(filepath);
                }
                catch { }
            }
        }

        public void DeleteOldFiles(string videopath)
        {
            foreach (var file in filestodelete)
            {
                // Names are relative to videopath. A name with no file behind it is logged and
                // skipped.
                var fullpath = Path.Combine(videopath, file);
                if (File.Exists(fullpath)) File.Delete(fullpath);
                else
                    Logger.Default.LogError("File not found for delete: {0}", fullpath);
            }
        }

        /// <summary>
        /// Returns false if no slide renders or the write throws. On success videofile names the
        /// new file, videomade is set and the slide bitmaps are released.
        /// </summary>
        public bool MakeVideo(string videopath)
        {
            // Compacts the large object heap once before full-size bitmaps are allocated for every
            // slide.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();   // try to collect any unused bitmaps
            // render the slides
            foreach (var slide in slides)
                slide.Render(Width, Height);
            // Slides whose Render left no bitmap are dropped. If none remain, the method returns
            // before videofile is touched.
            var validslides = slides.Where(s => s.bitmap != null).ToArray();
            if (validslides.Length == 0)
            {
                Logger.Default.LogWarning("WARNING: No valid slides found.");
                return false;
            }
            // sec per slide and transition frames
            int transitionframes = fps;
            // write out the slides here
            int stages = 300 * fps / (timeperslide * fps + fps);
            Directory.CreateDirectory(videopath);
            // create unique filename for new video
            var rnd = new Random();
            string videodestination;
            // Kept so the catch block can restore it, because the loop below changes videofile
            // before any writing starts.
            string previousvideofile = videofile;
            do
            {
                videofile = "ss" + rnd.Next() + ".wmv";  // random file name to prevent file used exceptions
                videodestination = Path.Combine(videopath, videofile);
            } while (File.Exists(videodestination));

            Logger.Default.LogDebug("Video Destination {0}", videodestination);
            WMVFile writer = null;
            Bitmap frame = null;
            try
            {
                writer = new WMVFile(videodestination, Defs.MediaSubType.WMV2, fps, Width, Height, bitrate);
                Logger.Default.LogDebug("starting video with {0} slides", validslides.Length);
                var sw = new System.Diagnostics.Stopwatch();
                sw.Start();
                int previous = -1;
                // The random starting slide is remembered so that the last stage can lead back
                // into it.
                int first = rnd.Next(validslides.Length);
                int current = first;
                frame = new Bitmap(Width, Height);
                using (Graphics graphics = Graphics.FromImage(frame))
                {
                    Rectangle rect = new Rectangle(0, 0, frame.Width, frame.Height);
                    var transitions = new Transition[] { new Fade(rect), new ZoomAway(rect), new Wipe(rect), new ExpandIn(rect) };
                    // stages is 300*fps/(timeperslide*fps + fps). Each stage is timeperslide*fps
                    // hold frames plus fps transition frames, so the video runs about 300 seconds.
                    // For example, fps 10 and timeperslide 5 give 3000/60 = 50 stages of 6
                    // seconds.
                    for (int stage = 0; stage < stages; stage++)
                    {
                        graphics.DrawImage(validslides[current].bitmap, rect);
                        graphics.Flush();
                        // The same composed frame is written timeperslide*fps times; for example,
                        // 5 s at 10 fps is 50 frames.
                        for (int k = 0; k < timeperslide * fps; k++)
                        {
                            writer.AppendNewFrame(frame, k == 0, (k > fps*2));
                        }
                        previous = current;
                        do
                        {
                            // Draws again until the slide differs from the previous one. With only
                            // one slide the loop stops at once.
                            current = rnd.Next(validslides.Length);
                        } while (current == previous && validslides.Length > 1);
                        // The last stage overrides the random pick, so the video's final
                        // transition moves into its opening slide, unless that slide is the one
                        // just shown.
                        if (stage + 1 == stages) current = first;
                        // With a single slide current equals previous, so no transition frames are
                        // written and every stage is hold frames only.
                        if (current != previous)
                        {
                            // One of the four transitions is picked at random for each change. It
                            // draws fps frames, which is one second of video, into the shared
                            // frame.
                            Transition transition = transitions[rnd.Next(transitions.Length)];
                            for (int k = 0; k < transitionframes; k++)
                            {
                                transition.Render(graphics, validslides[previous].bitmap, validslides[current].bitmap, k, transitionframes);
                                writer.AppendNewFrame(frame, true, false);
                            }
                        }
                    }
                }
                // The writer is closed before the bitmaps are freed. Setting bitmap to null means
                // the next MakeVideo must render every slide again.
                writer.Close();
                frame.Dispose();
                foreach (var slide in validslides) 
                {
                    slide.bitmap.Dispose();
                    slide.bitmap = null;            
                }
                videomade = DateTime.UtcNow;
                sw.Stop();
                Logger.Default.LogInfo("Video Render Time: {0:c}", sw.Elapsed);
            }
            catch (Exception ex)
            {
                Logger.Default.LogError("ERROR: Exception making video {0}\r\n{1}", videodestination, ex.Message);
                Logger.Default.LogDebug("DEBUG: {0}", ex.StackTrace);
                // The writer and frame are closed first, so the partial file can be deleted.
                if (writer != null)
                    try { writer.Close(); } catch { }
                if (frame != null)
                    frame.Dispose();
                // A failed render removes its partial file so the next run does not find a broken
                // video, and videofile keeps the name it had.
                videofile = previousvideofile;
                if (File.Exists(videodestination))
                    File.Delete(videodestination);
                return false;
            }
            return true;
        }
    }
}
