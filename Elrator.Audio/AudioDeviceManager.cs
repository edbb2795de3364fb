/*
 * Lists active capture and render endpoints through one shared MMDeviceEnumerator, with the
 * session default first and names containing "USB" next. Device choice always goes through
 * ResolveDevice: an active preferred ID wins, then the default if it looks like USB or several
 * explorer sessions exist, then the first USB endpoint, then the default anyway. The volume
 * methods resolve a device on every call, so they follow default changes, and release it after.
 * The constructor registers for endpoint notifications, which raise DevicesChanged, and Dispose
 * unregisters them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NAudio.CoreAudioApi;

namespace Elrator.Audio
{
    /// <summary>
    /// IsUsb only means the friendly name contains "USB", ignoring case, and IsDefault means the ID
    /// matches the session default chosen by GetSessionDefaultEndpoint.
    /// </summary>
    public sealed record AudioEndpointItem(string Id, string Name, bool IsUsb, bool IsDefault);

    public sealed class AudioDeviceManager : NAudio.CoreAudioApi.Interfaces.IMMNotificationClient, IDisposable
    {
        private readonly MMDeviceEnumerator _enumerator = new();

        public event Action? DevicesChanged;

        public AudioDeviceManager()
        {
            try
            {
                // A failed registration is swallowed, so listing and resolving still work but
                // DevicesChanged never fires.
                _enumerator.RegisterEndpointNotificationCallback(this);
            }
            catch { }
        }

        public List<AudioEndpointItem> GetCaptureDevices() => ListDevices(DataFlow.Capture);

        public List<AudioEndpointItem> GetRenderDevices() => ListDevices(DataFlow.Render);

        /// <summary>
        /// Counts distinct non-zero explorer session IDs, so sessions 1 and 2 give true and session
        /// 1 alone gives false; any outer failure gives false.
        /// </summary>
        private static bool IsMultiseatSessionHost()
        {
            try
            {
                var processes = Process.GetProcessesByName("explorer");
                var sessions = new HashSet<int>();
                foreach (var p in processes)
                {
                    try
                    {
                        // Session 0 is skipped, and a process whose SessionId throws is ignored
                        // rather than aborting the count.
                        if (p.SessionId > 0) sessions.Add(p.SessionId);
                    }
                    catch { }
                    finally { p.Dispose(); }
                }
                return sessions.Count > 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Communications is tried only when the Multimedia lookup throws; null when both throw.
        /// </summary>
        private MMDevice? GetSessionDefaultEndpoint(DataFlow flow)
        {
            try { return _enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia); } catch { }
            try { return _enumerator.GetDefaultAudioEndpoint(flow, Role.Communications); } catch { return null; }
        }

        private List<AudioEndpointItem> ListDevices(DataFlow flow)
        {
            var items = new List<AudioEndpointItem>();
            // Read before enumerating so each item can be flagged by ID; a null default flags
            // nothing.
            var defaultId = GetSessionDefaultEndpoint(flow)?.ID;
            try
            {
                // An exception partway through keeps the items already added.
                var collection = _enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active);
                foreach (var d in collection)
                {
                    var name = d.FriendlyName ?? "Audio Device";
                    bool isUsb = name.Contains("USB", StringComparison.OrdinalIgnoreCase);
                    items.Add(new AudioEndpointItem(d.ID, name, isUsb, d.ID == defaultId));
                }
            }
            catch { }
            // The sorts are stable, so enumeration order holds within each group: the default
            // first, then USB devices, then the rest.
            return items.OrderByDescending(d => d.IsDefault).ThenByDescending(d => d.IsUsb).ToList();
        }

        public MMDevice? ResolveCaptureDevice(string? preferredId = null)
            => ResolveDevice(DataFlow.Capture, preferredId);

        public MMDevice? ResolveRenderDevice(string? preferredId = null)
            => ResolveDevice(DataFlow.Render, preferredId);

        private MMDevice? ResolveDevice(DataFlow flow, string? preferredId)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(preferredId))
                {
                    // A stale or inactive preferred ID falls through to the automatic choice
                    // instead of failing.
                    var preferred = _enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active)
                        .FirstOrDefault(d => d.ID == preferredId);
                    if (preferred != null) return preferred;
                }

                var sessionDefault = GetSessionDefaultEndpoint(flow);
                if (sessionDefault is not null)
                {
                    // A non-USB default on a single-session machine loses to any active USB
                    // endpoint found below.
                    if ((sessionDefault.FriendlyName ?? "").Contains("USB", StringComparison.OrdinalIgnoreCase)
                        || IsMultiseatSessionHost())
                        return sessionDefault;
                }

                var usbCandidate = _enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active)
                    .FirstOrDefault(d => (d.FriendlyName ?? "").Contains("USB", StringComparison.OrdinalIgnoreCase));
                if (usbCandidate != null) return usbCandidate;

                // Still null when no default was readable and no USB endpoint exists.
                return sessionDefault;
            }
            catch { return null; }
        }

        public string GetBestHeadsetSummary(string? preferredCaptureId = null)
        {
            var cap = ResolveCaptureDevice(preferredCaptureId);
            return cap?.FriendlyName ?? "Tidak ada Headset/Mic aktif";
        }

        public int GetRenderVolumePercent(string? preferredId = null)
        {
            try
            {
                using var device = ResolveRenderDevice(preferredId);
                // 80 is returned both when no device exists and on error, so callers can't tell it
                // from a real 80%.
                if (device is null) return 80;
                // A scalar of 0.756 becomes 75.6, which rounds to 76.
                return (int)Math.Round(device.AudioEndpointVolume.MasterVolumeLevelScalar * 100f);
            }
            catch { return 80; }
        }

        public void SetRenderVolumePercent(int percent, bool forceUnmute = true, string? preferredId = null)
        {
            try
            {
                using var device = ResolveRenderDevice(preferredId);
                if (device is null) return;
                // Input is clamped first: 150 becomes 1.0 and -5 becomes 0.
                float limited = Math.Clamp(percent, 0, 100) / 100f;
                // Unmuting happens even when the level ends up unchanged.
                if (forceUnmute && device.AudioEndpointVolume.Mute) device.AudioEndpointVolume.Mute = false;
                // Differences of 0.015 or less aren't written: asking for 50 while the device
                // reads 0.51 writes nothing, while 0.52 is set to 0.50.
                if (Math.Abs(device.AudioEndpointVolume.MasterVolumeLevelScalar - limited) > 0.015f)
                    device.AudioEndpointVolume.MasterVolumeLevelScalar = limited;
            }
            catch { }
        }

        public int GetCaptureVolumePercent(string? preferredId = null)
        {
            try
            {
                using var device = ResolveCaptureDevice(preferredId);
                // 85 is returned both when no capture device exists and on error.
                if (device is null) return 85;
                return (int)Math.Round(device.AudioEndpointVolume.MasterVolumeLevelScalar * 100f);
            }
            catch { return 85; }
        }

        /// <summary>
        /// Uses the same clamp, unmute and 0.015 tolerance as the render setter, on the resolved
        /// capture endpoint.
        /// </summary>
        public void SetCaptureVolumePercent(int percent, bool forceUnmute = true, string? preferredId = null)
        {
            try
            {
                using var device = ResolveCaptureDevice(preferredId);
                if (device is null) return;
                float limited = Math.Clamp(percent, 0, 100) / 100f;
                if (forceUnmute && device.AudioEndpointVolume.Mute) device.AudioEndpointVolume.Mute = false;
                if (Math.Abs(device.AudioEndpointVolume.MasterVolumeLevelScalar - limited) > 0.015f)
                    device.AudioEndpointVolume.MasterVolumeLevelScalar = limited;
            }
            catch { }
        }

        /// <summary>
        /// Every notification becomes the same argument-less event, and listeners must query the
        /// devices again themselves.
        /// </summary>
        public void OnDeviceStateChanged(string deviceId, DeviceState newState) => DevicesChanged?.Invoke();
        public void OnDeviceAdded(string pwstrDeviceId) => DevicesChanged?.Invoke();
        public void OnDeviceRemoved(string deviceId) => DevicesChanged?.Invoke();
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) => DevicesChanged?.Invoke();
        /// <summary>
        /// Property changes such as a new friendly name aren't forwarded.
        /// </summary>
        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }

        public void Dispose()
        {
            // Unregisters before the enumerator is disposed; an unregistration error is swallowed
            // so disposal still happens.
            try { _enumerator.UnregisterEndpointNotificationCallback(this); } catch { }
            _enumerator.Dispose();
        }
    }
}
