/*
 * Entry point for the mod under UnityModManager: Load loads a Json library from the mod folder,
 * keeps the mod entry, and wires the toggle, settings GUI and save handlers. Turning the mod on
 * through OnToggle applies every Harmony patch in this assembly and creates steam_appid.txt in the
 * working directory if it is missing. Turning it off removes those patches. Mod, Settings and
 * SkipUpdateModsDict are static state shared with the settings screen and the updater, so Load has
 * to run before either of them.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using ADOFAI;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Networking;
using UnityModManagerNet;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static UnityModManagerNet.UnityModManager.ModEntry;

namespace AutoUpdate
{
    static class Main
    {
        internal static UnityModManager.ModEntry Mod;
        static Harmony _harmony;

        internal static bool IsEnabled { get; private set; }
        internal static MainSettings Settings { get; private set; }

        static void Load(UnityModManager.ModEntry modEntry)
        {
            // This runs first so the Json library is in the domain before any code that needs it.
            // The path is relative, so it resolves against the game's working directory.
            LoadAssembly("Mods/AutoUpdate/Newtonsoft.Json.dll");
            Mod = modEntry;
            Mod.OnToggle = OnToggle;
            Settings = UnityModManager.ModSettings.Load<MainSettings>(modEntry);
            Mod.OnGUI = Settings.OnGUI;
            Mod.OnSaveGUI = Settings.OnSaveGUI;
        }

        /// <summary>
        /// Loads the assembly from an in-memory byte array rather than by path. A missing file
        /// throws from the FileStream constructor, and Load stops there.
        /// </summary>
        static void LoadAssembly(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open))
            {
                byte[] rawAssembly = new byte[stream.Length];
                stream.Read(rawAssembly, 0, rawAssembly.Length);
                System.AppDomain.CurrentDomain.Load(rawAssembly);
            }
        }

        /// <summary>
        /// IsEnabled is set before patching so it already holds the requested state. Returning true
        /// tells UnityModManager the toggle was accepted.
        /// </summary>
        static bool OnToggle(UnityModManager.ModEntry modEntry, bool value)
        {
            IsEnabled = value;
            if (value) Start();
            else Stop(modEntry);
            return true;
        }

        static void Start()
        {
            _harmony = new Harmony(Mod.Info.Id);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            // The file is written only when absent, so an existing one is never overwritten.
            string path = Path.Combine(Path.GetFullPath("."), "steam_appid.txt");
            if (!File.Exists(path))
            {
                using (StreamWriter outputFile = File.CreateText(path))
                {
                    outputFile.WriteLine("977950");
                }
                Mod.Logger.Log("created steam_appid.txt");
            }
        }

        /// <summary>
        /// Start must have run first, because _harmony is only assigned there.
        /// </summary>
        static bool Stop(UnityModManager.ModEntry modEntry)
        {
            _harmony.UnpatchAll(Mod.Info.Id);
            _harmony = null;
            return true;
        }

        /// <summary>
        /// Maps each mod id to whether its update is skipped. Updater.CheckUpdates rebuilds it from
        /// Settings.SkipUpdateMods, and the settings toggles edit it.
        /// </summary>
        public static Dictionary<string, bool> SkipUpdateModsDict = new Dictionary<string, bool>();
    }
}
