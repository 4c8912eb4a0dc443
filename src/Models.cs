/*
 * Loads fleet ship models from a compact binary format plus PNG textures in the add-on's
 * PluginData/Models folder, turning each model into a Hull of mesh sections with Standard-shader
 * materials. Each hull is read on first request and then cached. Every mesh, material and texture
 * created passes through Own, so Dispose can destroy them all together. Hull.Attach builds a
 * GameObject tree under a parent and groups spinning sections under per-rotor pivot transforms
 * that the caller can turn. Malformed data throws InvalidDataException instead of yielding a
 * partial hull.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RecoveryFleet
{
    internal sealed class Models : IDisposable
    {
        /// <summary>
        /// Unity does not release created meshes, materials and textures on its own, so all of them
        /// are gathered here for Dispose.
        /// </summary>
        private readonly List<UnityEngine.Object> assets = new List<UnityEngine.Object>();
        /// <summary>
        /// Textures are cached by model key and index, so materials that share a texture file load
        /// it only once.
        /// </summary>
        private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        private readonly string folder = Path.Combine(Settings.Folder, "PluginData", "Models");
        private Hull tug, boat, helicopter;

        /// <summary>
        /// If Read throws, the field stays null, and the next request tries the file again.
        /// </summary>
        internal Hull Get(bool isTug) { return isTug ? (tug ?? (tug = Read("tow"))) : (boat ?? (boat = Read("zodiac"))); }
        internal Hull Helicopter() { return helicopter ?? (helicopter = Read("seahawk")); }
        private T Own<T>(T asset) where T : UnityEngine.Object { assets.Add(asset); return asset; }

        private Hull Read(string key)
        {
            // The shader is checked before any file is opened, because every material depends on
            // it.
            Shader shader = Shader.Find("Standard");
            if (shader == null || !shader.isSupported) throw new InvalidDataException("Unity Standard shader unavailable.");
            using (FileStream stream = File.OpenRead(Path.Combine(folder, key + ".rfmesh")))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // The first four bytes must equal a fixed format tag.
                if (reader.ReadUInt32() != 0x324D4652u) throw new InvalidDataException("Invalid mesh header: " + key);
                // Material count must be 1–32 and section count 1–64; all material records come
                // before the section records.
                Material[] materials = new Material[ReadCount(reader, 32)];
                Hull hull = new Hull(ReadCount(reader, 64));
                for (int i = 0; i < materials.Length; i++) materials[i] = ReadMaterial(reader, key, shader, i);
                for (int i = 0; i < hull.Sections.Length; i++)
                {
                    int materialIndex = reader.ReadInt32();
                    // The vertex count is capped at 65535 because indices are read as 16-bit
                    // values.
                    int vertexCount = ReadCount(reader, ushort.MaxValue);
                    int indexCount = ReadCount(reader, 1000000);
                    int flags = reader.ReadInt32();
                    Vector3 pivot = ReadVector(reader);
                    int rotor = reader.ReadInt32();
                    // Rejects a bad material index, a rotor above 2, an index count that is not
                    // whole triangles, and any flag bit beyond 1 (UVs) and 2 (tangents). For
                    // example, flags 3 reads both, and flags 4 throws.
                    if (materialIndex < 0 || materialIndex >= materials.Length || rotor < 0 || rotor > 2 || indexCount % 3 != 0 || (flags & ~3) != 0)
                        throw new InvalidDataException("Invalid mesh section.");
                    Mesh mesh = Own(new Mesh { name = key + i });
                    Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
                    // Data follows in this order: all positions, all normals, then UVs and
                    // tangents if their flags are set, then the indices.
                    for (int v = 0; v < vertexCount; v++) vertices[v] = ReadVector(reader);
                    for (int v = 0; v < vertexCount; v++) normals[v] = ReadVector(reader);
                    mesh.vertices = vertices; mesh.normals = normals;
                    if ((flags & 1) != 0)
                    {
                        Vector2[] uv = new Vector2[vertexCount];
                        for (int v = 0; v < vertexCount; v++) uv[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                        mesh.uv = uv;
                    }
                    if ((flags & 2) != 0)
                    {
                        Vector4[] tangents = new Vector4[vertexCount];
                        for (int v = 0; v < vertexCount; v++) tangents[v] = new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        mesh.tangents = tangents;
                    }
                    int[] triangles = new int[indexCount];
                    for (int t = 0; t < indexCount; t++)
                    {
                        triangles[t] = reader.ReadUInt16();
                        // Indices are checked against this section's own vertex count.
                        if (triangles[t] >= vertexCount) throw new InvalidDataException("Invalid vertex index.");
                    }
                    // The third argument recomputes bounds from the triangles.
                    // UploadMeshData(true) sends the mesh to the GPU and drops the CPU copy, so
                    // the mesh can no longer be read or edited.
                    mesh.SetTriangles(triangles, 0, true); mesh.UploadMeshData(true);
                    hull.Sections[i] = new Section { mesh = mesh, material = materials[materialIndex], pivot = pivot, rotor = rotor };
                }
                // Any bytes left after the last section make the file invalid.
                if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected end of mesh.");
                Debug.Log("[RecoveryFleet] Loaded " + key + " (" + hull.Sections.Length + " mesh sections).");
                return hull;
            }
        }
        private Material ReadMaterial(BinaryReader reader, string key, Shader shader, int index)
        {
            // Material record: RGBA color, metallic, roughness, emission RGB, mode, cull flag, and
            // three texture indices where a negative value means none.
            Material material = Own(new Material(shader) { name = key + " material " + index });
            Color color = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            // Stored colors are treated as linear and converted when the project renders in gamma
            // space.
            material.color = QualitySettings.activeColorSpace == ColorSpace.Linear ? color : color.gamma;
            material.SetFloat("_Metallic", reader.ReadSingle());
            // The file stores roughness, and Standard wants smoothness, so 0.3 becomes 0.7.
            material.SetFloat("_Glossiness", 1f - reader.ReadSingle());
            Color emission = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            int mode = reader.ReadInt32();
            bool cull = reader.ReadInt32() != 0;
            int albedo = reader.ReadInt32(), metal = reader.ReadInt32(), normal = reader.ReadInt32();
            if (albedo >= 0) material.mainTexture = Texture(key, albedo, false, false);
            if (metal >= 0)
            {
                material.SetTexture("_MetallicGlossMap", Texture(key, metal, true, true));
                material.SetFloat("_GlossMapScale", 1f); material.EnableKeyword("_METALLICGLOSSMAP");
            }
            if (normal >= 0) { material.SetTexture("_BumpMap", Texture(key, normal, true, false)); material.EnableKeyword("_NORMALMAP"); }
            // Emission is enabled only when some component is positive, and it is dimmed to 15%.
            if (emission.maxColorComponent > 0f)
            {
                material.SetColor("_EmissionColor", emission * 0.15f);
                material.EnableKeyword("_EMISSION");
            }
            // A nonzero cull flag makes the material two-sided.
            if (cull) material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            // Mode 2 is alpha cutout, mode 1 is premultiplied transparency, and any other value
            // stays opaque. Setting _Mode alone does not change Standard's blending at runtime, so
            // the keywords, blend states and render queue are set by hand.
            if (mode == 2)
            {
                material.SetOverrideTag("RenderType", "TransparentCutout");
                material.SetFloat("_Mode", 1f);
                material.SetFloat("_Cutoff", 0.26f);
                material.SetInt("_ZWrite", 1);
                material.EnableKeyword("_ALPHATEST_ON");
                material.renderQueue = 2451; // AlphaTest
            }
            else if (mode == 1)
            {
                material.SetOverrideTag("RenderType", "Transparent");
                material.SetFloat("_Mode", 3f);
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetInt("_ZWrite", 0);
                material.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                material.renderQueue = 3000; // Transparent
            }
            return material;
        }
        private Texture2D Texture(string key, int index, bool linear, bool metal)
        {
            // Texture files are named by model key and index, for example tow_0.png.
            string name = key + "_" + index; Texture2D cached;
            if (textures.TryGetValue(name, out cached)) return cached;
            // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the
            // image. The linear flag keeps data textures such as metallic and normal maps free of
            // sRGB conversion.
            Texture2D texture = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name, anisoLevel = 4 });
            if (!texture.LoadImage(File.ReadAllBytes(Path.Combine(folder, name + ".png")))) throw new InvalidDataException("Unreadable texture: " + name);
            if (metal)
            {
                Color32[] pixels = texture.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = new Color32(pixels[i].b, 0, 0, (byte)(255 - pixels[i].g));
                // Mipmaps are rebuilt because the pixels changed; both Apply calls make the
                // texture non-readable to free CPU memory.
                texture.SetPixels32(pixels); texture.Apply(true, true);
            }
            else texture.Apply(false, true);
            textures.Add(name, texture); return texture;
        }
        private static Vector3 ReadVector(BinaryReader reader) { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
        /// <summary>
        /// Every count must lie between 1 and the given maximum, so empty or negative counts are
        /// rejected.
        /// </summary>
        private static int ReadCount(BinaryReader reader, int max) { int count = reader.ReadInt32(); if (count < 1 || count > max) throw new InvalidDataException("Invalid resource count."); return count; }
        /// <summary>
        /// The null test uses Unity's overloaded equality, so assets that were already destroyed
        /// are skipped.
        /// </summary>
        public void Dispose() { foreach (UnityEngine.Object asset in assets) if (asset != null) UnityEngine.Object.Destroy(asset); assets.Clear(); textures.Clear(); }

        internal sealed class Hull
        {
            internal readonly Section[] Sections;
            internal Hull(int count) { Sections = new Section[count]; }
            /// <summary>
            /// The rotors array needs two slots: rotor 1 uses slot 0 and rotor 2 uses slot 1. Each
            /// slot is created on first use at that section's pivot and shared by later sections of
            /// the same rotor. A slot the caller has already filled is reused.
            /// </summary>
            internal Transform Attach(Transform parent, Transform[] rotors)
            {
                Transform root = new GameObject("Hull").transform; root.SetParent(parent, false);
                foreach (Section section in Sections)
                {
                    GameObject part = new GameObject(section.material.name);
                    if (section.rotor > 0)
                    {
                        int index = section.rotor - 1;
                        if (rotors[index] == null)
                        {
                            rotors[index] = new GameObject("Screw " + section.rotor).transform;
                            rotors[index].SetParent(root, false);
                            rotors[index].localPosition = section.pivot;
                        }
                        part.transform.SetParent(rotors[index], false);
                    }
                    else part.transform.SetParent(root, false);
                    part.AddComponent<MeshFilter>().sharedMesh = section.mesh;
                    MeshRenderer renderer = part.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = section.material;
                    // Shadows and light probes are turned off for these renderers, while
                    // reflection probes are blended.
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                    renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;
                }
                return root;
            }
        }
        /// <summary>
        /// A rotor of 0 means the section is fixed to the hull root; 1 or 2 places it under that
        /// spinning group.
        /// </summary>
        internal struct Section { internal Mesh mesh; internal Material material; internal Vector3 pivot; internal int rotor; }
    }
}
