/*
 * Checks that settings survive a save and load, that out-of-range or unreadable saved values come
 * back clamped, and that resetting restores Defaults.cfg.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RecoveryFleet.Tests
{
    public class SettingsTests
    {
        private static readonly string UserFile = Path.Combine(Settings.Folder, "PluginData", "Settings.cfg");

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts without a user file.
        /// </summary>
        public SettingsTests() { if (File.Exists(UserFile)) File.Delete(UserFile); }

        [Fact]
        public void SavedSettingsLoadEqualAndOutOfRangeValuesLoadClamped()
        {
            Settings saved = Settings.Load();
            saved.boats = 4; saved.mute = true; saved.spawn = 1234.5f; saved.boatScale = .9f;
            saved.Save();
            Settings loaded = Settings.Load();
            foreach (FieldInfo field in typeof(Settings).GetFields(BindingFlags.Instance | BindingFlags.Public))
                Assert.Equal(field.GetValue(saved), field.GetValue(loaded));

            File.WriteAllText(UserFile, "RECOVERY_FLEET\n{\n\tboats = 9\n\tspawn = NaN\n}\n");
            loaded = Settings.Load();
            // A saved boats value of 9 is clamped to 6, and an unreadable spawn falls back to 800.
            Assert.Equal(6, loaded.boats);
            Assert.Equal(800f, loaded.spawn);
        }

        [Fact]
        public void ResetAfterEditsBringsBackTheDefaultsFile()
        {
            Engine.Reset();
            FlightFleet fleet = new GameObject("Fleet").AddComponent<FlightFleet>();
            fleet.Options.boats = 5; fleet.Options.mute = true; fleet.Options.airOrbit = 200;
            fleet.ResetSettings();
            ConfigNode defaults = ConfigNode.Load(Path.Combine(Settings.Folder, "Defaults.cfg")).GetNode("RECOVERY_FLEET");
            foreach (FieldInfo field in typeof(Settings).GetFields(BindingFlags.Instance | BindingFlags.Public))
                Assert.Equal(defaults.GetValue(field.Name), Convert.ToString(field.GetValue(fleet.Options), CultureInfo.InvariantCulture));
        }
    }
}
