/*
 * Reads and writes values under the application's HKLM registry key, posts a version report to a
 * logging URL, downloads a URL to a file, and loads and saves XML-serialized settings in the
 * per-user application data folder. The registry helpers supply the logging URL template and the
 * organization id for the version report. The settings reader and writer both use the unversioned
 * path from GetUserAppDataPath, so saved settings outlive version changes. Both retry briefly on
 * failures, except that the reader returns at once when the file is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Net;
using Microsoft.Win32;
using System.Reflection;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BelviNia
{
    static internal class DataLoader
    {
        internal static object GetRegistryValue(string path, object defaultValue)
        {
            // The path is split like a file path: for "SWLogUrl" the directory part is empty and
            // Combine leaves the base key unchanged, while "a\b" reads value b under the base
            // key's subkey a.
            string subKey = Path.GetDirectoryName(path);
            string KeyName = Path.GetFileName(path);
            subKey = Path.Combine(@"HKEY_LOCAL_MACHINE\Software\BelviNia\Volume", subKey);
            object Value = Registry.GetValue(subKey, KeyName, defaultValue);
            // Registry.GetValue returns null rather than defaultValue when the key itself does not
            // exist, so this check makes a missing key and a missing value behave alike.
            if (Value == null)
                return defaultValue;
            return Value;
        }

        internal static void SetRegistryValue(string path, object Value)
        {
            string subKey = Path.GetDirectoryName(path);
            string KeyName = Path.GetFileName(path);
            subKey = Path.Combine(@"HKEY_LOCAL_MACHINE\Software\BelviNia\Volume", subKey);
            // Uses the same path split as GetRegistryValue; Registry.SetValue creates any missing
            // subkeys along the way.
            Registry.SetValue(subKey, KeyName, Value);
        }

        public static byte[] ReadAllBytes(this BinaryReader reader, long ContentLength)
        {
            // ContentLength only sets the initial buffer capacity, with a floor of 4096 bytes; the
            // loop reads until the reader returns 0, so the result can be shorter or longer than
            // ContentLength.
            if (ContentLength < 4096)
                ContentLength = 4096;
            using (MemoryStream ms = new MemoryStream((int)ContentLength))
            {
                byte[] readBuffer = new byte[4096];
                int currentBytesRead = 0;

                while ((currentBytesRead = reader.Read(readBuffer, 0, readBuffer.Length)) != 0)
                    ms.Write(readBuffer, 0, currentBytesRead);
                return ms.ToArray();
            }
        }

        internal static async Task<bool> LogSoftwareVersion()
        {
            // The template's {0} is replaced with the organization id, which defaults to 1 when
            // the registry has no orgid value.
            string strUrl = (string)GetRegistryValue("SWLogUrl", @"https://pos.vendor.example/api/organization/{0}/log");
            int org = Convert.ToInt32(GetRegistryValue("orgid", 1));

            strUrl = string.Format(strUrl, org);

            // version, source module, MachineName
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // If reading the assembly details fails partway, the report is still sent with
            // whichever keys were already filled in.
            try
            {
                Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();

                dict["Version"] = thisExe.GetName().Version.ToString();
                dict["Module"] = System.IO.Path.GetFileName(thisExe.Location);
                dict["MachineName"] = System.Environment.MachineName;
            }
            catch
            {
            }

            try
            {
                WebRequest request = WebRequest.Create(strUrl);
                request.Method = "POST";
                request.ContentType = "application/json";

                System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                string body = serializer.Serialize(dict);
                using (var requestWriter = new StreamWriter(await request.GetRequestStreamAsync()))
                {
                    requestWriter.Write(body);
                }
                // Only the arrival of a response matters, and its body is never read. Any failure,
                // including an HTTP error status that GetResponseAsync raises as an exception,
                // yields false.
                var resp = await request.GetResponseAsync();
                resp.Close();
            }
            catch
            {
                return false;
            }
            return true;
        }

        internal static async Task<bool> DownloadToFileAsync(string SourceUrl, string DestFilename)
        {
            try
            {
                WebRequest webRequest = WebRequest.Create(SourceUrl);

                // Streams the response to disk in 16 KB chunks, and File.Create overwrites any
                // existing file. A failure after the file was created returns false and leaves the
                // partly written file in place.
                using (Stream inputReader = (await webRequest.GetResponseAsync()).GetResponseStream())
                {
                    using (Stream outputWriter = File.Create(DestFilename, 16384, FileOptions.Asynchronous))
                    {
                        byte[] buffer = new byte[16384];
                        int bytesRead;

                        while ((bytesRead = await inputReader.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await outputWriter.WriteAsync(buffer, 0, bytesRead);
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        ///  Gets the path for the application data of a program
        /// </summary>
        public static string GetUserAppDataPath(bool useVersion = true)
        {
            string path = String.Empty;

            try
            {
                // Builds ApplicationData\Company\EntryAssemblyName, plus \Version when useVersion
                // is true. If the entry assembly has no company attribute, the indexing below
                // throws and the empty string is returned.
                Assembly ass = System.Reflection.Assembly.GetEntryAssembly();
                object[] atr = ass.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);

                AssemblyCompanyAttribute aca = (AssemblyCompanyAttribute)atr[0];
                path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                path = path + "\\" + aca.Company;
                path = path + "\\" + ass.GetName().Name; // the name as of the entry assembly
                if (useVersion)
                    path = path + "\\" + ass.GetName().Version.ToString();
            }
            catch (Exception)
            {
            }
            return path;
        }

        internal static string GetUserFilePath(string strFilename, bool useVersion = true)
        {
            string strDir = GetUserAppDataPath(useVersion);

            // Creates the folder so the caller can open the returned full path for writing
            // straight away.
            Directory.CreateDirectory(strDir);
            return Path.GetFullPath(Path.Combine(strDir, strFilename));
        }

        internal static T ReadXmlSettingsFromUserData<T>(string filename)
        {
            // Uses the unversioned folder so settings saved by one version are read by the next.
            string XmlFile = Path.GetFullPath(Path.Combine(GetUserAppDataPath(false), filename));
            XmlSerializer reader = new XmlSerializer(typeof(T));

            // We try up to 3 times with a short delay between to see if it works.   This may be contention with another instance.
            for (int tries = 0; tries < 3; tries++)
            {
                try
                {
                    // FileShare.Read lets other readers open the file at the same time but fails
                    // while a writer holds it, and the retry loop absorbs that failure.
                    using (FileStream file = new FileStream(XmlFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        return (T)reader.Deserialize(file);
                    }
                }
                catch (DirectoryNotFoundException)
                {
                    // A missing folder or file is final: there is no retry, only the type's
                    // default.
                    return default(T);
                }
                catch (FileNotFoundException)
                {
                    return default(T);
                }
                catch (InvalidOperationException)
                {
                }
                catch (Exception)
                {
                }
                // Deserialization errors and other failures fall through to this pause. After
                // three failed tries, about 600 ms of waiting in all, the default value is
                // returned.
                System.Threading.Thread.Sleep(200);
            }
            return default(T);
        }

        internal static void SaveXmlSettingsToUserData<T>(T data, string filename)
        {
            // We try up to 3 times with a short delay between to see if it works.   This may be contention with another instance.
            for (int tries = 0; tries < 3; tries++)
            {
                try
                {
                    string UserAppData = GetUserAppDataPath(false);
                    Directory.CreateDirectory(UserAppData);
                    string XmlFile = Path.GetFullPath(Path.Combine(UserAppData, filename));

                    XmlSerializer writer = new XmlSerializer(typeof(T));

                    // FileMode.Create discards earlier content, and FileShare.None keeps other
                    // instances out while writing. WriteThrough together with Flush(true) pushes
                    // the bytes to disk before the method returns.
                    using (var file = new FileStream(XmlFile, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                    {
                        writer.Serialize(file, data);
                        file.Flush(true);
                    }
                    return;
                }
                catch (Exception)
                {
                }
                // Every failure waits 250 ms and retries; after the third failure the save is
                // dropped without notice.
                System.Threading.Thread.Sleep(250);
            }
        }
    }
}
