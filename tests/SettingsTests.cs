using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RecoveryFleet.Tests
{
    public class SettingsTests
    {
        private static readonly string UserFile = Path.Combine(Settings.Folder, "PluginData", "Settings.cfg");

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
            Assert.Equal(6, loaded.boats);
            Assert.Equal(800f, loaded.spawn);
        }
    }
}
