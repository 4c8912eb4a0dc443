/*
 * Checks the model loader. The shipped tug, boat and helicopter hulls must load and attach, and
 * hand-built .rfmesh files with one broken field each must be refused with InvalidDataException. A
 * file with three material modes, textures and rotors must build the expected materials and rotor
 * transforms. Helpers.WithFiles swaps the generated bytes in for the tow hull and its textures and
 * restores the originals afterwards, and disposing Models is checked to destroy what it built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using Xunit;

namespace RecoveryFleet.Tests
{
    public class ModelsTests
    {
        [Fact]
        public void ShippedModelsLoadAndAttach()
        {
            // Get(true), Get(false) and Helicopter() each return a hull. Each hull is attached
            // under a fresh parent with a two-slot rotor array, and its root must sit under that
            // parent with a mesh on its first child.
            using (var models = new Models())
                foreach (Models.Hull hull in new[] { models.Get(true), models.Get(false), models.Helicopter() })
                {
                    var parent = new GameObject("Ship").transform;
                    Transform root = hull.Attach(parent, new Transform[2]);
                    Assert.Equal(parent, root.parent);
                    Assert.NotNull(root.GetChild(0).gameObject.GetComponent<MeshFilter>().sharedMesh);
                }
        }

        /// <summary>
        /// Models.Get(true) reads this file in these tests, so writing it replaces the tow hull.
        /// </summary>
        private static readonly string TowFile = Path.Combine(Helpers.ModelsFolder, "tow.rfmesh");

        /// <summary>An .rfmesh file: materials of (mode, albedo, metal, normal texture, emission), one section a material.</summary>
        private static byte[] Rfmesh((int mode, int albedo, int metal, int normal, float emission)[] materials = null, uint header = 0x324D4652,
            int sectionCount = -1, int materialIndex = 0, int flags = 0, int rotor = 0, ushort lastIndex = 2, int extra = 0)
        {
            // The default is one material in mode 0 with no textures (index -1) and no emission.
            materials = materials ?? new[] { (0, -1, -1, -1, 0f) };
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // A negative sectionCount writes one section per material, which is the only count the
            // body of the file actually holds.
            writer.Write(header); writer.Write(materials.Length); writer.Write(sectionCount < 0 ? materials.Length : sectionCount);
            foreach (var m in materials)
            {
                foreach (float f in new[] { .5f, .5f, .5f, 1, 0, .3f, m.emission, m.emission, m.emission }) writer.Write(f);
                foreach (int i in new[] { m.mode, 1, m.albedo, m.metal, m.normal }) writer.Write(i);
            }
            for (int section = 0; section < materials.Length; section++)
            {
                // The material index is the section number plus materialIndex, so any nonzero
                // offset points past the last material. The 1, 2, 3 written next appear as the
                // first rotor's local position in the test below.
                foreach (int i in new[] { section + materialIndex, 3, 3, flags }) writer.Write(i);
                foreach (float f in new[] { 1f, 2, 3 }) writer.Write(f);
                // Each section's rotor is its section number plus rotor, so the malformed case
                // gives section 0 rotor 3.
                writer.Write(section + rotor);
                // Flag bit 1 adds 6 floats and bit 2 adds 12 to the base 18 per section, so flags
                // 3 writes 36.
                int floats = 18 + ((flags & 1) != 0 ? 6 : 0) + ((flags & 2) != 0 ? 12 : 0);
                for (int f = 0; f < floats; f++) writer.Write(0f);
                // The default last index 2 is accepted, and 3 is rejected as a vertex index.
                foreach (ushort index in new ushort[] { 0, 1, lastIndex }) writer.Write(index);
            }
            writer.Write(new byte[extra]);
            return stream.ToArray();
        }

        /// <summary>A 1x1 PNG of one colour (the decoder does not check the chunks' CRCs).</summary>
        private static byte[] Png(byte r, byte g, byte b, byte a)
        {
            var pixels = new MemoryStream();
            // The compressed data is a single scanline: a zero leading byte, then the four channel
            // values.
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, true)) zlib.Write(new byte[] { 0, r, g, b, a });
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            foreach (var (type, body) in new[] { ("IHDR", new byte[] { 0, 0, 0, 1, 0, 0, 0, 1, 8, 6, 0, 0, 0 }), ("IDAT", pixels.ToArray()), ("IEND", new byte[0]) })
            {
                // Each chunk is a 4-byte big-endian length with only its low byte set, then the
                // type, the body, and four zero bytes in place of the CRC.
                png.Write(new byte[] { 0, 0, 0, (byte)body.Length });
                png.Write(System.Text.Encoding.ASCII.GetBytes(type));
                png.Write(body);
                png.Write(new byte[4]);
            }
            return png.ToArray();
        }

        public static IEnumerable<object[]> Malformed() => new[]
        {
            new object[] { Rfmesh(header: 0x12345678) }, // header
            new object[] { Rfmesh(new (int, int, int, int, float)[0]) }, // no materials
            new object[] { Rfmesh(sectionCount: 65) }, // 65 sections
            new object[] { Rfmesh(flags: 4) }, // flag bit 4
            new object[] { Rfmesh(materialIndex: 1) }, // material index
            new object[] { Rfmesh(rotor: 3) }, // rotor 3
            new object[] { Rfmesh(lastIndex: 3) }, // vertex index
            new object[] { Rfmesh(extra: 1) }, // bytes left over
        };

        [Theory]
        [MemberData(nameof(Malformed))]
        public void MalformedModelsAreRejected(byte[] file)
        {
            Helpers.WithFiles(() => Assert.Throws<InvalidDataException>(() => new Models().Get(true)), (TowFile, file));
        }

        [Fact]
        public void MaterialModesTexturesAndRotorsAreBuiltAndDisposeReleasesThem()
        {
            string Texture(int index) => Path.Combine(Helpers.ModelsFolder, "tow_" + index + ".png");
            // Modes 0, 1 and 2 give the opaque, transparent and cutout materials. Material 0 takes
            // texture 0 as albedo, material 1 takes texture 2 as normal map with emission 1, and
            // material 2 takes texture 1 as metallic map.
            byte[] file = Rfmesh(new[] { (0, 0, -1, -1, 0f), (1, -1, -1, 2, 1f), (2, -1, 1, -1, 0f) }, flags: 3);
            Helpers.WithFiles(() =>
            {
                var models = new Models();
                Models.Hull hull = models.Get(true);
                Material opaque = hull.Sections[0].material, transparent = hull.Sections[1].material, cutout = hull.Sections[2].material;
                Assert.Equal(2000, opaque.renderQueue);
                Assert.NotNull(opaque.mainTexture);
                Assert.Equal(3000, transparent.renderQueue);
                Assert.Equal("Transparent", transparent.GetTag("RenderType", false));
                Assert.True(transparent.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON") && transparent.IsKeywordEnabled("_NORMALMAP") && transparent.IsKeywordEnabled("_EMISSION"));
                Assert.Equal(2451, cutout.renderQueue);
                Assert.Equal("TransparentCutout", cutout.GetTag("RenderType", false));
                Assert.True(cutout.IsKeywordEnabled("_ALPHATEST_ON") && cutout.IsKeywordEnabled("_METALLICGLOSSMAP"));
                var metal = (Texture2D)cutout.GetTexture("_MetallicGlossMap");
                // tow_1.png holds (10, 20, 30, 40), so the metallic map is built from that file
                // rather than loaded unchanged.
                Assert.Equal(new Color32(30, 0, 0, 235), metal.GetPixels32()[0]);

                var rotors = new Transform[2];
                Transform root = hull.Attach(new GameObject("Ship").transform, rotors);
                Assert.Equal(new Vector3(1, 2, 3), rotors[0].localPosition);
                Assert.Equal(root, rotors[1].parent);
                Assert.Equal(1, rotors[1].childCount);

                models.Dispose();
                // Destroyed Unity objects compare equal to null, which is how the release done by
                // Dispose is observed.
                Assert.True(hull.Sections[0].mesh == null && opaque == null && metal == null);
            }, (TowFile, file), (Texture(0), Png(1, 2, 3, 4)), (Texture(1), Png(10, 20, 30, 40)), (Texture(2), Png(5, 6, 7, 8)));
        }
    }
}
