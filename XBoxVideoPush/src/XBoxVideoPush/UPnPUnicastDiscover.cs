/*
 * UPnPUnicastDiscover sends an SSDP M-SEARCH over UDP to a single address and listens on its own
 * socket, so replies come back to that socket. The LOCATION header of each reply is passed to the
 * handler given at construction. StartListening must run before Discover is given an IP address,
 * because the request is sent through the listening socket. UPnPDeviceSafe wraps a COM UPnP
 * device, queries its AVTransport state and releases COM objects as it goes; Kill frees the
 * device. DeviceFinderCallback collects Digital Media Renderers reported by a device finder, keyed
 * by unique device name, and drops them when they are removed. It signals a waiting thread when
 * the search completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BelviNia.XBoxVideoPush
{
    class UPnPUnicastDiscover : IDisposable
    {
        public delegate void LoadDeviceHandler(string url);
        /// <summary>
        /// Only the constructor subscribes to this private event.
        /// </summary>
        event LoadDeviceHandler LoadDeviceEvent;
        const int UPNPPORT = 1900;
        private UdpClient _udpListener;
        public UPnPUnicastDiscover(LoadDeviceHandler handler)
        {
            LoadDeviceEvent += handler;
        }

        public void Dispose()
        {
            if (_udpListener != null)
            {
                _udpListener.Close();
                _udpListener = null;
            }
        }

        /// <summary>
        /// Any earlier socket is closed first. The port comes from the registry, and 0 lets the
        /// system pick a free one, which is why the bound port is logged. Any failure, such as a
        /// port in use, returns false.
        /// </summary>
        public bool StartListening()
        {
            if (_udpListener != null)
            {
                _udpListener.Close();
                _udpListener = null;
            }
            var port = DataLoader.GetRegistryValue("port", 0);
            
            try
            {
                _udpListener = new UdpClient((int)port);
                _udpListener.Client.ReceiveBufferSize = 65536;
                Logger.Default.LogInfo("Listening for devices on port {0}", ((IPEndPoint)_udpListener.Client.LocalEndPoint).Port);
                // The listener is passed as state so the callback works on the socket that began
                // this receive.
                _udpListener.BeginReceive(new AsyncCallback(recv), _udpListener);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void recv(IAsyncResult res)
        {
            // The receive belongs to the listener that began it, which Dispose or a new
            // StartListening may have closed meanwhile.
            UdpClient listener = (UdpClient)res.AsyncState;
            // A placeholder that EndReceive replaces with the sender's address.
            IPEndPoint RemoteIpEndPoint = new IPEndPoint(IPAddress.Any, 8000);
            byte[] receivedBytes;
            try
            {
                receivedBytes = listener.EndReceive(res, ref RemoteIpEndPoint);

                // restart listening for udp data packages
                listener.BeginReceive(new AsyncCallback(recv), listener);
            }
            catch (ObjectDisposedException)
            {
                // The socket was closed, which ends this receive loop.
                return;
            }

            // Parse response
            // HTTP/1.1 200 OK
            // LOCATION: http://192.168.0.180:42078/69ad889940f2494eaaa3c3b198acc179/description.xml
            // SERVER: WDTVLive/WD.20.5.09.1027 UPnP/1.0 DLNADOC/1.50 Platinum/0.5.2.0
            // EXT:
            // USN: uuid:47c1261e-5060-4e2d-8ef1-6a82c4006e74::urn:schemas-upnp-org:service:ContentDirectory:1
            // CACHE-CONTROL: max-age=1810
            // ST: urn:schemas-upnp-org:service:ContentDirectory:1
            // DATE: Fri, 06 May 2016 18:44:10 GMT

            var location = Encoding.UTF8.GetString(receivedBytes).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(h => h.Trim()).Where(h => h.StartsWith("LOCATION:", StringComparison.InvariantCultureIgnoreCase)).Select(h => h.Substring(9).TrimStart()).FirstOrDefault();
            // location was taken from the first line that starts with LOCATION:, ignoring case.
            // The 9-character prefix and any following spaces were removed, and it is null when no
            // such line exists. Only a non-empty value reaches the handler.
            Logger.Default.LogInfo("Response from {0} = {1}", RemoteIpEndPoint.Address.ToString(), location);
            if (!string.IsNullOrEmpty(location) && LoadDeviceEvent != null)
                LoadDeviceEvent(location);
        }

        /// <summary>
        /// An IP address gets an M-SEARCH sent to port 1900 at that address. An absolute URI is
        /// instead treated as a known description URL and passed straight to the handler. Any other
        /// input does nothing.
        /// </summary>
        public void Discover(string ipAddress)
        {
            IPAddress ip;
            Uri location;
            if (IPAddress.TryParse(ipAddress, out ip))
            {
                IPEndPoint endp = new IPEndPoint(ip, UPNPPORT);
                Logger.Default.LogInfo("Sending Discover to {0}", ipAddress);
                // ST upnp:rootdevice asks root devices to answer, and MX: 1 allows a reply delay
                // of up to one second. The empty line ends the request.
                string msg = string.Format("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:{1}\r\nST: upnp:rootdevice\r\nMan: \"ssdp:discover\"\r\nMX: 1\r\n\r\n",
                ip.ToString(), UPNPPORT);
                byte[] data = Encoding.UTF8.GetBytes(msg);
                _udpListener.Send(data, data.Length, endp);
            }
            else if (Uri.TryCreate(ipAddress, UriKind.Absolute, out location) && LoadDeviceEvent != null)
            {
                Logger.Default.LogInfo("Attempting load from cached URL: {0}", ipAddress);
                LoadDeviceEvent(ipAddress);
            }
        }
    }

    /// <summary>
    /// Name, UDN, description and document URL are copied at construction, so they stay readable
    /// after Kill has released the device.
    /// </summary>
    class UPnPDeviceSafe
    {
        public bool Alive { get { return Device != null; } }
        public string FriendlyName { get; private set; }
        public string UniqueDeviceName { get; private set; }
        public string Description { get; private set; }
        public string DocumentURL { get; private set; }
        private UPNPLib.UPnPDevice Device { get; set; }

        // returns current play length, e.g.: 00:13:36
        public string GetDuration()
        {
            // Returns null if the device was killed, has no AVTransport service or raises a COM
            // error. The service is released in finally on every path.
            UPNPLib.UPnPService service = null;
            if (!Alive) return null;
            try
            {
                service = FindService("urn:schemas-upnp-org:service:AVTransport:1");
                if (service == null)
                {
                    Logger.Default.LogDebug("AVTransport service not found for {0}", FriendlyName);
                    return null;
                }
                return Convert.ToString(service.QueryStateVariable("CurrentMediaDuration"));
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Logger.Default.LogError("Unable to load services for {0}. Device may have disconnected.\r\n\t: {1}", FriendlyName, ex.Message);
            }
            finally
            {
                if (service != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(service);
            }
            return null;
        }

        // one of NO_MEDIA_PRESENT, PLAYING, PAUSED_PLAYBACK, STOPPED
        public string GetState()
        {
            // Works as GetDuration does, but reads TransportState.
            UPNPLib.UPnPService service = null;
            if (!Alive) return null;
            try
            {
                service = FindService("urn:schemas-upnp-org:service:AVTransport:1");
                if (service == null)
                {
                    Logger.Default.LogDebug("AVTransport service not found for {0}", FriendlyName);
                    return null;
                }
                return Convert.ToString(service.QueryStateVariable("TransportState"));
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Logger.Default.LogError("Unable to load services for {0}. Device may have disconnected.\r\n\t: {1}", FriendlyName, ex.Message);
            }
            finally
            {
                if (service != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(service);
            }
            return null;
        }

        /// <summary>
        /// The caller owns the returned service and must release it, as GetDuration and GetState
        /// do. Every other service in the collection, and the collection itself, is released here.
        /// </summary>
        public UPNPLib.UPnPService FindService(string servicename)
        {
            if (Device == null)
            {
                Logger.Default.LogDebug("Device has been killed in FindService");
                return null;
            }
            var services = Services;
            if (services == null)
            {
                Logger.Default.LogDebug("Device not available in FindService");
                return null;
            }
            try
            {
                UPNPLib.UPnPService found = null;
                foreach (UPNPLib.UPnPService s in services)
                    if (found == null && s.ServiceTypeIdentifier.Equals(servicename))
                        found = s;
                    else
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(s);
                return found;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(services);
            }
        }

        /// <summary>
        /// Takes the same lock as Kill, so Device is not released while its services are being
        /// fetched.
        /// </summary>
        private UPNPLib.IUPnPServices Services
        {
            get
            {
                lock (this)
                    return Device == null ? null : Device.Services;
            }
        }

        public UPnPDeviceSafe(UPNPLib.UPnPDevice comdevice)
        {
            Device = comdevice;
            FriendlyName = comdevice.FriendlyName;
            UniqueDeviceName = comdevice.UniqueDeviceName;
            Description = comdevice.Description;
            // DocumentURL stays null when the COM object does not offer document access.
            if (comdevice is UPNPLib.IUPnPDeviceDocumentAccess)
                DocumentURL = ((UPNPLib.IUPnPDeviceDocumentAccess)comdevice).GetDocumentURL();
        }

        /// <summary>
        /// Releases the COM reference once. Later calls see Alive as false and do nothing.
        /// </summary>
        public void Kill()
        {
            lock (this)
                if (Alive)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(Device);
                    Device = null;
                }

        }
    }

    class DeviceFinderCallback : UPNPLib.IUPnPDeviceFinderCallback, IDisposable
    {
        /// <summary>
        /// A manual-reset event that SearchComplete sets and Wait resets.
        /// </summary>
        private System.Threading.ManualResetEvent _event;
        private List<UPnPDeviceSafe> Devices { get; set; }

        public DeviceFinderCallback()
        {
            Devices = new List<UPnPDeviceSafe>();
            _event = new System.Threading.ManualResetEvent(false);
        }

        /// <summary>
        /// Returns a copy holding only live devices, made under the lock, so callers can iterate it
        /// without locking.
        /// </summary>
        public List<UPnPDeviceSafe> GetDevices()
        {
            if (Devices == null) return null;
            List<UPnPDeviceSafe> found = null;
            lock (Devices)
                found = Devices.Where(d => d.Alive).ToList();
            return found;
        }

        /// <summary>
        /// A value of 0 waits without limit, and any other value waits up to that many
        /// milliseconds. Timeout and completion look the same to the caller. The event is reset
        /// afterwards, so the next Wait blocks until the next SearchComplete.
        /// </summary>
        public void Wait(int ms)
        {
            if (ms == 0) _event.WaitOne();
            else _event.WaitOne(ms);
            _event.Reset();
        }

        public void Dispose()
        {
            _event.Close();
        }

        /// <summary>
        /// A device is kept only if its Description is exactly "Digital Media Renderer" and its UDN
        /// is new, and the wrapper then takes over its COM reference. Other devices and duplicate
        /// renderers are released at once.
        /// </summary>
        void UPNPLib.IUPnPDeviceFinderCallback.DeviceAdded(int findData, UPNPLib.UPnPDevice device)
        {
            Logger.Default.LogInfo("{0}, {1}", device.FriendlyName, device.Description);
            if (device.Description == "Digital Media Renderer")
            {
                var udn = device.UniqueDeviceName;
                lock (Devices)
                    if (Devices.Where(d => udn.Equals(d.UniqueDeviceName)).Count() == 0)
                    {
                        Devices.Add(new UPnPDeviceSafe(device));
                        return; // don't release this one
                    }
            }
            // release device (in no other case)
            System.Runtime.InteropServices.Marshal.ReleaseComObject(device);
        }

        /// <summary>
        /// The device is killed and removed under the list lock. An unknown UDN is ignored.
        /// </summary>
        void UPNPLib.IUPnPDeviceFinderCallback.DeviceRemoved(int findData, string udn)
        {
            lock (Devices)
            {
                var dev = Devices.Where(d => udn.Equals(d.UniqueDeviceName)).FirstOrDefault();
                if (dev != null)
                {
                    dev.Kill();
                    Devices.Remove(dev);
                }
            }
        }

        void UPNPLib.IUPnPDeviceFinderCallback.SearchComplete(int findData)
        {
            // Releases a thread blocked in Wait.
            _event.Set();
        }
    }
}
