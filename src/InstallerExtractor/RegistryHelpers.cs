/*
 * Opens, reads and writes keys under HKEY_LOCAL_MACHINE in a chosen registry view. The default
 * view is 64-bit on a 64-bit OS and 32-bit otherwise, decided once and then cached.
 */
using System;
using Microsoft.Win32;

namespace InstallerExtractor
{
    internal static class RegistryHelpers
    {
        private static readonly Lazy<RegistryView> RegistryViewFactory = new Lazy<RegistryView>
            (
            () => Environment.Is64BitOperatingSystem
                          ? RegistryView.Registry64
                          : RegistryView.Registry32
            );

        private static RegistryView SystemView => RegistryViewFactory.Value;

        public static RegistryKey GetRegistryKey(string keyPath, RegistryView view, bool writable = false)
        {
            // With an empty path, the base key itself is returned and the caller owns it;
            // otherwise the base key is disposed after the subkey is opened, and the result is
            // null if the subkey does not exist.
            var rkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            if (string.IsNullOrEmpty(keyPath))
            {
                return rkey;
            }

            using (rkey)
            {
                return rkey.OpenSubKey(keyPath, writable);
            }
        }

        public static object GetRegistryValue(string keyPath, string keyName, RegistryView view)
        {
            using (var rkey = GetRegistryKey(keyPath, view))
            {
                // A missing key yields null rather than an exception.
                return rkey?.GetValue(keyName);
            }
        }

        public static void SetValueRegistryKey(string keyPath,
                                               string keyName,
                                               string value,
                                               RegistryView view,
                                               RegistryValueKind kind)
        {
            // CreateSubKey opens the key or creates it, so the write succeeds even when the path
            // is new.
            using (var rkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (var key = rkey.CreateSubKey(keyPath))
            {
                key?.SetValue(keyName, value, kind);
            }
        }

        public static void SetStringValue(string keyPath, string keyName, string value)
        {
            RegistryView rView;
            // The 32-bit view is tried first, then the system view; if the key exists in neither,
            // the system view is used.
            using (var rkey = GetRegistryKey32(keyPath) ?? GetRegistryKey(keyPath))
            {
                // Only the view is kept; this key is closed before the write, which reopens the
                // path in that view.
                rView = rkey?.View ?? SystemView;
            }
            SetValueRegistryKey(keyPath, keyName, value, rView, RegistryValueKind.String);
        }

        public static RegistryKey GetRegistryKey(string keyPath, bool writable = false)
        {
            return GetRegistryKey(keyPath, SystemView, writable);
        }

        public static RegistryKey GetRegistryKey32(string keyPath, bool writable = false)
        {
            return GetRegistryKey(keyPath, RegistryView.Registry32, writable);
        }
    }
}
