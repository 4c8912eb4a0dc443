/*
 * Checks the fleet's effects by starting a world through Helpers and advancing it with World.Run
 * or Engine.Step. The first test checks that ship audio sources play and then stop once the mute
 * option is set. The second checks that the spray field's single mesh carries foam and lamp
 * colours and that its object is hidden when the map view opens. The theory feeds hand-built WAV
 * files to SoundBank to test which formats it accepts. Internal objects are read by name through
 * Get.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RecoveryFleet.Tests
{
    public class EffectsTests
    {
        [Fact]
        public void ShipsMixTheirLoopsAndFallSilentWhenMuted()
        {
            var bank = new SoundBank();
            // Two calls with the same index must return the very same clip object, so the bank
            // hands out one shared instance.
            Assert.Same(bank.Get(0), bank.Get(0));
            Helpers.Start();
            World.Run(45);
            AudioSource[] sources = Helpers.Operation.Ships[1].Get<GameObject>("instance").GetComponents<AudioSource>();
            Assert.Equal(4, sources.Length);
            Assert.Contains(sources, source => source.isPlaying && source.volume > .01f);
            FlightFleet.Live.Options.mute = true;
            World.Run(3);
            Assert.All(sources, source => Assert.False(source.isPlaying));
        }

        [Fact]
        public void MovingShipsLeaveFoamAndShowLampsAtNightInOnePooledMeshClearedWhileHidden()
        {
            var world = Helpers.Start();
            world.Sun.position = new Vector3d(-1.4e10, 0, 0);
            World.Run(45);
            SprayField spray = Helpers.Operation.Get<SprayField>("spray");
            Mesh mesh = spray.Get<Mesh>("mesh");
            // Each quad uses six triangle indices and four colours. For example, 60 indices give
            // 10 quads, which give 40 colours, so pooled entries past the quads in use are left
            // out of the check.
            Color32[] shown = mesh.colors32.Take(mesh.triangles.Length / 6 * 4).ToArray();
            Assert.Contains(shown, color => color.r == 214 && color.g == 235);
            Assert.Contains(shown, color => color.r == 255 && color.g == 20);
            Assert.Contains(shown, color => color.r == 36 && color.g == 255);
            MapView.MapIsEnabled = true;
            Engine.Step(.02f);
            Assert.False(spray.Get<GameObject>("instance").activeSelf);
        }

        private static byte[] Wav(int channels, int bits, int rate, bool oddChunk)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(0x46464952); writer.Write(0); writer.Write(0x45564157);
            // A chunk with the odd size 3 is written with one padding byte, so the parser must
            // round odd sizes up to stay aligned.
            if (oddChunk) { writer.Write(0x5453494C); writer.Write(3); writer.Write(new byte[] { 1, 2, 3, 0 }); }
            writer.Write(0x20746d66); writer.Write(16); writer.Write((ushort)1); writer.Write((ushort)channels);
            // The byte rate and block align are fixed for 16-bit mono whatever channels and bits
            // are passed, so each test case varies only the field under test.
            writer.Write(rate); writer.Write(rate * 2); writer.Write((ushort)2); writer.Write((ushort)bits);
            // The eight data bytes are four little-endian 16-bit samples: 0, 16384, -16384 and
            // 32767. Divided by 32768, they give the floats asserted below.
            writer.Write(0x61746164); writer.Write(8); writer.Write(new byte[] { 0, 0, 0, 64, 0, 192, 255, 127 });
            return stream.ToArray();
        }

        [Theory]
        [InlineData(2, 16, 8000, false)]
        [InlineData(1, 8, 8000, false)]
        [InlineData(1, 16, 7999, false)]
        [InlineData(1, 16, 96001, false)]
        [InlineData(1, 16, 8000, true)]
        public void SoundBankTakesOnly16BitMonoPcmAndSkipsOddChunks(int channels, int bits, int rate, bool oddChunk)
        {
            Helpers.WithFiles(() =>
            {
                AudioClip clip = new SoundBank().Get(0);
                // Only 1 channel at 16 bits and 8000 Hz must load; rates of 7999 and 96001 must be
                // refused.
                bool valid = channels == 1 && bits == 16 && rate == 8000;
                Assert.Equal(valid, clip != null);
                if (!valid) return;
                var samples = new float[4];
                clip.GetData(samples, 0);
                Assert.Equal(new[] { 0f, .5f, -.5f, 32767 / 32768f }, samples);
            }, (Path.Combine(Settings.Folder, "PluginData", "Audio", "TugIdle.wav"), Wav(channels, bits, rate, oddChunk)));
        }
    }
}
