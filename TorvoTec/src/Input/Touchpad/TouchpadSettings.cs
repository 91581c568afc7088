/*
 * Reads the current touchpad settings into one immutable snapshot. The first source to work is
 * used: SystemParametersInfoW, then the PrecisionTouchPad key under the current user, then fixed
 * defaults. Source records which one that was, and fields a source cannot supply are null.
 * RegistryWatch watches that same key and calls back on each value change by re-arming a one-shot
 * native notification every time it fires.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace TorvoTec.Input.Touchpad;

/// <summary>
/// Source is "spi", "registry" or "default". Nullable fields are null when that source has no such
/// data.
/// </summary>
internal sealed record TouchpadSettingsSnapshot(
    string Source,
    bool? Present, bool? LegacyPresent, bool? ExternalMouse,
    bool? Enabled, bool? Active,
    bool Pan, bool Zoom, bool Reversed, int? MaxContacts,
    int? Sensitivity, int? CursorSpeed, bool Tap,
    bool TwoFingerTap, bool LeaveOnWithMouse);

internal static class TouchpadSettings
{
    private const uint SPI_GETTOUCHPADPARAMETERS = 174;
    private const uint TOUCHPAD_PARAMETERS_LATEST_VERSION = 1;
    private const string KeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad";

    /// <summary>
    /// Sequential layout of eleven uint fields makes Marshal.SizeOf 44 bytes, which is passed as
    /// the buffer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TOUCHPAD_PARAMETERS
    {
        public uint versionNumber, maxSupportedContacts, legacyTouchpadFeatures,
                    presence, behaviour, sensitivityLevel, cursorSpeed,
                    feedbackIntensity, clickForceSensitivity, rightClickZoneWidth,
                    rightClickZoneHeight;
    }

    public static TouchpadSettingsSnapshot Read()
    {
        // The version goes in with the by-ref struct; the other fields start at zero and are
        // filled in only by a successful call.
        var parameters = new TOUCHPAD_PARAMETERS
        {
            versionNumber = TOUCHPAD_PARAMETERS_LATEST_VERSION
        };
        // On a false return the method falls through to the registry.
        if (SystemParametersInfoW(SPI_GETTOUCHPADPARAMETERS,
                (uint)Marshal.SizeOf<TOUCHPAD_PARAMETERS>(), ref parameters, 0))
        {
            // Presence bits 0x1, 0x2, 0x4, 0x8 and 0x10 map in order to Present, LegacyPresent,
            // ExternalMouse, Enabled and Active. For example, presence 0x3 sets only Present and
            // LegacyPresent. Behaviour bits fill the gesture flags the same way.
            return new TouchpadSettingsSnapshot("spi",
                (parameters.presence & 0x1) != 0, (parameters.presence & 0x2) != 0,
                (parameters.presence & 0x4) != 0, (parameters.presence & 0x8) != 0,
                (parameters.presence & 0x10) != 0, (parameters.behaviour & 0x080) != 0,
                (parameters.behaviour & 0x100) != 0, (parameters.behaviour & 0x200) != 0,
                (int)parameters.maxSupportedContacts, (int)parameters.sensitivityLevel,
                (int)parameters.cursorSpeed, (parameters.behaviour & 0x004) != 0,
                (parameters.behaviour & 0x010) != 0, (parameters.behaviour & 0x001) != 0);
        }

        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath);
        // With neither SPI nor the key available, gesture flags default to on and scroll reversal
        // to off.
        if (key is null)
        {
            return new TouchpadSettingsSnapshot("default",
                null, null, null, null, null, true, true, false,
                null, null, null, true, true, true);
        }

        // The registry has no presence or contact data, so those stay null. Sensitivity is taken
        // from the AAPThreshold value.
        return new TouchpadSettingsSnapshot("registry",
            null, null, null, null, null,
            Flag(key, "PanEnabled", true), Flag(key, "ZoomEnabled", true),
            Flag(key, "ScrollDirection", false), null, Number(key, "AAPThreshold"),
            Number(key, "CursorSpeed"), Flag(key, "TapsEnabled", true),
            Flag(key, "TwoFingerTapEnabled", true), Flag(key, "LeaveOnWithMouse", true));
    }

    /// <summary>
    /// Only a DWORD, read back as a boxed int, counts: 0 gives false and any other value gives
    /// true. A missing value or one of another type gives the given default.
    /// </summary>
    private static bool Flag(RegistryKey key, string name, bool absent) =>
        key.GetValue(name) is int value ? value != 0 : absent;

    private static int? Number(RegistryKey key, string name) =>
        key.GetValue(name) is int value ? value : null;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfoW(uint action, uint param,
        ref TOUCHPAD_PARAMETERS parameters, uint winIni);

    [DllImport("advapi32.dll")]
    private static extern int RegNotifyChangeKeyValue(SafeRegistryHandle key,
        bool watchSubtree, uint filter, SafeWaitHandle hEvent, bool asynchronous);
    /// <summary>
    /// LAST_SET reports writes to values of the key itself. THREAD_AGNOSTIC ties the notification
    /// to the event rather than the calling thread, since re-arming happens on thread-pool threads.
    /// </summary>
    private const uint REG_NOTIFY_CHANGE_LAST_SET = 4, REG_NOTIFY_THREAD_AGNOSTIC = 0x10000000;

    public sealed class RegistryWatch : IDisposable
    {
        private readonly RegistryKey? _key;
        private readonly ManualResetEvent _signal = new(false);
        private readonly Action _changed;
        private readonly Action<Exception> _failed;
        private readonly object _sync = new();
        private RegisteredWaitHandle? _wait;
        private bool _disposed;

        public RegistryWatch(Action changed, Action<Exception> failed)
        {
            _changed = changed;
            _failed = failed;
            // The key is opened for reading only. If it is missing, _key stays null, Arm returns
            // false, and no callback ever fires.
            _key = Registry.CurrentUser.OpenSubKey(KeyPath,
                RegistryKeyPermissionCheck.ReadSubTree,
                RegistryRights.ExecuteKey);
            Arm();
        }

        /// <summary>
        /// The event is reset before each native registration so a leftover signal cannot fire
        /// early. The wait is registered with executeOnlyOnce, so every signal needs another Arm.
        /// The lock keeps this from running during or after Dispose.
        /// </summary>
        private bool Arm()
        {
            lock (_sync)
            {
                if (_key is null || _disposed) return false;
                _signal.Reset();
                int status = RegNotifyChangeKeyValue(_key.Handle, false,
                    REG_NOTIFY_CHANGE_LAST_SET | REG_NOTIFY_THREAD_AGNOSTIC,
                    _signal.SafeWaitHandle, true);
                // A nonzero status registers no wait, so no further callbacks occur.
                if (status == 0)
                    _wait = ThreadPool.RegisterWaitForSingleObject(_signal,
                        OnSignal, null, -1, true);
                return true;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Re-arming before calling _changed means a change made
        /// during the callback is still noticed, and exceptions from either step go to _failed.
        /// </summary>
        private void OnSignal(object? state, bool timedOut)
        {
            try
            {
                // After Dispose, Arm returns false, so a late signal does not reach _changed.
                if (Arm()) _changed();
            }
            catch (Exception error)
            {
                _failed(error);
            }
        }

        /// <summary>
        /// Idempotent under the same lock as Arm. Unregister(null) does not wait for a callback
        /// that is already running, and such a callback stops at the _disposed check.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                _wait?.Unregister(null);
                _key?.Dispose();
                _signal.Dispose();
            }
        }
    }
}
