using System;
using System.Runtime.InteropServices;

namespace RailworksProvider
{
    /// <summary>
    /// The simulator's RailDriver64.dll, which RailDriver.Initialize loads from its plugins folder.
    /// </summary>
    static class RailDriverImpl
    {
        private const string RailDriverDll = "RailDriver64.dll";

        [DllImport(RailDriverDll)]
        internal static extern void SetRailDriverConnected([MarshalAs(UnmanagedType.I1)] bool isConnected);

        [DllImport(RailDriverDll)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool GetRailSimConnected();

        /// <summary>
        /// "Provider.:.Product.:.Engine"
        /// </summary>
        [DllImport(RailDriverDll)]
        internal static extern IntPtr GetLocoName();

        /// <summary>
        /// Controller names joined by "::"; a controller's id is its index.
        /// </summary>
        [DllImport(RailDriverDll)]
        internal static extern IntPtr GetControllerList();

        /// <summary>
        /// type: 0 current, 1 minimum, 2 maximum
        /// </summary>
        [DllImport(RailDriverDll)]
        internal static extern float GetControllerValue(int controllerId, int type);

        [DllImport(RailDriverDll)]
        internal static extern void SetControllerValue(int controllerId, float value);
    }
}
