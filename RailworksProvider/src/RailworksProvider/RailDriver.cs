/*
 * Loads the simulator's RailDriver64 DLL and mirrors its controllers into the static Data
 * dictionary, keyed by lower-case "dtrw/" names. Initialize must succeed before Update is polled.
 * Each Update compares the loco name with CurrentLoco and either rebuilds every entry or writes
 * queued values and reads current ones. LocoChanged reports a rebuild once, and Deinitialize
 * unloads the DLL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using NLog;

namespace RailworksProvider
{
    static class RailDriver
    {
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr _LoadLibrary(string dllPath);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
        static extern IntPtr _GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        static extern bool _FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        static extern int _GetLastError();

        /// <summary>
        /// A null pointer gives an empty string rather than null, so callers can test or split the
        /// result directly.
        /// </summary>
        private static string ConvertString(IntPtr strIn)
        {
            if (strIn == IntPtr.Zero)
                return String.Empty;

            return Marshal.PtrToStringAnsi(strIn);
        }

        /// <summary>
        /// Registry subkey under HKEY_LOCAL_MACHINE whose InstallLocation value gives the install
        /// directory when none is passed in.
        /// </summary>
        internal static string SteamInstallLocation = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Steam App 24010";
        static IntPtr railDriverDll = IntPtr.Zero;
        internal static Logger logger = LogManager.GetCurrentClassLogger();
        internal static Dictionary<string, RailWorksData> Data = new Dictionary<string, RailWorksData>(StringComparer.InvariantCultureIgnoreCase);
        static bool _LocoChanged = false;
        internal static string CurrentLoco = string.Empty;

        internal static bool Initialize(string instDir)
        {
            var installDir = instDir;
            // An explicit directory skips the registry entirely; every failure path logs a warning
            // and returns false.
            if (string.IsNullOrEmpty(instDir))
            {
                if (!RegistrySettings.HasRegistryKey(RegistryHive.LocalMachine, "InstallLocation", SteamInstallLocation))
                {
                    logger.Warn("Couldn't get RailWorks Install Directory (Steam APP 24010) from Registry");
                    return false;
                }

                installDir = RegistrySettings.GetRegistryString(RegistryHive.LocalMachine, "InstallLocation", SteamInstallLocation);
                if (string.IsNullOrEmpty(installDir))
                {
                    logger.Warn("Couldn't get RailWorks Install Directory32 (Steam APP 24010) from Registry (InstallLocation)");
                    return false;
                }
            }
            if (!Directory.Exists(installDir))
            {
                logger.Warn("RailWorks Directory (" + installDir + ") does not exist or not accessible");
                return false;
            }

            // The DLL must sit in the plugins subfolder of the install directory.
            var dllPath = Path.Combine(installDir, "plugins", "RailDriver64.dll");
            if (!File.Exists(dllPath))
            {
                var errCode = _GetLastError();
                logger.Warn(string.Format("RailWorks RailDriver64 DLL not found ({0} 0x{1:x8}", errCode, errCode));
                return false;
            }

            railDriverDll = _LoadLibrary(dllPath);

            if (railDriverDll == IntPtr.Zero)
            {
                logger.Warn("RailWorks RailDriver64 DLL failed to load");
                return false;
            }

            logger.Info("RailDriver64 loaded");
            RailDriverImpl.SetRailDriverConnected(true);
            return true;
        }


        /// <summary>
        /// Calling it again, or with no DLL loaded, does nothing, because the handle is reset to
        /// zero after freeing.
        /// </summary>
        internal static void Deinitialize()
        {
            if(railDriverDll != IntPtr.Zero)
            {
                RailDriverImpl.SetRailDriverConnected(false);
                _FreeLibrary(railDriverDll);
                railDriverDll = IntPtr.Zero;
                logger.Info("RailDriver64 unloaded");
            }
        }

        internal static bool IsConnected => RailDriverImpl.GetRailSimConnected();
        /// <summary>
        /// Reading clears the flag, so only the first read after a change sees true; the worker
        /// reads it once per Update.
        /// </summary>
        internal static bool LocoChanged
        {
            get
            {
                var ret = _LocoChanged;
                _LocoChanged = false;
                return ret;
            }
            private set => _LocoChanged = value;
        }

        internal static void Update()
        {
            if (!IsConnected)
                return;

            var s = GetLocoName();
            // Any difference from the stored name rebuilds the controller table instead of writing
            // pending values, so SetValue requests queued on the old entries are dropped with
            // them.
            if (string.Compare(CurrentLoco, s) != 0)
            {
                LocoChanged = true;
                CurrentLoco = s;
                logger.Debug(() => "Loco Changed '" + CurrentLoco + "'");
                UpdateControllers();
            }
            else
                UpdateValues();
        }

        private static string GetLocoName()
        {
            var locoName = ConvertString(RailDriverImpl.GetLocoName());
            if (!string.IsNullOrEmpty(locoName))
            {
                // A name such as "A.:.B.:.C" splits into three parts and becomes "A C"; any other
                // shape, or an empty name, returns CurrentLoco so no change is detected.
                var splits = locoName.Split(new string[] { ".:." }, StringSplitOptions.None);
                if (splits.Length == 3)
                {
                    return MakeValidFilename(splits[0] + " " + splits[2]);
                }
            }
            return CurrentLoco;
        }

        private static void UpdateValues()
        {
            foreach (var dt in Data.Values)
            {
                // Queued writes are sent first and their flag cleared, so each accepted SetValue
                // is written once.
                if (dt.NeedSetValue)
                {
                    RailDriverImpl.SetControllerValue(dt.ID, dt.ValueToSet);
                    dt.NeedSetValue = false;
                    logger.Debug(() => string.Format("Set Data '{0}' = {1}", dt.DataName, dt.ValueToSet));
                }

                // Assigning Current marks the entry dirty only when it moved more than 0.001 from
                // the last reported value.
                dt.Current = RailDriverImpl.GetControllerValue(dt.ID, 0);
            }
        }

        static void UpdateControllers()
        {
            var controllerList = ConvertString(RailDriverImpl.GetControllerList());
            // Names are separated by "::" and the array index becomes the controller ID used in
            // later calls; an empty list still yields one element with an empty name.
            var ctrlArray = controllerList.Split(new string[] { "::" }, StringSplitOptions.None);
            Data.Clear();
            logger.Debug(controllerList);
            for (int id = 0; id < ctrlArray.Length; id++)
            {
                var dt = new RailWorksData()
                {
                    ID = id,
                    Name = ctrlArray[id].Trim(),
                };
                // A controller "Regulator" gets the key "dtrw/regulator"; a repeated name
                // overwrites the earlier entry in Data.
                dt.DataName = ("dtrw/" + dt.Name).ToLowerInvariant();

                // Arguments 0, 1 and 2 select the values stored as Current, Min and Max.
                dt.Current = RailDriverImpl.GetControllerValue(id, 0);
                dt.Min = RailDriverImpl.GetControllerValue(id, 1);
                dt.Max = RailDriverImpl.GetControllerValue(id, 2);
                // Marks the new entry dirty and takes its initial value as the change baseline.
                dt.SetDirty();

                Data[dt.DataName] = dt;
                logger.Debug(() => string.Format("Add Data '{0}' {1} {2} {3}", dt.DataName, dt.Current, dt.Min, dt.Max));
            }
        }

        public static string MakeValidFilename(string input)
        {
            string ret = input;
            // Each invalid file name character becomes an underscore, so "A: B" becomes "A_ B".
            Path.GetInvalidFileNameChars().ForEach(c => ret = ret.Replace(c, '_'));
            return ret;
        }
    }
}
