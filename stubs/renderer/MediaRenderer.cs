// Stand-in for a console: it answers as a console's UPnP Digital Media Renderer on 127.0.0.1, so
// that XBoxVideoPush can find it and push media to it. It answers SSDP M-SEARCH on UDP 1900 (the
// multicast group joined on 127.0.0.1, and unicast), serves its description and an AVTransport:1
// description, handles the AVTransport actions that the program sends, and prints each action and
// URI it receives. It does not fetch the media: a media "plays" for the given number of seconds
// (300 by default), then the next URI plays, or the transport stops.
//
// Usage: Renderer.exe <friendly name> <http port> [seconds each media plays]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Renderer
{
    public class MediaRenderer : IDisposable
    {
        const string AVTransport = "urn:schemas-upnp-org:service:AVTransport:1";
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly IPAddress SsdpGroup = IPAddress.Parse("239.255.255.250");

        static readonly Dictionary<string, string[]> Actions = new Dictionary<string, string[]>
        {
            // action: in-arguments, then "|" and out-arguments
            { "SetAVTransportURI", new[] { "InstanceID", "CurrentURI", "CurrentURIMetaData" } },
            { "SetNextAVTransportURI", new[] { "InstanceID", "NextURI", "NextURIMetaData" } },
            { "Play", new[] { "InstanceID", "Speed" } },
            { "Pause", new[] { "InstanceID" } },
            { "Stop", new[] { "InstanceID" } },
            { "SetPlayMode", new[] { "InstanceID", "NewPlayMode" } },
            { "GetMediaInfo", new[] { "InstanceID", "|", "NrTracks", "MediaDuration", "CurrentURI", "CurrentURIMetaData",
                "NextURI", "NextURIMetaData", "PlayMedium", "RecordMedium", "WriteStatus" } },
        };

        readonly string name;
        readonly int port;
        readonly TimeSpan playLength;
        HttpListener http;
        Socket ssdp;
        Timer endOfMedia;

        public string TransportState { get; private set; }
        public string CurrentURI { get; private set; }
        public string NextURI { get; private set; }
        public string PlayMode { get; private set; }

        public MediaRenderer(string name, int port, int playSeconds = 300)
        {
            this.name = name;
            this.port = port;
            playLength = TimeSpan.FromSeconds(playSeconds);
            TransportState = "NO_MEDIA_PRESENT";
            CurrentURI = NextURI = "";
            PlayMode = "NORMAL";
        }

        public string Location { get { return string.Format("http://127.0.0.1:{0}/description.xml", port); } }
        string Udn { get { return "uuid:renderer-" + string.Concat(name.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-')); } }

        static void Main(string[] args)
        {
            var renderer = new MediaRenderer(args[0], int.Parse(args[1]), args.Length > 2 ? int.Parse(args[2]) : 300);
            renderer.Start();
            Console.WriteLine("{0}: renderer at {1}", args[0], renderer.Location);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            http = new HttpListener();
            http.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            http.Start();
            new Thread(ServeHttp) { IsBackground = true }.Start();

            ssdp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            ssdp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            ssdp.Bind(new IPEndPoint(IPAddress.Any, 1900));
            ssdp.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(SsdpGroup, IPAddress.Loopback));
            // No NOTIFY ssdp:alive or ssdp:byebye messages are ever sent, so the renderer is found
            // only by searching. A UPnP device multicasts these when it joins, at intervals, and
            // when it leaves.
            new Thread(AnswerSearches) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            http.Close();
            ssdp.Close();
            lock (this)
                if (endOfMedia != null)
                    endOfMedia.Dispose();
        }

        void AnswerSearches()
        {
            var buffer = new byte[4096];
            try
            {
                while (true)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int length = ssdp.ReceiveFrom(buffer, ref from);
                    string[] request = Encoding.UTF8.GetString(buffer, 0, length).Split('\n').Select(h => h.Trim()).ToArray();
                    string st = request.Where(h => h.StartsWith("ST:", StringComparison.InvariantCultureIgnoreCase)).Select(h => h.Substring(3).Trim()).FirstOrDefault();
                    // Only searches for upnp:rootdevice or ssdp:all get an answer, and it goes out
                    // at once. A UPnP device also answers searches for its UDN, its device type
                    // and each service type, and waits a random time up to MX before answering.
                    if (!request[0].StartsWith("M-SEARCH") || (st != "upnp:rootdevice" && st != "ssdp:all"))
                        continue;
                    string answer = string.Format("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: {0}\r\nSERVER: Linux UPnP/1.0 Renderer/1.0\r\nST: upnp:rootdevice\r\nUSN: {1}::upnp:rootdevice\r\n\r\n", Location, Udn);
                    ssdp.SendTo(Encoding.ASCII.GetBytes(answer), from);
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
                // closed
            }
        }

        void ServeHttp()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = http.GetContext();
                }
                catch (Exception)
                {
                    return; // closed
                }
                int status = 200;
                string reply;
                string path = context.Request.Url.AbsolutePath;
                if (path == "/description.xml")
                    reply = Description();
                else if (path == "/AVTransport.xml")
                    reply = ServiceDescription();
                else if (path == "/control" && context.Request.HttpMethod == "POST")
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream))
                        body = reader.ReadToEnd();
                    reply = Control(XDocument.Parse(body).Root.Element(Soap + "Body").Elements().First(), out status);
                }
                else
                {
                    // The eventSubURL that the description names, /event, also gets a 404 here, so
                    // SUBSCRIBE is refused and no LastChange events are sent. An AVTransport
                    // service under UPnP accepts subscriptions at that URL.
                    status = 404;
                    reply = "";
                }
                byte[] data = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.ContentType = "text/xml; charset=\"utf-8\"";
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        string Description()
        {
            return "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion><device>"
                + "<deviceType>urn:schemas-upnp-org:device:MediaRenderer:1</deviceType>"
                + "<friendlyName>" + SecurityElement.Escape(name) + "</friendlyName>"
                + "<manufacturer>BelviNia stand-in</manufacturer><modelDescription>Digital Media Renderer</modelDescription><modelName>Renderer</modelName>"
                + "<UDN>" + Udn + "</UDN><serviceList><service>"
                + "<serviceType>" + AVTransport + "</serviceType><serviceId>urn:upnp-org:serviceId:AVTransport</serviceId>"
                + "<SCPDURL>/AVTransport.xml</SCPDURL><controlURL>/control</controlURL><eventSubURL>/event</eventSubURL>"
                + "</service></serviceList></device></root>";
        }

        static string ServiceDescription()
        {
            var actions = new StringBuilder();
            foreach (var action in Actions)
            {
                actions.Append("<action><name>" + action.Key + "</name><argumentList>");
                string direction = "in";
                foreach (string argument in action.Value)
                {
                    if (argument == "|")
                        direction = "out";
                    else
                        actions.Append("<argument><name>" + argument + "</name><direction>" + direction + "</direction></argument>");
                }
                actions.Append("</argumentList></action>");
            }
            return "<?xml version=\"1.0\"?><scpd xmlns=\"urn:schemas-upnp-org:service-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion><actionList>"
                + actions + "</actionList></scpd>";
        }

        string Control(XElement action, out int status)
        {
            string actionName = action.Name.LocalName;
            Func<string, string> arg = argName => (string)action.Element(argName) ?? "";
            var outArgs = new List<KeyValuePair<string, string>>();
            status = 200;
            Console.WriteLine("{0}: {1} {2}", name, actionName, string.Join(" ", action.Elements().Where(e => e.Name.LocalName.EndsWith("URI") || e.Name.LocalName == "varName").Select(e => e.Value)));
            lock (this)
            {
                switch (actionName)
                {
                    case "SetAVTransportURI":
                        CurrentURI = arg("CurrentURI");
                        SetState(CurrentURI == "" ? "NO_MEDIA_PRESENT" : "STOPPED");
                        break;
                    case "SetNextAVTransportURI":
                        NextURI = arg("NextURI");
                        break;
                    case "Play":
                        if (CurrentURI == "")
                            return Fault(701, "Transition not available", out status);
                        // The Speed argument is ignored, so any value starts play, while an
                        // AVTransport service under UPnP accepts only the speeds it allows, such
                        // as "1".
                        SetState("PLAYING");
                        break;
                    case "Pause":
                        if (TransportState != "PLAYING")
                            return Fault(701, "Transition not available", out status);
                        SetState("PAUSED_PLAYBACK");
                        break;
                    case "Stop":
                        if (CurrentURI != "")
                            SetState("STOPPED");
                        break;
                    case "SetPlayMode":
                        PlayMode = arg("NewPlayMode");
                        break;
                    case "GetMediaInfo":
                        foreach (var info in new[] { "1", Duration(), CurrentURI, "", NextURI, "", "NETWORK", "NOT_IMPLEMENTED", "NOT_IMPLEMENTED" }.Zip(Actions[actionName].Skip(2), (v, n) => new KeyValuePair<string, string>(n, v)))
                            outArgs.Add(info);
                        break;
                    case "QueryStateVariable":
                        string value;
                        switch (arg("varName"))
                        {
                            case "TransportState": value = TransportState; break;
                            case "TransportStatus": value = "OK"; break;
                            case "CurrentPlayMode": value = PlayMode; break;
                            case "CurrentMediaDuration": value = Duration(); break;
                            default: return Fault(404, "Invalid Var", out status);
                        }
                        outArgs.Add(new KeyValuePair<string, string>("return", value));
                        break;
                    default:
                        return Fault(401, "Invalid Action", out status);
                }
            }
            string ns = actionName == "QueryStateVariable" ? "urn:schemas-upnp-org:control-1-0" : AVTransport;
            return Envelope(string.Format("<u:{0}Response xmlns:u=\"{1}\">{2}</u:{0}Response>", actionName, ns,
                string.Concat(outArgs.Select(a => string.Format("<{0}>{1}</{0}>", a.Key, SecurityElement.Escape(a.Value))))));
        }

        string Duration()
        {
            return CurrentURI == "" ? "0:00:00" : playLength.ToString(@"h\:mm\:ss");
        }

        /// <summary>
        /// Called under the lock. While playing, the media ends after the play length.
        /// </summary>
        void SetState(string state)
        {
            TransportState = state;
            if (endOfMedia != null)
                endOfMedia.Dispose();
            endOfMedia = state == "PLAYING" ? new Timer(_ => EndOfMedia(), null, playLength, Timeout.InfiniteTimeSpan) : null;
        }

        void EndOfMedia()
        {
            lock (this)
            {
                if (TransportState != "PLAYING")
                    return;
                if (NextURI != "")
                {
                    CurrentURI = NextURI;
                    NextURI = "";
                }
                else if (PlayMode != "REPEAT_ALL")
                {
                    Console.WriteLine("{0}: end of media, stopped", name);
                    SetState("STOPPED");
                    return;
                }
                Console.WriteLine("{0}: playing {1}", name, CurrentURI);
                SetState("PLAYING");
            }
        }

        static string Fault(int code, string description, out int status)
        {
            status = 500;
            return Envelope("<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>"
                + "<UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>" + code + "</errorCode><errorDescription>" + description + "</errorDescription></UPnPError>"
                + "</detail></s:Fault>");
        }

        static string Envelope(string body)
        {
            return "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>"
                + body + "</s:Body></s:Envelope>";
        }
    }
}
