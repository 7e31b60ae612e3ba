// Stand-in for UPNPLib, Windows' UPnP control point API (upnp.dll through its COM interop), which
// does not exist under Mono on Linux. It holds only the members that XBoxVideoPush calls, and does
// the work for real: SSDP search through the loopback interface only, device descriptions over
// HTTP, and SOAP control. Every object it hands out is a COM object for Mono (see ComObject), so
// Marshal.ReleaseComObject accepts it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace UPNPLib
{
    /// <summary>
    /// Under Mono an object whose class derives from a ComImport class, and registers an object
    /// creation callback in its static constructor, is a COM object whose methods run as managed
    /// code. Mono looks the callback up per class, so each class registers its own.
    /// </summary>
    [ComImport, Guid("6F2A4E1B-6E2B-4C55-9C2D-5A0C1D6B7E01")]
    public class ComObject
    {
    }

    public interface IUPnPDeviceFinderCallback
    {
        void DeviceAdded(int lFindData, UPnPDevice pDevice);
        void DeviceRemoved(int lFindData, string bstrUDN);
        void SearchComplete(int lFindData);
    }

    public interface IUPnPAddressFamilyControl
    {
        void SetAddressFamily(int dwFlags);
    }

    public interface IUPnPDeviceDocumentAccess
    {
        string GetDocumentURL();
    }

    public interface IUPnPServices : IEnumerable
    {
    }

    public interface UPnPDevice
    {
        string FriendlyName { get; }
        string UniqueDeviceName { get; }
        string Description { get; }
        IUPnPServices Services { get; }
    }

    public interface UPnPService
    {
        string ServiceTypeIdentifier { get; }
        object QueryStateVariable(string bstrVariableName);
        object InvokeAction(string bstrActionName, object vInActionArgs, ref object pvOutActionArgs);
    }

    [ComImport, Guid("ADDA3D55-6F72-4319-BFF9-18600A539B10"), CoClass(typeof(UPnPDeviceFinderClass))]
    public interface UPnPDeviceFinder
    {
        int CreateAsyncFind(string bstrTypeURI, uint dwFlags, object punkDeviceFinderCallback);
        void StartAsyncFind(int lFindData);
        void CancelAsyncFind(int lFindData);
    }

    [ComImport, Guid("11D1C1B2-7DAA-4C9E-9595-7F82ED206D1E"), CoClass(typeof(UPnPDescriptionDocumentClass))]
    public interface UPnPDescriptionDocument
    {
        void Load(string bstrUrl);
        UPnPDevice RootDevice();
    }

    /// <summary>
    /// Searches with SSDP M-SEARCH on 239.255.255.250:1900 through the loopback interface, loads
    /// the description at each LOCATION that answers, reports each root device once, and reports
    /// the search complete when the search time is over.
    /// </summary>
    public class UPnPDeviceFinderClass : ComObject, UPnPDeviceFinder, IUPnPAddressFamilyControl
    {
        static UPnPDeviceFinderClass()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(_ => Marshal.GetIUnknownForObject(new object()));
        }

        const int SearchSeconds = 3;
        static readonly IPEndPoint SsdpGroup = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

        class Find
        {
            public string TypeURI;
            public IUPnPDeviceFinderCallback Callback;
            public UdpClient Socket;
        }

        Dictionary<int, Find> finds = new Dictionary<int, Find>();
        int lastFind;

        public int CreateAsyncFind(string bstrTypeURI, uint dwFlags, object punkDeviceFinderCallback)
        {
            lock (finds)
            {
                finds[++lastFind] = new Find() { TypeURI = bstrTypeURI, Callback = (IUPnPDeviceFinderCallback)punkDeviceFinderCallback };
                return lastFind;
            }
        }

        /// <summary>
        /// Only loopback is searched here, whatever the address family.
        /// </summary>
        public void SetAddressFamily(int dwFlags)
        {
        }

        public void StartAsyncFind(int lFindData)
        {
            Find find;
            lock (finds)
                find = finds[lFindData];
            find.Socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            find.Socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
            byte[] search = Encoding.ASCII.GetBytes(string.Format(
                "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: {0}\r\n\r\n", find.TypeURI));
            find.Socket.Send(search, search.Length, SsdpGroup);
            new Thread(() => Listen(lFindData, find)) { IsBackground = true }.Start();
        }

        void Listen(int lFindData, Find find)
        {
            var locations = new HashSet<string>();
            var devices = new HashSet<string>();
            DateTime end = DateTime.UtcNow.AddSeconds(SearchSeconds);
            try
            {
                for (TimeSpan left; (left = end - DateTime.UtcNow) > TimeSpan.Zero;)
                {
                    find.Socket.Client.ReceiveTimeout = Math.Max(1, (int)left.TotalMilliseconds);
                    IPEndPoint from = null;
                    byte[] answer;
                    try
                    {
                        answer = find.Socket.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    string location = Encoding.UTF8.GetString(answer).Split('\n').Select(h => h.Trim())
                        .Where(h => h.StartsWith("LOCATION:", StringComparison.InvariantCultureIgnoreCase))
                        .Select(h => h.Substring(9).Trim()).FirstOrDefault();
                    if (string.IsNullOrEmpty(location) || !locations.Add(location))
                        continue;
                    UPnPDevice device;
                    try
                    {
                        var document = new UPnPDescriptionDocumentClass();
                        document.Load(location);
                        device = document.RootDevice();
                    }
                    catch (COMException)
                    {
                        continue;
                    }
                    // Only the root device is ever reported, whatever its type, while Windows'
                    // finder reports the devices whose type matches the type URI, embedded devices
                    // included.
                    if (devices.Add(device.UniqueDeviceName))
                        find.Callback.DeviceAdded(lFindData, device);
                }
                // The search ends here, after the search time, and nothing more is reported for
                // this find. Windows' finder keeps listening after SearchComplete and reports
                // devices that appear or leave later, through DeviceAdded and DeviceRemoved, until
                // CancelAsyncFind; this stub never calls DeviceRemoved.
                find.Callback.SearchComplete(lFindData);
            }
            catch (ObjectDisposedException)
            {
                // the search was cancelled
            }
        }

        public void CancelAsyncFind(int lFindData)
        {
            Find find;
            lock (finds)
            {
                if (!finds.TryGetValue(lFindData, out find))
                    return;
                finds.Remove(lFindData);
            }
            if (find.Socket != null)
                find.Socket.Close();
        }
    }

    public class UPnPDescriptionDocumentClass : ComObject, UPnPDescriptionDocument
    {
        static UPnPDescriptionDocumentClass()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(_ => Marshal.GetIUnknownForObject(new object()));
        }

        static readonly XNamespace Device = "urn:schemas-upnp-org:device-1-0";
        XElement root;
        Uri baseUrl;
        string url;

        /// <summary>
        /// Fetches and parses a device description; throws a COMException when it can't.
        /// </summary>
        public void Load(string bstrUrl)
        {
            try
            {
                using (var client = new WebClient())
                    root = XDocument.Parse(client.DownloadString(bstrUrl)).Root;
                url = bstrUrl;
                string urlBase = (string)root.Element(Device + "URLBase");
                baseUrl = new Uri(string.IsNullOrEmpty(urlBase) ? bstrUrl : urlBase);
            }
            catch (Exception ex) when (ex is WebException || ex is System.Xml.XmlException || ex is UriFormatException)
            {
                throw new COMException("Cannot load the device description at " + bstrUrl + ": " + ex.Message, ex);
            }
        }

        public UPnPDevice RootDevice()
        {
            return new UPnPDeviceClass(root.Element(Device + "device"), baseUrl, url);
        }

        internal static XElement Element(XElement parent, string name)
        {
            return parent.Element(Device + name);
        }
    }

    public class UPnPDeviceClass : ComObject, UPnPDevice, IUPnPDeviceDocumentAccess
    {
        static UPnPDeviceClass()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(_ => Marshal.GetIUnknownForObject(new object()));
        }

        XElement device;
        Uri baseUrl;
        string documentUrl;

        internal UPnPDeviceClass(XElement device, Uri baseUrl, string documentUrl)
        {
            this.device = device;
            this.baseUrl = baseUrl;
            this.documentUrl = documentUrl;
        }

        string Value(string name)
        {
            return (string)UPnPDescriptionDocumentClass.Element(device, name);
        }

        public string FriendlyName { get { return Value("friendlyName"); } }
        public string UniqueDeviceName { get { return Value("UDN"); } }
        public string Description { get { return Value("modelDescription"); } }

        public IUPnPServices Services
        {
            get
            {
                var list = UPnPDescriptionDocumentClass.Element(device, "serviceList");
                var services = list == null ? Enumerable.Empty<XElement>() : list.Elements().Where(e => e.Name.LocalName == "service");
                return new UPnPServicesClass(services.Select(s => (UPnPService)new UPnPServiceClass(
                    (string)UPnPDescriptionDocumentClass.Element(s, "serviceType"),
                    new Uri(baseUrl, (string)UPnPDescriptionDocumentClass.Element(s, "controlURL")),
                    new Uri(baseUrl, (string)UPnPDescriptionDocumentClass.Element(s, "SCPDURL")))).ToList());
            }
        }

        public string GetDocumentURL()
        {
            return documentUrl;
        }
    }

    public class UPnPServicesClass : ComObject, IUPnPServices
    {
        static UPnPServicesClass()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(_ => Marshal.GetIUnknownForObject(new object()));
        }

        List<UPnPService> services;

        internal UPnPServicesClass(List<UPnPService> services)
        {
            this.services = services;
        }

        public IEnumerator GetEnumerator()
        {
            return services.GetEnumerator();
        }
    }

    /// <summary>
    /// Invokes actions with SOAP on the service's control URL, naming the in-arguments from the
    /// service's description (SCPD).
    /// </summary>
    public class UPnPServiceClass : ComObject, UPnPService
    {
        static UPnPServiceClass()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(_ => Marshal.GetIUnknownForObject(new object()));
        }

        const string ControlType = "urn:schemas-upnp-org:control-1-0";
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Service = "urn:schemas-upnp-org:service-1-0";
        static readonly XNamespace Control = ControlType;

        Uri controlUrl;
        Uri scpdUrl;
        XElement scpd;

        internal UPnPServiceClass(string serviceType, Uri controlUrl, Uri scpdUrl)
        {
            ServiceTypeIdentifier = serviceType;
            this.controlUrl = controlUrl;
            this.scpdUrl = scpdUrl;
        }

        public string ServiceTypeIdentifier { get; private set; }

        public object QueryStateVariable(string bstrVariableName)
        {
            var response = Post(ControlType, "QueryStateVariable", new[] { "varName" }, new object[] { bstrVariableName });
            // The value comes back as a string, the element's text, while Windows' UPnP converts
            // it to the variant type that the variable's data type names.
            return (string)response.Elements().First();
        }

        /// <summary>
        /// Returns null and the out-arguments as object[] on success; throws a COMException whose
        /// ErrorCode is 0x80040000 | the UPnP error code on a SOAP fault.
        /// </summary>
        public object InvokeAction(string bstrActionName, object vInActionArgs, ref object pvOutActionArgs)
        {
            if (scpd == null)
                scpd = Get(scpdUrl);
            var action = scpd.Descendants(Service + "action").FirstOrDefault(a => (string)a.Element(Service + "name") == bstrActionName);
            if (action == null)
                throw new COMException("Invalid action " + bstrActionName, unchecked((int)0x80040000) | 401);
            var names = action.Descendants(Service + "argument").Where(a => (string)a.Element(Service + "direction") == "in")
                .Select(a => (string)a.Element(Service + "name")).ToArray();
            var response = Post(ServiceTypeIdentifier, bstrActionName, names, (object[])vInActionArgs);
            // Each out-argument is a string, the element's text, whatever data type the SCPD gives
            // it. Windows' UPnP converts each one to the variant type of its related state
            // variable.
            pvOutActionArgs = response.Elements().Select(e => (object)e.Value).ToArray();
            return null;
        }

        static XElement Get(Uri url)
        {
            try
            {
                using (var client = new WebClient())
                    return XDocument.Parse(client.DownloadString(url)).Root;
            }
            catch (WebException ex)
            {
                throw new COMException("Cannot reach " + url + ": " + ex.Message, ex);
            }
        }

        XElement Post(string serviceType, string actionName, string[] names, object[] values)
        {
            var body = new StringBuilder("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>");
            body.AppendFormat("<u:{0} xmlns:u=\"{1}\">", actionName, serviceType);
            for (int i = 0; i < names.Length; i++)
                body.AppendFormat("<{0}>{1}</{0}>", names[i], SecurityElement.Escape(Convert.ToString(values[i])));
            body.AppendFormat("</u:{0}></s:Body></s:Envelope>", actionName);

            var request = (HttpWebRequest)WebRequest.Create(controlUrl);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=\"utf-8\"";
            request.Headers["SOAPACTION"] = "\"" + serviceType + "#" + actionName + "\"";
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(body.ToString());
                using (var stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
                using (var response = request.GetResponse())
                    return Result(response);
            }
            catch (WebException ex) when (ex.Response != null)
            {
                XElement error = null;
                try
                {
                    error = Result(ex.Response).Descendants(Control + "UPnPError").FirstOrDefault();
                }
                catch (System.Xml.XmlException)
                {
                    // not a SOAP fault
                }
                if (error == null)
                    throw new COMException(actionName + " failed: " + ex.Message, ex);
                throw new COMException((string)error.Element(Control + "errorDescription"),
                    unchecked((int)0x80040000) | (int)error.Element(Control + "errorCode"));
            }
            catch (WebException ex)
            {
                throw new COMException("Cannot reach " + controlUrl + ": " + ex.Message, ex);
            }
        }

        /// <summary>
        /// The first element of the SOAP body: the action's response, or the fault.
        /// </summary>
        static XElement Result(WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
                return XDocument.Parse(reader.ReadToEnd()).Root.Element(Soap + "Body").Elements().First();
        }
    }
}
