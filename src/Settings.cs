/*
 * Value reads and writes ConfigNode numbers in the invariant culture, so saves and settings files
 * parse the same in any locale. Settings holds the persistent preferences. Load fills them from
 * the user's file, or from Defaults.cfg when it is missing or defaults are requested. Clamp forces
 * every field into range before use and before saving, and Save writes the file through a
 * temporary copy.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace RecoveryFleet
{
    // Defaults.cfg holds the default values; PluginData holds the user's saved preferences.
    internal static class Value
    {
        /// <summary>
        /// The R format gives round-trip text, so reloaded values equal what was saved.
        /// </summary>
        internal static string Format(float n) => n.ToString("R", CultureInfo.InvariantCulture);
        internal static string Format(double n) => n.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// A missing, unparseable, NaN or infinite value yields the fallback.
        /// </summary>
        internal static float Float(ConfigNode n, string key, float fallback = 0)
        {
            return float.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                && !float.IsInfinity(value) && !float.IsNaN(value) ? value : fallback;
        }

        internal static double Double(ConfigNode n, string key, double fallback = 0)
        {
            return double.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                && !double.IsInfinity(value) && !double.IsNaN(value) ? value : fallback;
        }

        /// <summary>
        /// Parses in the current culture with no fallback parameter; any failure gives 0.
        /// </summary>
        internal static int Int(ConfigNode n, string key)
        {
            return int.TryParse(n.GetValue(key), out int value) ? value : 0;
        }

        internal static void Set(ConfigNode n, string key, float value) => n.AddValue(key, Format(value));
        internal static void Set(ConfigNode n, string key, double value) => n.AddValue(key, Format(value));
    }

    internal sealed class Settings
    {
        internal static readonly string Folder = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "RecoveryFleet");
        /// <summary>
        /// These initializers are the values used for any key the loaded file lacks, and for every
        /// key if loading fails.
        /// </summary>
        [Persistent] public bool enabled = true, automatic = true, crewOnly = true, tug = true, aircraft = true, effects = true, lights = true, mute;
        [Persistent] public int boats = 2, quality = 2, language;
        [Persistent] public float delay = 30, settle = 5, settleSpeed = 1.5f, waterLossGrace = 8, spawn = 800, boatSpawn = 500, tugStop = 150, boatStop = 7.5f;
        [Persistent] public float tugSpeed = 9, boatSpeed = 13, tugScale = .78f, boatScale = .56f, tugHeight, boatHeight;
        [Persistent] public float airRange = 980, airHeight = 62, airOrbit = 85, airSpeed = 34, airScale = 1, airAudio = .68f;
        [Persistent] public float foam = 1, spray = 1, wake = 20, rocking = 1, effectRange = 700, viewRange = 4000;
        [Persistent] public float master = .65f, tugAudio = .7f, boatAudio = .65f, waterAudio = .65f;
        [Persistent] public float depth = 1.25f, coastStep = 12, cameraClearance = 38;
        private static string UserFile => Path.Combine(Folder, "PluginData", "Settings.cfg");

        /// <summary>
        /// Any load failure is logged and the initializer values are kept. Clamp always runs, so
        /// callers never see an out-of-range value.
        /// </summary>
        internal static Settings Load(bool defaults = false)
        {
            Settings settings = new Settings();
            try
            {
                ConfigNode root = ConfigNode.Load(!defaults && File.Exists(UserFile) ? UserFile : Path.Combine(Folder, "Defaults.cfg"));
                ConfigNode node = root?.GetNode("RECOVERY_FLEET");
                if (node != null) ConfigNode.LoadObjectFromConfig(settings, node);
            }
            catch (Exception ex) { Debug.LogWarning("[RecoveryFleet] Settings: " + ex.Message); }
            settings.Clamp();
            return settings;
        }

        /// <summary>
        /// Clamps first, so the file never holds values that Load would change.
        /// </summary>
        internal void Save()
        {
            try
            {
                Clamp();
                Directory.CreateDirectory(Path.GetDirectoryName(UserFile));
                ConfigNode root = new ConfigNode();
                root.AddNode(ConfigNode.CreateConfigFromObject(this, new ConfigNode("RECOVERY_FLEET")));
                // Writing to a temporary file and then replacing or moving it means a failed write
                // leaves the previous settings file intact.
                string temporary = UserFile + ".tmp";
                if (!root.Save(temporary)) throw new IOException("Unable to write " + temporary);
                if (File.Exists(UserFile)) File.Replace(temporary, UserFile, null);
                else File.Move(temporary, UserFile);
            }
            catch (Exception ex) { Debug.LogWarning("[RecoveryFleet] Settings: " + ex.Message); }
        }

        /// <summary>
        /// NaN takes the fallback, while infinities clamp to the nearest bound.
        /// </summary>
        private static float Range(float value, float min, float max, float fallback)
            => float.IsNaN(value) ? fallback : Mathf.Clamp(value, min, max);

        /// <summary>
        /// For example, a boats value of 9 becomes 6, a delay of −5 becomes 0, and a NaN spawn
        /// becomes 800.
        /// </summary>
        internal void Clamp()
        {
            boats = Mathf.Clamp(boats, 0, 6);
            quality = Mathf.Clamp(quality, 1, 3);
            language = Mathf.Clamp(language, 0, 2);
            delay = Range(delay, 0, 180, 30);
            settle = Range(settle, 2, 20, 5);
            settleSpeed = Range(settleSpeed, .25f, 4, 1.5f);
            waterLossGrace = Range(waterLossGrace, 2, 30, 8);
            spawn = Range(spawn, 250, 2200, 800);
            boatSpawn = Range(boatSpawn, 100, 2200, 500);
            tugStop = Range(tugStop, 45, 300, 150);
            boatStop = Range(boatStop, 5, 35, 7.5f);
            tugSpeed = Range(tugSpeed, 2, 20, 9);
            boatSpeed = Range(boatSpeed, 2, 24, 13);
            tugScale = Range(tugScale, .35f, 2, .78f);
            boatScale = Range(boatScale, .35f, 2, .56f);
            tugHeight = Range(tugHeight, -3, 3, 0);
            boatHeight = Range(boatHeight, -3, 3, 0);
            airRange = Range(airRange, 340, 3000, 980);
            airHeight = Range(airHeight, 38, 250, 62);
            airOrbit = Range(airOrbit, 40, 260, 85);
            airSpeed = Range(airSpeed, 13, 65, 34);
            airScale = Range(airScale, .45f, 1.6f, 1);
            airAudio = Range(airAudio, 0, 1, .68f);
            foam = Range(foam, 0, 2, 1);
            spray = Range(spray, 0, 2, 1);
            wake = Range(wake, 4, 45, 20);
            rocking = Range(rocking, 0, 2, 1);
            effectRange = Range(effectRange, 150, 2000, 700);
            viewRange = Range(viewRange, 1000, 10000, 4000);
            master = Range(master, 0, 1, .65f);
            tugAudio = Range(tugAudio, 0, 1, .7f);
            boatAudio = Range(boatAudio, 0, 1, .65f);
            waterAudio = Range(waterAudio, 0, 1, .65f);
            depth = Range(depth, .25f, 5, 1.25f);
            coastStep = Range(coastStep, 4, 25, 12);
            cameraClearance = Range(cameraClearance, 15, 100, 38);
        }
    }
}
