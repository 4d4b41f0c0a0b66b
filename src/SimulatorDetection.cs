/*
 * Finds the install folders of the simulators a caller asks for. PopulateSimList takes one flag
 * per simulator and uses a folder from overridePaths when one is given. Otherwise it looks the
 * folder up in the registry or, for MSFS, in the UserCfg.opt file. It keeps only folders that
 * exist. FindDirectory turns any look-up error into null, so a simulator that cannot be found is
 * left out of the list and raises no error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace MD11InstallManager
{
    public static class SimulatorDetection
    {
        public enum SimulatorType
        {
            Unknown,
            FSX,
            FSXSE,
            P3Dv1,
            P3Dv2,
            P3Dv3,
            P3Dv4,
            P3Dv5,
            P3Dv6,
            MSFS
        }

        public class Simulator
        {
            public SimulatorType Type;
            public string Directory;
        }

        // Simulator directories given on the command line, used instead of the detected ones
        public static Dictionary<SimulatorType, string> overridePaths = new Dictionary<SimulatorType, string>();

        public static List<Simulator> PopulateSimList(bool FSX, bool FSXSE, bool P3Dv1, bool P3Dv2, bool P3Dv3, bool P3Dv4, bool P3Dv5, bool P3Dv6, bool MSFS)
        {
            List<Simulator> simulators = new List<Simulator>();
            // The two arrays must stay in the same order, because wanted[i] decides whether
            // types[i] is looked up.
            bool[] wanted = new bool[] { FSX, FSXSE, P3Dv1, P3Dv2, P3Dv3, P3Dv4, P3Dv5, P3Dv6, MSFS };
            SimulatorType[] types = new SimulatorType[] { SimulatorType.FSX, SimulatorType.FSXSE, SimulatorType.P3Dv1, SimulatorType.P3Dv2, SimulatorType.P3Dv3, SimulatorType.P3Dv4, SimulatorType.P3Dv5, SimulatorType.P3Dv6, SimulatorType.MSFS };

            for (int i = 0; i < types.Length; i++)
            {
                if (!wanted[i])
                    continue;

                string directory;
                // An override replaces detection even when its folder is missing; such an entry is
                // then dropped by the existence check below, not replaced by the detected folder.
                if (!overridePaths.TryGetValue(types[i], out directory))
                    directory = FindDirectory(types[i]);

                if (!string.IsNullOrWhiteSpace(directory) && System.IO.Directory.Exists(directory))
                    simulators.Add(new Simulator { Type = types[i], Directory = directory });
            }

            return simulators;
        }

        private static string FindDirectory(SimulatorType type)
        {
            // A failed look-up means the simulator is not installed
            try
            {
                switch (type)
                {
                    case SimulatorType.FSX:
                        return ReadRegistry(RegistryHive.LocalMachine, "SOFTWARE\\Microsoft\\Microsoft Games\\Flight Simulator\\10.0", "SetupPath");
                    case SimulatorType.FSXSE:
                        return ReadRegistry(RegistryHive.CurrentUser, "SOFTWARE\\Microsoft\\Microsoft Games\\Flight Simulator - Steam Edition\\10.0", "AppPath");
                    case SimulatorType.P3Dv1:
                        return ReadRegistry(RegistryHive.LocalMachine, "SOFTWARE\\Lockheed Martin\\Prepar3D", "SetupPath");
                    case SimulatorType.MSFS:
                        return FindMSFSCommunityFolder();
                    default:
                        // This covers P3Dv2 to P3Dv6: Substring(4) takes what follows "P3Dv" in
                        // the enum name, so P3Dv4 reads the key "Prepar3D v4". Renaming these enum
                        // members would change the key.
                        return ReadRegistry(RegistryHive.LocalMachine, "SOFTWARE\\Lockheed Martin\\Prepar3D v" + type.ToString().Substring(4), "SetupPath");
                }
            }
            catch
            {
                return null;
            }
        }

        private static string ReadRegistry(RegistryHive hive, string keyPath, string valueName)
        {
            // The 64-bit view is tried first, then the 32-bit one, so a value written by either
            // kind of installer is found. A value that is empty, blank or not a string counts as
            // missing.
            foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = baseKey.OpenSubKey(keyPath))
                {
                    // OpenSubKey returns null when the key is absent, and the null-conditional
                    // turns that into a null value.
                    string value = key?.GetValue(valueName) as string;
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }

            return null;
        }

        private static string FindMSFSCommunityFolder()
        {
            // Microsoft Store install first, then Steam
            string[] userCfgFiles = new string[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages\\Microsoft.FlightSimulator_8wekyb3d8bbwe\\LocalCache\\UserCfg.opt"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator\\UserCfg.opt")
            };

            foreach (string userCfg in userCfgFiles)
            {
                if (!File.Exists(userCfg))
                    continue;

                foreach (string line in File.ReadAllLines(userCfg))
                {
                    string trimmed = line.Trim();
                    // The first matching line in the first file that exists wins. For a line such
                    // as InstalledPackagesPath "D:\Sim", the text after the key is trimmed and its
                    // quotes removed, which gives D:\Sim\Community.
                    if (trimmed.StartsWith("InstalledPackagesPath"))
                        return Path.Combine(trimmed.Substring("InstalledPackagesPath".Length).Trim().Trim('\"'), "Community");
                }
            }

            return null;
        }
    }
}
