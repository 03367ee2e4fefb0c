/*
 * Both methods open keyPath under the hive's default registry view. A missing key or value gives
 * false or null instead of throwing, and a value that is not a string reads as null.
 */
using Microsoft.Win32;

namespace RailworksProvider
{
    static class RegistrySettings
    {
        internal static bool HasRegistryKey(RegistryHive hive, string valueName, string keyPath)
        {
            using (var key = RegistryKey.OpenBaseKey(hive, RegistryView.Default).OpenSubKey(keyPath))
                return key?.GetValue(valueName) != null;
        }

        internal static string GetRegistryString(RegistryHive hive, string valueName, string keyPath)
        {
            using (var key = RegistryKey.OpenBaseKey(hive, RegistryView.Default).OpenSubKey(keyPath))
                return key?.GetValue(valueName) as string;
        }
    }
}
