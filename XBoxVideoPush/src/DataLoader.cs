/*
 * Gathers the program's helpers for settings and network input: registry values under one fixed
 * HKEY_LOCAL_MACHINE key, HTTP downloads returned as text, bytes, a buffered stream or a file,
 * HEAD requests for a remote file's last-modified time, a JSON report of the running assembly's
 * version, JSON decoding, and XML settings files in the user's roaming application-data folder.
 * Most download and parse helpers report failure by logging through Logger.Default and returning
 * null, default or DateTime.MinValue instead of throwing, while LogSoftwareVersion and
 * DownloadToFileAsync just return false. LogSoftwareVersion reads its endpoint through the
 * registry helpers, DownloadBinaryFile reads its body through the ReadAllBytes extension, and both
 * XML settings methods resolve their folder through GetUserAppDataPath without the version
 * segment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace BelviNia
{
    /// <summary>
    /// Being static lets ReadAllBytes act as an extension method on BinaryReader; the class keeps
    /// no fields, so every call is independent.
    /// </summary>
    static class DataLoader
    {
        /// <summary>
        /// Splits path at its last separator: the part before becomes a subkey of the program's key
        /// and the last part is the value name, so "Net\Timeout" reads value Timeout from subkey
        /// Net, while a bare "orgid" reads straight from the program's key.
        /// </summary>
        internal static object GetRegistryValue(string path, object defaultValue)
        {
            string key = Path.GetDirectoryName(path);
            string name = Path.GetFileName(path);
            key = System.IO.Path.Combine(@"HKEY_LOCAL_MACHINE\Software\BelviNia\XBoxVideoPush", key);
            object value = Microsoft.Win32.Registry.GetValue(key, name, defaultValue);
            // Registry.GetValue returns null when the key itself is missing, because its default
            // only covers a missing value name, so both cases end up returning defaultValue.
            return value == null ? defaultValue : value;
        }
        /// <summary>
        /// Splits path the same way as GetRegistryValue; Registry.SetValue creates the key when it
        /// is missing, and writing under HKEY_LOCAL_MACHINE normally needs administrative rights.
        /// </summary>
        internal static void SetRegistryValue(string path, object Value)
        {
            string key = Path.GetDirectoryName(path);
            string name = Path.GetFileName(path);
            key = System.IO.Path.Combine(@"HKEY_LOCAL_MACHINE\Software\BelviNia\XBoxVideoPush", key);
            Microsoft.Win32.Registry.SetValue(key, name, Value);
        }

        /// <summary>
        /// Sends a HEAD request so only headers come back, and returns the Last-Modified time the
        /// response reports; any failure, including the abort when the timer fires, is logged and
        /// yields DateTime.MinValue.
        /// </summary>
        internal static async Task<DateTime> GetRemoteFileModifiedTimeAsync(string strURL, int timeout = 30000)
        {
            try
            {

                HttpWebRequest webRequest = System.Net.WebRequest.Create(strURL) as HttpWebRequest;

                webRequest.Timeout = timeout;
                webRequest.ReadWriteTimeout = timeout;
                webRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.2; WOW64; Trident/7.0; rv:11.0) like Gecko";
                webRequest.Method = "HEAD";

                // Timeout does not apply to an asynchronous request, so the request is aborted
                // when the time is up.
                using (CancellationTokenSource timer = new CancellationTokenSource(timeout))
                using (timer.Token.Register(webRequest.Abort))
                using (HttpWebResponse webResponse = await webRequest.GetResponseAsync() as HttpWebResponse)
                {
                    // LastModified comes from the Last-Modified header converted to local time;
                    // without that header HttpWebResponse reports the current time instead.
                    return webResponse.LastModified;
                }
            }
            catch (Exception ex)
            {
                Logger.Default.LogError("ERROR: Exception {0} getting remote file time {1}", ex.Message, strURL);
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Blocking counterpart of GetRemoteFileModifiedTimeAsync; here Timeout and
        /// ReadWriteTimeout do apply because GetResponse is synchronous, so no abort timer is
        /// needed.
        /// </summary>
        internal static DateTime GetRemoteFileModifiedTime(string strURL, int timeout = 30000)
        {
            try
            {

                HttpWebRequest webRequest = System.Net.WebRequest.Create(strURL) as HttpWebRequest;

                webRequest.Timeout = timeout;
                webRequest.ReadWriteTimeout = timeout;
                webRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.2; WOW64; Trident/7.0; rv:11.0) like Gecko";
                webRequest.Method = "HEAD";

                using (HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse)
                {
                    return webResponse.LastModified;
                }
            }
            catch (Exception ex)
            {
                Logger.Default.LogError("ERROR: Exception {0} getting remote file time {1}", ex.Message, strURL);
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Returns the whole body as a string, decoded as UTF-8 whatever charset the server
        /// declares; null means failure, and timeout bounds both the wait for the response and each
        /// read.
        /// </summary>
        internal static string DownloadFile(string strURL, int timeout = 30000)
        {
            try
            {

                HttpWebRequest webRequest = System.Net.WebRequest.Create(strURL) as HttpWebRequest;
                webRequest.KeepAlive = true;
                webRequest.Timeout = timeout;
                webRequest.ReadWriteTimeout = timeout;
                webRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.2; WOW64; Trident/7.0; rv:11.0) like Gecko";

                Encoding enc = System.Text.Encoding.GetEncoding("utf-8");

                using (HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse)
                {
                    // Statuses that HttpWebRequest treats as errors throw and are logged in the
                    // catch below; this check turns away anything else that is not exactly 200,
                    // such as 204.
                    if (webResponse.StatusCode != HttpStatusCode.OK)
                    {
                        Logger.Default.LogWarning("WARNING: Response {0} loading {1}", webResponse.StatusCode, strURL);
                        return null;
                    }

                    using (System.IO.Stream responseStream = webResponse.GetResponseStream())
                    {


                        using (StreamReader loResponseStream = new StreamReader(responseStream, enc))
                        {
                            return loResponseStream.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Default.LogError("ERROR: Exception {0} loading {1}", ex.Message, strURL);
            }
            return null;
        }
        /// <summary>
        /// Reads the reader to end of stream in 4 KB chunks and returns the bytes; ContentLength
        /// only sizes the first buffer, so a wrong length still yields the full body. For 10000 the
        /// stream starts with 10000 bytes of capacity and the loop writes 4096, 4096 and 1808
        /// bytes.
        /// </summary>
        public static byte[] ReadAllBytes(this BinaryReader reader, long ContentLength)
        {
            // Raises small and negative lengths to 4096, so an unknown length of -1 gives a
            // 4096-byte starting capacity instead of an exception.
            if (ContentLength < 4096) ContentLength = 4096;

            using (var ms = new MemoryStream((int)ContentLength))
            {

                Byte[] buffer = new Byte[4096];
                int n;
                while ((n = reader.Read(buffer, 0, buffer.Length)) != 0)
                    ms.Write(buffer, 0, n);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Posts the running assembly's version, file name and machine name as a JSON object to an
        /// endpoint read from the registry, returning true once any response arrives and false on
        /// any exception.
        /// </summary>
        internal static async Task<bool> LogSoftwareVersion()
        {


            // The registry value is a format string whose {0} is replaced by the organisation id
            // read next; both fall back to built-in defaults when absent.
            string swlog_Url = (string)DataLoader.GetRegistryValue("SWLogUrl", "https://reports.example/api/organization/{0}/log");
            int orgid = Convert.ToInt32(DataLoader.GetRegistryValue("orgid", 1123));
            swlog_Url = string.Format(swlog_Url, orgid);

            var payload = new System.Collections.Generic.Dictionary<string, string>();
            // Metadata errors are swallowed so the report is still sent, possibly with fewer
            // fields.
            try
            {
                System.Reflection.Assembly me = System.Reflection.Assembly.GetExecutingAssembly();
                payload["Version"] = me.GetName().Version.ToString();
                payload["Module"] = System.IO.Path.GetFileName(me.Location);
                payload["MachineName"] = System.Environment.MachineName;
            }
            catch { }


            try
            {

                var request = System.Net.WebRequest.Create(swlog_Url);
                request.Method = "POST";
                request.ContentType = "application/json";
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var body = ser.Serialize(payload);
                // The writer is disposed, closing the request stream, before GetResponseAsync is
                // called; the body is complete only once that stream is closed.
                using (var writer = new System.IO.StreamWriter(await request.GetRequestStreamAsync()))
                {
                    writer.Write(body);
                }
                // Statuses that HttpWebRequest treats as errors throw here and so return false;
                // the response is closed only to release the connection.
                var response = await request.GetResponseAsync();
                response.Close();
                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Streams the response at SourceUrl into DestFilename in 16 KB chunks without holding the
        /// whole body in memory; File.Create replaces an existing file. Returns false on any
        /// exception, with nothing logged.
        /// </summary>
        internal static async Task<bool> DownloadToFileAsync(string SourceUrl, string DestFilename)
        {
            try
            {
                using (Stream responseStream = (await System.Net.WebRequest.Create(SourceUrl).GetResponseAsync()).GetResponseStream())
                {
                    // FileOptions.Asynchronous lets WriteAsync use overlapped file I/O instead of
                    // blocking a pool thread.
                    using (Stream fileStream = File.Create(DestFilename, 16384, FileOptions.Asynchronous))
                    {
                        byte[] bytes = new byte[16384];
                        int readBytes = await responseStream.ReadAsync(bytes, 0, bytes.Length);
                        // A read of 0 bytes marks the end of the response body.
                        while (readBytes > 0)
                        {
                            await fileStream.WriteAsync(bytes, 0, readBytes);
                            readBytes = await responseStream.ReadAsync(bytes, 0, bytes.Length);
                        }
                    }

                }
                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Downloads the whole body into a MemoryStream so the response and its connection can be
        /// closed before returning; the caller owns the returned stream and disposes it. Null means
        /// failure.
        /// </summary>
        internal static Stream DownloadStream(string strURL, int timeout = 30000)
        {
            try
            {

                HttpWebRequest webRequest = System.Net.WebRequest.Create(strURL) as HttpWebRequest;
                webRequest.KeepAlive = true;
                webRequest.Timeout = timeout;
                webRequest.ReadWriteTimeout = timeout;
                webRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.2; WOW64; Trident/7.0; rv:11.0) like Gecko";

                using (HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse)
                {
                    if (webResponse.StatusCode != HttpStatusCode.OK)
                    {
                        Logger.Default.LogWarning("WARNING: Response {0} loading {1}", webResponse.StatusCode, strURL);
                        return null;
                    }

                    using (System.IO.Stream responseStream = webResponse.GetResponseStream())
                    {
                        // Capacity is the reported ContentLength, raised to 4096 when smaller or
                        // -1 for unknown; the stream grows past it if more data arrives.
                        System.IO.MemoryStream memstream = new MemoryStream((int)(webResponse.ContentLength < 4096 ? 4096 : webResponse.ContentLength));
                        Byte[] buffer = new Byte[4096];
                        int n;

                        while ((n = responseStream.Read(buffer, 0, buffer.Length)) != 0)
                            memstream.Write(buffer, 0, n);

                        // Rewound, so the caller reads the download from its start.
                        memstream.Position = 0;
                        return memstream;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Default.LogError("ERROR: Exception {0} loading {1}", ex.Message, strURL);
            }
            return null;
        }

        /// <summary>
        /// Byte-array counterpart of DownloadFile, with the same null-on-failure and status rules;
        /// reading is done by the ReadAllBytes extension.
        /// </summary>
        internal static byte[] DownloadBinaryFile(string strURL, int timeout = 30000)
        {
            try
            {

                HttpWebRequest webRequest = System.Net.WebRequest.Create(strURL) as HttpWebRequest;
                webRequest.KeepAlive = true;
                webRequest.Timeout = timeout;
                webRequest.ReadWriteTimeout = timeout;
                webRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.2; WOW64; Trident/7.0; rv:11.0) like Gecko";

                using (HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse)
                {
                    if (webResponse.StatusCode != HttpStatusCode.OK)
                    {
                        Logger.Default.LogWarning("WARNING: Response {0} loading {1}", webResponse.StatusCode, strURL);
                        return null;
                    }

                    using (System.IO.Stream responseStream = webResponse.GetResponseStream())
                    using (BinaryReader br = new BinaryReader(responseStream))
                    { return br.ReadAllBytes(webResponse.ContentLength); }
                }
            }
            catch (Exception ex)
            {
                Logger.Default.LogError("ERROR: Exception {0} loading {1}", ex.Message, strURL);
            }
            return null;
        }
        /// <summary>
        /// Parses str into dictionaries, lists and primitives first, then maps that tree onto type
        /// T at run time, for callers that hold the target type only as a Type value. Returns null
        /// on any failure.
        /// </summary>
        internal static object JSONToData(Type T, string str)
        {
            try
            {
                // MaxJsonLength is raised from the serializer's default limit so large documents
                // are not rejected for size.
                var serializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                var dynamicResponse = serializer.DeserializeObject(str);
                return serializer.ConvertToType(dynamicResponse, T);
            }
            catch (ArgumentException ex)
            {
                // Malformed JSON surfaces as ArgumentException and is logged with its message
                // only.
                Logger.Default.LogError("ERROR: Parsing json: {0}", ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception logs its type name and then the full input text, which can
                // be very long.
                Logger.Default.LogError("ERROR: OOM in json: {0} {1}", ex.Message, ex.GetType().Name);
                Logger.Default.LogError("{0}", str);
            }
            return null;
        }

        /// <summary>
        /// Generic form that deserializes straight into T; failures are logged as in the
        /// non-generic form and return default(T), which is null for reference types.
        /// </summary>
        internal static T JSONToData<T>(string str)
        {
            try
            {
                var serializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                return serializer.Deserialize<T>(str);
            }
            catch (ArgumentException ex)
            {
                Logger.Default.LogError("ERROR: Parsing json: {0}", ex.Message);
                return default(T);
            }
            catch (Exception ex)
            {
                Logger.Default.LogError("ERROR: OOM in json: {0} {1}", ex.Message, ex.GetType().Name);
                Logger.Default.LogError("{0}", str);
                return default(T);
            }

        }
        public static string GetUserAppDataPath(bool useVersion = true)
        {
            string pathString = string.Empty;
            try
            {
                Assembly asm = Assembly.GetEntryAssembly();
                Type attType = typeof(AssemblyCompanyAttribute);
                // Index [0] throws when the entry assembly has no AssemblyCompany attribute, which
                // lands in the catch.
                AssemblyCompanyAttribute myAttribute = (AssemblyCompanyAttribute)asm.GetCustomAttributes(attType, false)[0];
                pathString = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                pathString = pathString + @"\" + myAttribute.Company;
                pathString = pathString + @"\" + asm.GetName().Name;
                if (useVersion)
                    pathString = pathString + @"\" + asm.GetName().Version.ToString();
            }
            catch (Exception ex)
            {
                Logger.Default.LogError("ERROR: forming user folder: {0}", ex.Message);
            }

            return pathString;
        }


        /// <summary>
        /// Ensures the folder exists before returning the absolute path of strFilename inside it,
        /// so callers can create the file directly.
        /// </summary>
        internal static string GetUserFilePath(string strFilename, bool useVersion = true)
        {
            string pathString = GetUserAppDataPath(useVersion);
            Directory.CreateDirectory(pathString);
            return Path.GetFullPath(Path.Combine(pathString, strFilename));
        }
        /// <summary>
        /// Reads from the unversioned user folder, the same one SaveXmlSettingsToUserData writes,
        /// so settings carry over between versions. A missing folder or file returns default(T) at
        /// once; other failures are retried up to three times, 200 ms apart, since a concurrent
        /// save holds the file with FileShare.None.
        /// </summary>
        internal static T ReadXmlSettingsFromUserData<T>(string filename)
        {
            string path = Path.GetFullPath(Path.Combine(DataLoader.GetUserAppDataPath(false), filename));
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            for (int i = 0; i < 3; ++i)
            {
                try
                {
                    using (FileStream infile = new System.IO.FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        return (T)serializer.Deserialize(infile);
                    }
                }
                catch (DirectoryNotFoundException)
                {
                    return default(T);
                }
                catch (FileNotFoundException)
                {
                    return default(T);
                }
                catch (InvalidOperationException e)
                {
                    // XmlSerializer reports unreadable content as InvalidOperationException; it is
                    // logged and the read retried like other errors.
                    Logger.Default.LogError("ERROR: {1} may have been corrupt: {0}", e.Message, filename);
                }
                catch (Exception ex)
                {
                    Logger.Default.LogError("ERROR: Attempt {1} to open {2} failed: {0}", ex.Message, i + 1, filename);
                }
                Thread.Sleep(200);
            }
            // Reached only after three failed attempts.
            return default(T);
        }
        /// <summary>
        /// Serialize an object to XML in persistant data plaform specific location
        /// </summary>
        /// <typeparam name="T">Type of the settings object</typeparam>
        /// <param name="data">Settings object to save</param>
        /// <param name="filename">File name within the user data folder</param>
        internal static void SaveXmlSettingsToUserData<T>(T data, string filename)
        {
            // Up to three attempts, 250 ms apart; a success ends the loop at break, and if all
            // three fail the last error is only logged.
            for (int i = 0; i < 3; ++i)
            {
                try
                {
                    string pthSettings = GetUserAppDataPath(false);
                    Directory.CreateDirectory(pthSettings);
                    string outfilename = Path.GetFullPath(Path.Combine(pthSettings, filename));

                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    // FileMode.Create truncates any existing file, and FileShare.None keeps
                    // readers out until the write finishes, which is why the reader retries.
                    using (FileStream outfile = new System.IO.FileStream(outfilename, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                    {
                        serializer.Serialize(outfile, data);
                        // Flush(true) asks the OS to write its buffers to disk before the file is
                        // closed, alongside WriteThrough.
                        outfile.Flush(true);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Default.LogError("ERROR: Saving file {0}, {1}", filename, ex.Message);
                    Thread.Sleep(250);
                    continue;
                }
                break;
            }
        }
    }
}
