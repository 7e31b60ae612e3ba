// Stand-in for the Windows audio endpoint service (MMDeviceEnumerator), which does not exist
// under Mono on Linux. The render endpoint's sessions are the application names listed in
// BELVINIA_AUDIO_SESSIONS (for example "music,video"), each with its own volume and mute state;
// the capture endpoint's connector leads to a "Line In" part with a dB range and per-channel
// levels. It keeps what is set and prints each change on standard output.
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace BelviNia.Audio
{
    public class MMDeviceEnumerator : IMMDeviceEnumerator
    {
        const int E_NOTIMPL = unchecked((int)0x80004001);
        static readonly RenderEndpoint render = new RenderEndpoint(Environment.GetEnvironmentVariable("BELVINIA_AUDIO_SESSIONS") ?? "");
        static readonly CaptureEndpoint capture = new CaptureEndpoint();

        public int EnumAudioEndpoints(EDataFlow dataFlow, int dwStateMask, out IntPtr ppDevices)
        {
            // Enumeration is not implemented in this stub. Windows lists the endpoints here.
            ppDevices = IntPtr.Zero;
            return E_NOTIMPL;
        }

        public int GetDefaultAudioEndpoint(EDataFlow dataFlow, ERole role, out IMMDevice ppEndpoint)
        {
            // The role is ignored, and an endpoint always exists. Windows returns E_NOTFOUND when
            // no device of that flow is present.
            ppEndpoint = dataFlow == EDataFlow.eCapture ? (IMMDevice)capture : render;
            return 0;
        }

        internal static int Activate(object source, Type type, ref Guid iid, out object activated)
        {
            // Any other iid gets null and E_NOTIMPL. On Windows an unsupported interface gives
            // E_NOINTERFACE.
            activated = iid == type.GUID ? source : null;
            return activated == null ? E_NOTIMPL : 0;
        }

        class RenderEndpoint : IMMDevice, IAudioSessionManager2, IAudioSessionEnumerator
        {
            readonly Session[] sessions;

            public RenderEndpoint(string names)
            {
                sessions = names.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(name => new Session(name.Trim())).ToArray();
            }

            public int Activate(ref Guid iid, int dwClsCtx, IntPtr pActivationParams, out object ppInterface)
            {
                return MMDeviceEnumerator.Activate(this, typeof(IAudioSessionManager2), ref iid, out ppInterface);
            }

            public int GetAudioSessionControl(IntPtr AudioSessionGuid, int StreamFlags, out IntPtr SessionControl)
            {
                SessionControl = IntPtr.Zero;
                return E_NOTIMPL;
            }

            public int GetSimpleAudioVolume(IntPtr AudioSessionGuid, int StreamFlags, out ISimpleAudioVolume AudioVolume)
            {
                AudioVolume = null;
                return E_NOTIMPL;
            }

            public int GetSessionEnumerator(out IAudioSessionEnumerator SessionEnum)
            {
                SessionEnum = this;
                return 0;
            }

            public int GetCount(out int SessionCount)
            {
                SessionCount = sessions.Length;
                return 0;
            }

            public int GetSession(int SessionCount, out IAudioSessionControl2 Session)
            {
                Session = sessions[SessionCount];
                return 0;
            }
        }

        class Session : IAudioSessionControl2, ISimpleAudioVolume
        {
            readonly string name;
            float volume = 1;
            bool mute;

            public Session(string name)
            {
                this.name = name;
            }

            public int GetDisplayName(out string pRetVal)
            {
                pRetVal = name;
                return 0;
            }

            public int GetProcessId(out int pRetVal)
            {
                pRetVal = 0;
                return 0;
            }

            public int SetMasterVolume(float fLevel, ref Guid EventContext)
            {
                // Any level is stored as given. Windows rejects a level outside 0.0 to 1.0 with
                // E_INVALIDARG.
                volume = fLevel;
                Console.WriteLine("CoreAudio: {0} volume {1:0.###}", name, fLevel);
                return 0;
            }

            public int GetMasterVolume(out float pfLevel)
            {
                pfLevel = volume;
                return 0;
            }

            public int SetMute(bool bMute, ref Guid EventContext)
            {
                mute = bMute;
                Console.WriteLine("CoreAudio: {0} mute {1}", name, bMute);
                return 0;
            }

            public int GetMute(out bool pbMute)
            {
                pbMute = mute;
                return 0;
            }

            public int GetState(out int pRetVal) { pRetVal = 1; return 0; }
            public int SetDisplayName(string Value, ref Guid EventContext) { return E_NOTIMPL; }
            public int GetIconPath(out string pRetVal) { pRetVal = null; return E_NOTIMPL; }
            public int SetIconPath(string Value, ref Guid EventContext) { return E_NOTIMPL; }
            public int GetGroupingParam(out Guid pRetVal) { pRetVal = Guid.Empty; return E_NOTIMPL; }
            public int SetGroupingParam(ref Guid Override, ref Guid EventContext) { return E_NOTIMPL; }
            public int RegisterAudioSessionNotification(IntPtr NewNotifications) { return E_NOTIMPL; }
            public int UnregisterAudioSessionNotification(IntPtr NewNotifications) { return E_NOTIMPL; }
            public int GetSessionIdentifier(out string pRetVal) { pRetVal = null; return E_NOTIMPL; }
            public int GetSessionInstanceIdentifier(out string pRetVal) { pRetVal = null; return E_NOTIMPL; }
        }

        class CaptureEndpoint : IMMDevice, IDeviceTopology
        {
            readonly Connector connector = new Connector(new LineInPart());

            public int Activate(ref Guid iid, int dwClsCtx, IntPtr pActivationParams, out object ppInterface)
            {
                return MMDeviceEnumerator.Activate(this, typeof(IDeviceTopology), ref iid, out ppInterface);
            }

            public int GetConnectorCount(out int pCount)
            {
                pCount = 1;
                return 0;
            }

            public int GetConnector(int nIndex, out IConnector ppConnector)
            {
                ppConnector = connector;
                return 0;
            }
        }

        /// <summary>
        /// A connector of the capture endpoint, connected to another part of the device.
        /// </summary>
        class Connector : IConnector
        {
            readonly IConnector connectedTo;

            public Connector(IConnector connectedTo)
            {
                this.connectedTo = connectedTo;
            }

            public int GetConnectedTo(out IConnector ppConTo)
            {
                ppConTo = connectedTo;
                return 0;
            }

            public int GetType(out int pType) { pType = 0; return 0; }
            public int GetDataFlow(out int pFlow) { pFlow = 1; return 0; }
            public int ConnectTo(IConnector pConnectTo) { return E_NOTIMPL; }
            public int Disconnect() { return E_NOTIMPL; }
            public int IsConnected(out bool pbConnected) { pbConnected = connectedTo != null; return 0; }
        }

        class LineInPart : Connector, IPart, IAudioVolumeLevel
        {
            const float MinLevel = -34.5f, MaxLevel = 12f, Stepping = 1.5f;
            readonly float[] levels = { 0, 0 };

            public LineInPart() : base(null)
            {
            }

            public int GetName(out string ppwstrName)
            {
                ppwstrName = "Line In";
                return 0;
            }

            public int Activate(int dwClsContext, ref Guid refiid, out object ppvObject)
            {
                return MMDeviceEnumerator.Activate(this, typeof(IAudioVolumeLevel), ref refiid, out ppvObject);
            }

            public int GetChannelCount(out int pcChannels)
            {
                pcChannels = levels.Length;
                return 0;
            }

            public int GetLevelRange(int nChannel, out float pfMinLevelDB, out float pfMaxLevelDB, out float pfStepping)
            {
                pfMinLevelDB = MinLevel;
                pfMaxLevelDB = MaxLevel;
                pfStepping = Stepping;
                return 0;
            }

            public int GetLevel(int nChannel, out float pfLevelDB)
            {
                pfLevelDB = levels[nChannel];
                return 0;
            }

            public int SetLevel(int nChannel, float fLevelDB, ref Guid pguidEventContext)
            {
                levels[nChannel] = fLevelDB;
                Console.WriteLine("CoreAudio: Line In channel {0} level {1:0.##} dB", nChannel, fLevelDB);
                return 0;
            }

            public int GetLocalId(out int pnId) { pnId = 1; return 0; }
            public int GetGlobalId(out string ppwstrGlobalId) { ppwstrGlobalId = null; return E_NOTIMPL; }
            public int GetPartType(out int pPartType) { pPartType = 0; return 0; }
            public int GetSubType(out Guid pSubType) { pSubType = Guid.Empty; return E_NOTIMPL; }
            public int GetControlInterfaceCount(out int pCount) { pCount = 0; return 0; }
            public int GetControlInterface(int nIndex, out IntPtr ppInterfaceDesc) { ppInterfaceDesc = IntPtr.Zero; return E_NOTIMPL; }
            public int EnumPartsIncoming(out IntPtr ppParts) { ppParts = IntPtr.Zero; return E_NOTIMPL; }
            public int EnumPartsOutgoing(out IntPtr ppParts) { ppParts = IntPtr.Zero; return E_NOTIMPL; }
            public int GetTopologyObject(out IDeviceTopology ppTopology) { ppTopology = null; return E_NOTIMPL; }
        }
    }
}
