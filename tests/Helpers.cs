using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RecoveryFleet.Tests
{
    /// <summary>Starts the world as the example does, with the user's settings file removed, and reads private state.</summary>
    internal static class Helpers
    {
        internal static readonly string UserFile = Path.Combine(Settings.Folder, "PluginData", "Settings.cfg");
        internal static readonly string ModelsFolder = Path.Combine(Settings.Folder, "PluginData", "Models");

        internal static World Start(Action<Settings> configure = null)
        {
            // After the world: resetting it closes the last test's window, which saves its edits.
            var world = new World();
            if (File.Exists(UserFile)) File.Delete(UserFile);
            World.StartAddOn();
            configure?.Invoke(FlightFleet.Live.Options);
            return world;
        }

        internal static T Get<T>(this object target, string field)
            => (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

        internal static Operation Operation => FlightFleet.Live.Get<Operation>("operation");

        /// <summary>Runs the action with each file replaced by its bytes (removed for null), then puts the files back.</summary>
        internal static void WithFiles(Action action, params (string path, byte[] bytes)[] files)
        {
            var old = files.Select(f => File.Exists(f.path) ? File.ReadAllBytes(f.path) : null).ToArray();
            try
            {
                foreach (var (path, bytes) in files) if (bytes == null) File.Delete(path); else File.WriteAllBytes(path, bytes);
                action();
            }
            finally
            {
                for (int i = 0; i < files.Length; i++) if (old[i] != null) File.WriteAllBytes(files[i].path, old[i]); else File.Delete(files[i].path);
            }
        }
    }
}
