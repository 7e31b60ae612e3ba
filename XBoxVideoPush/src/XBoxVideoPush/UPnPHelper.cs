/*
 * Finds UPnP media renderers and drives their AVTransport service to play or queue URLs. A
 * multicast search runs through a UPnPDeviceFinder whose DeviceFinderCallback collects devices,
 * and LoadDevice feeds devices fetched by description URL or unicast discovery into that same
 * callback. Callers start a search, wait on the callback, read FoundDevices, then stop it, because
 * only one finder may exist at a time. The static helpers look up a device's AVTransport service
 * on each call, read TransportState, invoke actions, and release the COM service in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UPNPLib;

namespace BelviNia.XBoxVideoPush
{
	internal class UPnPHelper : IDisposable
	{
		/// <summary>
		/// PLAYALWAYS is zero, so HasFlag(PLAYALWAYS) is true for every value; PlayURL tests for it
		/// with != instead.
		/// </summary>
		[Flags]
		internal enum PlayFlags
		{
			PLAYALWAYS = 0,
			ONLYIFNOTPLAYING = 1,
			ONLYIFPLAYING = 2,
			LOOPIFPOSSIBLE = 4
		}

		private UPnPDeviceFinder finder;
		private DeviceFinderCallback callback;
		/// <summary>
		/// Search handle from CreateAsyncFind, needed later to cancel that search.
		/// </summary>
		private int _id;
		/// <summary>
		/// Created on first use and kept across calls, so repeated checks reuse one listener.
		/// </summary>
		private UPnPUnicastDiscover _searchKnown;

		/// <summary>
		/// The unicast listener is disposed but not nulled, so CheckIPAddresses will not build a
		/// new one after Dispose.
		/// </summary>
		public void Dispose()
		{
			if (callback != null)
			{
				callback.Dispose();
			}
			if (_searchKnown != null)
			{
				_searchKnown.Dispose();
			}
			callback = null;
			finder = null;
		}

		/// <summary>
		/// Loads a device description from a URL and reports its root device through the finder
		/// callback with cookie 0, as the finder itself would.
		/// </summary>
		public void LoadDevice(string url)
		{
			UPnPDescriptionDocument document = null;
			try
			{
				document = new UPnPDescriptionDocument();
				document.Load(url);
				UPnPDevice device = document.RootDevice();
				// Devices only reach the found list while a search is active; otherwise the COM
				// device is released at once so it is not leaked.
				if (callback != null)
				{
					((IUPnPDeviceFinderCallback)callback).DeviceAdded(0, device);
				}
				else
				{
					Marshal.ReleaseComObject(device);
				}
			}
			catch (COMException)
			{
				Logger.Default.LogError("Exception loading device from url. {0}", url);
			}
			finally
			{
				if (document != null)
				{
					Marshal.ReleaseComObject(document);
				}
			}
		}

		/// <summary>
		/// May be called before or after StartDeviceSearch, but devices found this way are kept
		/// only while a search's callback exists.
		/// </summary>
		public void CheckIPAddresses(IEnumerable<string> IPAddresses)
		{
			if (_searchKnown == null)
			{
				// LoadDevice is passed as the delegate this listener uses for what it finds.
				_searchKnown = new UPnPUnicastDiscover(LoadDevice);
				_searchKnown.StartListening();
			}
			foreach (string address in IPAddresses)
			{
				_searchKnown.Discover(address);
			}
		}

		/// <summary>
		/// Returns false without searching if a previous finder was not cleared by
		/// StopDeviceSearch.
		/// </summary>
		internal bool StartDeviceSearch()
		{
			if (finder != null)
			{
				Logger.Default.LogError("UPnPDeviceFinder not released. Cannot search.");
				return false;
			}
			try
			{
				finder = new UPnPDeviceFinder();
				callback = new DeviceFinderCallback();
				// The find is created with the callback first; StartAsyncFind then begins it using
				// the returned handle.
				_id = finder.CreateAsyncFind("upnp:rootdevice", 0, callback);
				((IUPnPAddressFamilyControl)finder).SetAddressFamily(3);
				finder.StartAsyncFind(_id);
				return true;
			}
			catch (COMException ex)
			{
				Logger.Default.LogError("Exception starting discovery. {0}", ex.Message);
			}
			return false;
		}

		/// <summary>
		/// Returns null when no search is active, not an empty list.
		/// </summary>
		internal List<UPnPDeviceSafe> FoundDevices()
		{
			if (callback != null)
			{
				return callback.GetDevices();
			}
			return null;
		}

		/// <summary>
		/// No-op when no search is active, so it returns at once in that case.
		/// </summary>
		internal void Wait(int ms)
		{
			if (callback != null)
			{
				callback.Wait(ms);
			}
		}

		internal void StopDeviceSearch()
		{
			if (finder == null)
			{
				return;
			}
			try
			{
				finder.CancelAsyncFind(_id);
			}
			catch (COMException ex)
			{
				Logger.Default.LogWarning("Exception cancelling discovery. {0}", ex.Message);
			}
			finally
			{
				// Released and cleared in finally so a failed cancel still allows a new search.
				Marshal.ReleaseComObject(finder);
				if (callback != null)
				{
					callback.Dispose();
				}
				finder = null;
				callback = null;
			}
		}

		/// <summary>
		/// A duration counts as empty when it has no digit 1–9, e.g. "0:00:00" is empty and
		/// "0:00:05" is not.
		/// </summary>
		private static bool IsEmptyDuration(string duration)
		{
			foreach (char c in duration)
			{
				if (c >= '1' && c <= '9')
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// A null device is not reported as bad. STOPPED counts as bad only with an empty duration;
		/// TRANSITIONING and NO_MEDIA_PRESENT always count as bad.
		/// </summary>
		internal static bool IsBadState(UPnPDeviceSafe device)
		{
			if (device == null)
			{
				return false;
			}
			string state = device.GetState();
			if ("STOPPED".Equals(state))
			{
				return IsEmptyDuration(device.GetDuration());
			}
			return "TRANSITIONING".Equals(state) || "NO_MEDIA_PRESENT".Equals(state);
		}

		internal static bool IsPlaying(UPnPDeviceSafe device)
		{
			if (device == null)
			{
				return false;
			}
			return "PLAYING".Equals(device.GetState());
		}

		internal static bool IsPaused(UPnPDeviceSafe device)
		{
			if (device == null)
			{
				return false;
			}
			return "PAUSED_PLAYBACK".Equals(device.GetState());
		}

		/// <summary>
		/// Writes the transport state, status, play mode and current media info of one renderer to
		/// the log.
		/// </summary>
		internal static bool LogDeviceInfo(UPnPDeviceSafe device)
		{
			UPnPService service = null;
			if (device == null)
			{
				return false;
			}
			try
			{
				// The single argument "0" is the AVTransport InstanceID that every action here
				// addresses.
				object[] instanceArgs = new object[] { "0" };
				service = device.FindService("urn:schemas-upnp-org:service:AVTransport:1");
				if (service == null)
				{
					Logger.Default.LogError("\tAVTransport service not found for {0}", device.FriendlyName);
					return false;
				}
				object value = service.QueryStateVariable("TransportState");
				Logger.Default.LogError("\tTransport State is {0}", value);
				value = service.QueryStateVariable("TransportStatus");
				Logger.Default.LogError("\tTransport Status is {0}", value);
				value = service.QueryStateVariable("CurrentPlayMode");
				Logger.Default.LogError("\tPlay Mode is {0}", value);
				object output = null;
				service.InvokeAction("GetMediaInfo", instanceArgs, ref output);
				// Indices follow the order of GetMediaInfo's output arguments, so 1, 2, 4 and 6
				// are logged with the labels shown.
				object[] mediaInfo = output as object[];
				if (mediaInfo != null)
				{
					Logger.Default.LogError("\tMedia Duration: {0}", mediaInfo[1]);
					Logger.Default.LogError("\tPlay Medium: {0}", mediaInfo[6]);
					Logger.Default.LogError("\tCurrent URI: {0}", mediaInfo[2]);
					Logger.Default.LogError("\tNext URI: {0}", mediaInfo[4]);
				}
			}
			catch (COMException ex)
			{
				Logger.Default.LogError("\tError getting state information.\r\n\t: {1}", device.FriendlyName, ex.Message);
			}
			finally
			{
				if (service != null)
				{
					Marshal.ReleaseComObject(service);
				}
			}
			return false;
		}

		/// <summary>
		/// Sets a new current URI, and optionally a next URI, without starting playback; returns
		/// true once SetAVTransportURI succeeds.
		/// </summary>
		internal static bool QueueURL(UPnPDeviceSafe device, string url, string urlNext)
		{
			UPnPService service = null;
			if (device == null)
			{
				return false;
			}
			try
			{
				service = device.FindService("urn:schemas-upnp-org:service:AVTransport:1");
				if (service == null)
				{
					Logger.Default.LogDebug("AVTransport service not found for {0}", device.FriendlyName);
					return false;
				}
			}
			catch (COMException ex)
			{
				Logger.Default.LogError("Unable to load services for {0}. Device may have disconnected.\r\n\t: {1}", device.FriendlyName, ex.Message);
				return false;
			}
			try
			{
				object output = null;
				object[] uriArgs = new object[] { "0", url, "" };
				object[] pauseArgs = new object[] { "0" };
				Logger.Default.LogInfo("Queuing media to {0}", device.FriendlyName);
				object result;
				// A playing renderer is paused before its URI is replaced; any other state first
				// has its current URI cleared with an empty one.
				object state = service.QueryStateVariable("TransportState");
				if ("PLAYING".Equals(state))
				{
					Logger.Default.LogDebug("Pausing {0} prior to queue", device.FriendlyName);
					output = null;
					result = service.InvokeAction("Pause", pauseArgs, ref output);
				}
				else
				{
					object[] clearArgs = new object[] { "0", "", "" };
					output = null;
					result = service.InvokeAction("SetAVTransportURI", clearArgs, ref output);
				}
				output = null;
				result = service.InvokeAction("SetAVTransportURI", uriArgs, ref output);
				// A non-null return value from InvokeAction is treated as failure; results of the
				// pause, clear and next-URI calls are not checked.
				if (result != null)
				{
					Logger.Default.LogError("Error sending SetAVTransportURI to {0}. response = {1}", device.FriendlyName, result);
					return false;
				}
				// uriArgs is reused with only the URL slot changed, keeping the instance ID and
				// empty metadata.
				if (!string.IsNullOrEmpty(urlNext))
				{
					output = null;
					uriArgs[1] = urlNext;
					result = service.InvokeAction("SetNextAVTransportURI", uriArgs, ref output);
				}
				return true;
			}
			catch (COMException ex)
			{
				// ErrorCode & 0xFFFF keeps the low 16 bits, e.g. 0x80040200 becomes 0x200 (512).
				Logger.Default.LogError("Exception in Queue to {0}. {1}, {3}\r\n\turl: {2}", device.FriendlyName, ex.Message, url, ex.ErrorCode & 0xFFFF);
				if (ex.InnerException != null)
				{
					Logger.Default.LogError("Inner Exception  {0}, {1}", ex.InnerException.Message, ex.InnerException.HResult);
				}
				return false;
			}
			finally
			{
				if (service != null)
				{
					Marshal.ReleaseComObject(service);
				}
			}
		}

		/// <summary>
		/// Returns null on any failure, otherwise the TransportState string: either after Play, or
		/// unchanged when the flags stop it early.
		/// </summary>
		internal static string PlayURL(UPnPDeviceSafe device, string url, string urlNext = null, PlayFlags flags = PlayFlags.PLAYALWAYS)
		{
			UPnPService service = null;
			if (device == null)
			{
				return null;
			}
			try
			{
				service = device.FindService("urn:schemas-upnp-org:service:AVTransport:1");
				if (service == null)
				{
					Logger.Default.LogDebug("AVTransport service not found for {0}", device.FriendlyName);
					return null;
				}
			}
			catch (COMException ex)
			{
				Logger.Default.LogError("Unable to load services for {0}. Device may have disconnected.\r\n\t: {1}", device.FriendlyName, ex.Message);
				return null;
			}
			try
			{
				object output = null;
				object[] uriArgs = new object[] { "0", url, "" };
				object[] playArgs = new object[] { "0", "1" };
				object result;
				object state = service.QueryStateVariable("TransportState");
				// With ONLYIFNOTPLAYING on a PLAYING renderer, or ONLYIFPLAYING on one in any
				// other state, the current state is returned and no action is sent.
				if (flags != PlayFlags.PLAYALWAYS)
				{
					if ("PLAYING".Equals(state))
					{
						if (flags.HasFlag(PlayFlags.ONLYIFNOTPLAYING))
						{
							Logger.Default.LogInfo("{0} already playing", device.FriendlyName);
							return state.ToString();
						}
					}
					else if (flags.HasFlag(PlayFlags.ONLYIFPLAYING))
					{
						Logger.Default.LogInfo("{0} not playing, so will not continue", device.FriendlyName);
						return state.ToString();
					}
				}
				// A renderer that is not playing has both its current and next URIs cleared before
				// the new URI is set.
				if (!"PLAYING".Equals(state))
				{
					object[] clearArgs = new object[] { "0", "", "" };
					output = null;
					result = service.InvokeAction("SetAVTransportURI", clearArgs, ref output);
					result = service.InvokeAction("SetNextAVTransportURI", clearArgs, ref output);
				}
				Logger.Default.LogInfo("Playing media to {0}", device.FriendlyName);
				output = null;
				result = service.InvokeAction("SetAVTransportURI", uriArgs, ref output);
				if (result != null)
				{
					Logger.Default.LogError("Error using SetAVTransportURI to {0}. response = {1}", device.FriendlyName, result);
					return null;
				}
				if (!string.IsNullOrEmpty(urlNext))
				{
					output = null;
					uriArgs[1] = urlNext;
					result = service.InvokeAction("SetNextAVTransportURI", uriArgs, ref output);
				}
				else
				{
					// Without urlNext, the next URI is set empty so any earlier queued item does
					// not follow this one.
					output = null;
					uriArgs[1] = "";
					result = service.InvokeAction("SetNextAVTransportURI", uriArgs, ref output);
				}
				// REPEAT_ALL is requested only with LOOPIFPOSSIBLE, and a failure here does not
				// stop playback.
				if (flags.HasFlag(PlayFlags.LOOPIFPOSSIBLE))
				{
					output = null;
					object[] playModeArgs = new object[] { "0", "REPEAT_ALL" };
					result = service.InvokeAction("SetPlayMode", playModeArgs, ref output);
				}
				output = null;
				result = service.InvokeAction("Play", playArgs, ref output);
				if (result != null)
				{
					Logger.Default.LogError("Error using Play to {0}. response = {1}", device.FriendlyName, result);
					return null;
				}
				// State is read again after Play so the caller sees the renderer's state following
				// the command.
				state = service.QueryStateVariable("TransportState");
				return state.ToString();
			}
			catch (COMException ex)
			{
				Logger.Default.LogError("Exception in Play to {0}. {1}, {3}, {4}\r\n\turl: {2}", device.FriendlyName, ex.Message, url, ex.ErrorCode, ex.HResult);
				return null;
			}
			finally
			{
				if (service != null)
				{
					Marshal.ReleaseComObject(service);
				}
			}
		}
	}
}
