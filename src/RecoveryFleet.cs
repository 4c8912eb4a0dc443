/*
 * Simulates and draws a fleet of sea vessels, their sounds and their surface effects. Ship keeps
 * each vessel's 2D position, heading and velocity. Its Advance moves the vessel, with clearance
 * and water-corridor checks from Operation. Its Draw builds the vessel's object the first time it
 * is in view, rocks it on the waves, updates its ShipSound and feeds drops and lamps into a shared
 * SprayField. SoundBank loads the WAV clips that every ShipSound shares. SprayField keeps drops in
 * a ring buffer and lamps in a queue that its own Draw empties, so a frame's lamps must be queued
 * before that frame's SprayField.Draw.
 */
using System;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RecoveryFleet {
/// <summary>
/// One vessel. Point is its position on the sea plane, forward its unit heading and drift its real
/// velocity, which lags behind forward * speed. Slot is kept and saved but plays no part in
/// movement here.
/// </summary>
internal sealed class Ship {
    internal readonly bool Tug;
    internal readonly Vector2 Slot;
    internal Vector2 Point, Waypoint;
    internal bool HasWaypoint, Parked;
    /// <summary>
    /// Phase offset for the rocking sines, so that vessels with different indices do not bob in
    /// step.
    /// </summary>
    private readonly float seed;
    private Vector2 forward;
    private Vector2 drift;
    /// <summary>
    /// turn is a smoothed turn rate in -1..1 that heels the model in Draw. coastTimer spaces out
    /// the coast probes, and emission carries over fractions of a drop between frames.
    /// </summary>
    private float speed, turn, wave, coastTimer, emission;
    /// <summary>
    /// Seconds of unbroken stalling: stopped by the coast, blocked ahead or held off the keep-out
    /// zone. Any unblocked step resets it to 0.
    /// </summary>
    internal float BlockedTime { get; private set; }
    /// <summary>
    /// 1 when the last coast probe found a water corridor ahead, otherwise 0. It multiplies the
    /// target speed.
    /// </summary>
    private float oceanSpeed = 1;
    private GameObject instance;
    private Transform model;
    /// <summary>
    /// Filled by Attach. Even and odd slots spin in opposite directions.
    /// </summary>
    private readonly Transform[] rotors = new Transform[2];
    private float rotation;
    private ShipSound audio;
    private bool visible;
    internal Ship(bool tug, Vector2 point, Vector2 direction, Vector2 slot, int index) {
        // Index 0 gives seed 2.67 and index 1 gives 8.833.
        Tug = tug; Point = point; forward = direction; Slot = slot; seed = 2.67f + index * 6.163f;
    }
    /// <summary>
    /// Reads the keys that Save writes. Booleans count only when the value is exactly "True". A
    /// missing heading falls back to (0,1) before it is normalised.
    /// </summary>
    internal Ship(ConfigNode data, int index) : this(data.GetValue("tug") == "True",
        new Vector2(Value.Float(data, "x"), Value.Float(data, "y")),
        new Vector2(Value.Float(data, "fx", 0), Value.Float(data, "fy", 1)).normalized,
        new Vector2(Value.Float(data, "sx"), Value.Float(data, "sy", 1)).normalized, index) {
        // Out-of-range speed is clamped to 0..25. A drift longer than 25 (625 = 25²) is thrown
        // away, so a bad save cannot launch a vessel.
        speed = Mathf.Clamp(Value.Float(data, "speed"), 0f, 25f);
        drift = new Vector2(Value.Float(data, "vx"), Value.Float(data, "vy"));
        if (drift.sqrMagnitude > 625) drift = Vector2.zero;
        wave = Value.Float(data, "wave");
        Parked = data.GetValue("parked") == "True";
        HasWaypoint = data.GetValue("hasWaypoint") == "True";
        Waypoint = new Vector2(Value.Float(data, "wx"), Value.Float(data, "wy"));
    }
    /// <summary>
    /// seed, turn and the timers are not saved. seed comes back from the index, and the rest start
    /// again from zero.
    /// </summary>
    internal ConfigNode Save() {
        var n = new ConfigNode("SHIP");
        n.AddValue("tug", Tug ? "True" : "False");
        n.AddValue("parked", Parked ? "True" : "False");
        n.AddValue("hasWaypoint", HasWaypoint ? "True" : "False");
        Value.Set(n, "x", Point.x); Value.Set(n, "y", Point.y);
        Value.Set(n, "fx", forward.x); Value.Set(n, "fy", forward.y);
        Value.Set(n, "sx", Slot.x); Value.Set(n, "sy", Slot.y);
        Value.Set(n, "vx", drift.x); Value.Set(n, "vy", drift.y);
        Value.Set(n, "wx", Waypoint.x); Value.Set(n, "wy", Waypoint.y);
        Value.Set(n, "speed", speed); Value.Set(n, "wave", wave);
        return n;
    }
    /// <summary>
    /// Hull radius for clearance checks. At scale 1 it is 6.1 for a tug and 5.6 for a boat.
    /// </summary>
    internal float Radius(Settings s) { return (Tug ? 6.1f * s.tugScale : 5.6f * s.boatScale); }
    /// <summary>
    /// One movement step toward goal. Until the step ends, the vessel may not come within capsule +
    /// hull + 0.5 of target unless it is moving away. A vessel with no waypoint parks once it has
    /// arrived. A non-positive dt does nothing.
    /// </summary>
    internal void Advance(Operation op, Settings s, Vector2 goal, Vector2 target, float capsuleRadius, float dt) {
        if (dt <= 0) return;
        var to = goal - Point; float d = to.magnitude;
        float arrive = HasWaypoint ? 10 : 1.35f, accel = Tug ? .88f : 1.55f, brake = Tug ? 1.1f : 1.85f;
        float peak = Tug ? s.tugSpeed : s.boatSpeed, hull = Radius(s), channel = (Tug ? s.tugScale : s.boatScale) * 2.1f;
        // Hysteresis: a parked vessel stays parked until goal moves more than 2.55 away.
        if (Parked && d > 2.55f) Parked = false;
        // Only a vessel without a waypoint can park. The waypoint arrive distance of 10 only
        // shapes the slow-down.
        if (Parked || (!HasWaypoint && d < arrive && speed < .25f)) {
            Parked = true; speed = Mathf.MoveTowards(speed, 0, brake * dt);
            drift = Vector2.MoveTowards(drift, Vector2.zero, brake * dt); turn = Mathf.MoveTowards(turn, 0, 3 * dt); return;
        }
        var direction = d > .01f ? to / d : forward;
        coastTimer -= dt;
        // Probes at most every 0.4 s. Range is the stopping distance plus margin. A tug at speed 5
        // with brake 1.1 gives 25/2.2 + 2.25 + 2 ≈ 15.6, clipped to the distance to goal.
        if (coastTimer <= 0) {
            coastTimer = .4f;
            float range = Mathf.Max(3f, speed * speed / (2 * brake) + speed * .45f + 2);
            Vector2 probe = Point + forward * Mathf.Min(range, d);
            oceanSpeed = op.Water.Corridor(Point, probe, channel, s.depth, Mathf.Min(s.coastStep, 5)) ? 1 : 0;
        }
        // steering is in degrees per second. turn stores this step's rotation as a fraction of the
        // maximum, smoothed over time.
        float steering = Tug ? 17 : 33, angle = Vector2.SignedAngle(forward, direction);
        float rotate = Mathf.Clamp(angle, -steering * dt, steering * dt);
        turn = Mathf.Lerp(turn, rotate / (steering * dt), 1 - Mathf.Exp(-dt * 2f));
        forward = Water.Rotate(forward, rotate).normalized;
        // Throttle from alignment: a dot of 0.1 or less (about 84° off) gives 0, and straight
        // ahead gives 1.
        float throttle = Mathf.Clamp01((Vector2.Dot(forward, direction) - .1f) / .9f);
        // Speed from which braking still stops in time, at 80%. A boat with brake 1.85 at d = 10
        // gets sqrt(2·1.85·9.055) ≈ 5.79, times 0.8 ≈ 4.63, capped at peak.
        float targetSpeed = Mathf.Min(peak, Mathf.Sqrt(2 * brake * Mathf.Max(0, d - arrive * .7f)) * .8f);
        // Final approach: without a waypoint, a vessel 2 m out targets at most 1.24.
        if (!HasWaypoint) targetSpeed = Mathf.Min(targetSpeed, .62f * d);
        // Looks ahead along the heading by the hull plus about one second of travel, never past
        // goal.
        Vector2 nose = Point + forward * Mathf.Min(d, hull + speed * 1.1f);
        bool headingBlocked = !op.Clear(Point, nose, this, s, hull);
        // Tries one fixed veer side only: 35° for a tug, 52° for a boat. If that line is clear and
        // in water, the vessel turns up to 1.8× its normal rate and keeps at least 35% throttle,
        // then checks the new heading again.
        if (headingBlocked) {
            Vector2 veer = Water.Rotate(forward, Tug ? 35 : 52), test = Point + veer * (hull + 2);
            if (op.Clear(Point, test, this, s, hull) && op.Water.Corridor(Point, test, channel, s.depth, 4)) {
                forward = Water.Rotate(forward, Mathf.Min(steering * dt * 1.8f, Tug ? 35 : 52)).normalized;
                throttle = Mathf.Max(.35f, throttle);
                headingBlocked = !op.Clear(Point, Point + forward * (hull + 1), this, s, hull);
            }
        }
        // Coast ahead or an obstacle still in front brings the target speed to 0, and the vessel
        // brakes toward it.
        targetSpeed *= throttle * oceanSpeed * (headingBlocked ? 0 : 1);
        speed = Mathf.MoveTowards(speed, targetSpeed, (speed > targetSpeed ? brake : accel) * dt);
        // drift eases toward the heading velocity, so vessels slide through turns. The boat's rate
        // of 4 responds faster than the tug's 2.6.
        drift = Vector2.Lerp(drift, forward * speed, 1 - Mathf.Exp(-dt * (Tug ? 2.6f : 4f)));
        Vector2 candidate = Point + drift * dt;
        // Example: with capsule 10 and a boat hull of 5.6, gap is 16.1. A move counts as progress
        // if its segment stays that far from target, or if the vessel is already inside and moving
        // away.
        float gap = capsuleRadius + hull + .5f, parkDistance = (Point - target).magnitude;
        bool progress = Operation.SegmentDistance(target, Point, candidate) >= gap
            || (parkDistance < gap && (candidate - target).magnitude > parkDistance);
        // A move is taken only when it is clear and either the last probe found open water or a
        // short corridor check passes. Otherwise drift is zeroed so that no velocity builds up
        // against the obstacle.
        if (progress && op.Clear(Point, candidate, this, s, hull)
            && (oceanSpeed > 0 || op.Water.Corridor(Point, candidate, channel, s.depth, 3))) Point = candidate;
        else drift = Vector2.zero;
        BlockedTime = (oceanSpeed == 0 || headingBlocked || !progress) ? BlockedTime + dt : 0;
    }
    /// <summary>
    /// Remembers the wanted state even before the object exists, and calls SetActive only on a
    /// change.
    /// </summary>
    internal void Show(bool on) { if (visible == on) return; visible = on; if (instance != null) instance.SetActive(on); }
    /// <summary>
    /// Culled beyond viewRange. The object, model and sounds are made on the first frame in range,
    /// so vessels never seen cost nothing.
    /// </summary>
    internal void Draw(Settings s, Water water, Camera camera, Models models, SoundBank sounds,
                       SprayField effects, float sun, float dt) {
        Vector3 anchor = water.Point(Point, 0);
        float cameraSquared = (camera.transform.position - anchor).sqrMagnitude;
        if (cameraSquared > s.viewRange * s.viewRange) { Show(false); return; }
        if (instance == null) {
            instance = new GameObject(Tug ? "Recovery Fleet | Tug" : "Recovery Fleet | Zodiac");
            model = models.Get(Tug).Attach(instance.transform, rotors);
            audio = new ShipSound(instance, sounds, Tug);
        }
        Show(true);
        float scale = Tug ? s.tugScale : s.boatScale;
        wave += dt;
        // Sums of sines with non-harmonic frequencies give uneven bobbing. Each vessel's seed
        // shifts the phase.
        float waterSway = Mathf.Sin(wave * 1.74f + seed) * .66f + Mathf.Sin(wave * 2.67f + seed * .51f) * .34f;
        float pitch = Mathf.Sin(wave * 1.57f + seed) * 1.13f + Mathf.Sin(wave * 2.7f + seed) * .62f;
        float roll = Mathf.Sin(wave * 2.08f + seed) * 1.37f + Mathf.Sin(wave * 1.24f + seed) * .85f;
        // Tugs rock at 0.52 of the rocking setting and boats at 1.35.
        float amount = s.rocking * (Tug ? .52f : 1.35f);
        float y = (Tug ? s.tugHeight : s.boatHeight) + waterSway * .17f * amount;
        Vector3 normal = water.Normal(Point);
        Vector3 heading = Vector3.ProjectOnPlane(water.Direction(forward), normal);
        // Falls back to world forward when the heading lies almost along the surface normal, so
        // LookRotation gets a usable direction.
        if (heading.sqrMagnitude < .01f) heading = Vector3.ProjectOnPlane(Vector3.forward, normal);
        Quaternion surface = Quaternion.LookRotation(heading, normal);
        float motion = Mathf.Clamp01(drift.magnitude / (Tug ? s.tugSpeed : s.boatSpeed));
        instance.transform.SetPositionAndRotation(water.Point(Point, y), surface);
        model.localScale = Vector3.one * scale;
        // Heels into turns only while moving, so a vessel turning in place stays level.
        model.localRotation = Quaternion.Euler(pitch * amount, 0, roll * amount + turn * motion * (Tug ? 4 : 9) * s.rocking);
        // Rotors turn 100°/s at idle and reach 1200°/s on a tug or 2200°/s on a boat at full
        // motion. The angle wraps at 360.
        rotation = Mathf.Repeat(rotation + dt * (100 + motion * (Tug ? 1100 : 2100)), 360);
        for (int i = 0; i < rotors.Length; i++) if (rotors[i] != null) rotors[i].localRotation = Quaternion.Euler(0, 0, (i == 0 ? 1 : -1) * rotation);
        audio.Update(s, motion, cameraSquared, dt);
        // Sound is still updated out to viewRange; only effects stop at effectRange.
        if (effects == null || cameraSquared > s.effectRange * s.effectRange) return;
        if (s.effects && motion > .035f) {
            // Drop budget per second. With motion 1 and quality 1 it is 12 × 0.7 = 8.4 emits, and
            // the fraction carries over to later frames.
            emission += dt * (3 + 9 * motion) * (.4f + s.quality * .3f);
            while (emission >= 1) { emission--; effects.Emit(s, Point, forward, scale, Tug, motion); }
        }
        // Lights fade in from 0 at sun 0.045 to full at -0.09.
        if (s.lights && sun < .045f) effects.Lights(model, Tug, Mathf.InverseLerp(.045f, -.09f, sun));
    }
    internal void Dispose() { if (instance != null) Object.Destroy(instance); }
}
/// <summary>
/// Caches clips by index into Names. tried makes sure each file is attempted once, so a missing or
/// bad file stays null without being read again.
/// </summary>
internal sealed class SoundBank : IDisposable {
    private readonly AudioClip[] clips = new AudioClip[Names.Length];
    private readonly bool[] tried = new bool[Names.Length];
    internal AudioClip Get(int id) {
        if (tried[id]) return clips[id];
        tried[id] = true;
        try {
            string path = Path.Combine(Settings.Folder, "PluginData", "Audio", Names[id] + ".wav");
            if (!File.Exists(path)) return null;
            using (var stream = File.OpenRead(path))
            using (var reader = new BinaryReader(stream)) {
                // Checks the two header words and skips the size word between them.
                if (reader.ReadUInt32() != 0x46464952) throw new InvalidDataException("RIFF required.");
                reader.ReadUInt32();
                if (reader.ReadUInt32() != 0x45564157) throw new InvalidDataException("WAVE required.");
                ushort channels = 0, bits = 0, format = 0;
                int rate = 0; byte[] bytes = null;
                // Walks the chunks. Each has an 8-byte header, chunks of odd size are followed by
                // a pad byte, and unknown chunks are skipped. A sample chunk over 16,000,000 bytes
                // is not read, so the load fails below.
                while (stream.Position + 8 <= stream.Length) {
                    uint type = reader.ReadUInt32();
                    int size = reader.ReadInt32();
                    long next = stream.Position + size;
                    if (size < 0 || next > stream.Length) throw new InvalidDataException("Truncated WAV chunk.");
                    if (type == 0x20746d66 && size >= 16) {
                        format = reader.ReadUInt16(); channels = reader.ReadUInt16(); rate = reader.ReadInt32();
                        reader.ReadUInt32(); reader.ReadUInt16(); bits = reader.ReadUInt16();
                    } else if (type == 0x61746164 && size <= 16000000) bytes = reader.ReadBytes(size);
                    stream.Position = next + (size & 1);
                }
                if (format != 1 || channels != 1 || bits != 16 || rate < 8000 || rate > 96000 || bytes == null || bytes.Length < 2)
                    throw new InvalidDataException("Expected 16-bit mono PCM, 8–96 kHz.");
                var samples = new float[bytes.Length / 2];
                // Joins two little-endian bytes into a signed 16-bit sample and scales it to
                // -1..1.
                for (int i = 0; i < samples.Length; i++) samples[i] = (short)(bytes[i * 2] | bytes[i * 2 + 1] << 8) / 32768f;
                var clip = AudioClip.Create(Names[id], samples.Length, 1, rate, false);
                clip.SetData(samples, 0);
                return clips[id] = clip;
            }
        } catch (Exception ex) { Debug.LogWarning("[RecoveryFleet] " + Names[id] + ": " + ex.Message); return null; }
    }
    /// <summary>
    /// Destroys only the clips that loaded. Sources made from them lose their audio.
    /// </summary>
    public void Dispose() {
        foreach (var clip in clips) if (clip != null) Object.Destroy(clip);
    }
    /// <summary>
    /// Order matters. ShipSound uses 0 and 1 for tug idle and drive, 2 and 3 for boat idle and
    /// drive, 4 for water and 5 for wash.
    /// </summary>
    internal static readonly string[] Names = { "TugIdle", "TugDrive", "ZodiacIdle", "ZodiacDrive", "Water", "Wash", "SeahawkRotor" };
}
/// <summary>
/// Four looping 3D sources on one vessel. A missing clip leaves its source null, and Channel skips
/// it.
/// </summary>
internal sealed class ShipSound {
    private readonly AudioSource idle, motor, water, wash;
    private readonly bool tug;
    private float throttle;
    internal ShipSound(GameObject instance, SoundBank bank, bool isTug) {
        // first picks the idle/drive pair: 0 for a tug, 2 for a boat.
        tug = isTug; int first = tug ? 0 : 2;
        idle = Source(instance, bank.Get(first), tug ? 27 : 13);
        motor = Source(instance, bank.Get(first + 1), tug ? 45 : 23);
        water = Source(instance, bank.Get(4), 10);
        wash = Source(instance, bank.Get(5), 17);
    }
    /// <summary>
    /// Each source starts at a random point in its clip so that several vessels do not loop in
    /// phase. Volume starts at 0 so Channel can fade it in.
    /// </summary>
    internal static AudioSource Source(GameObject item, AudioClip clip, float distance) {
        if (clip == null) return null;
        var source = item.AddComponent<AudioSource>();
        source.clip = clip; source.playOnAwake = false; source.loop = true; source.spatialBlend = 1;
        source.dopplerLevel = 0; source.rolloffMode = AudioRolloffMode.Logarithmic; source.minDistance = distance; source.maxDistance = 650;
        source.volume = 0; source.time = UnityEngine.Random.Range(0f, clip.length * .9f);
        return source;
    }
    /// <summary>
    /// Throttle follows power with a rate of 3. All levels target 0 when muted, beyond 650 m (the
    /// sources' maxDistance) or when dt is not positive. Idle falls from 0.65 to 0.065 as motor
    /// rises to 0.75, so the two crossfade.
    /// </summary>
    internal void Update(Settings s, float power, float distanceSquared, float dt) {
        throttle = Mathf.Lerp(throttle, power, 1 - Mathf.Exp(-dt * 3));
        float master = s.mute || distanceSquared > 650 * 650 || dt <= 0 ? 0 : s.master, shipLevel = master * (tug ? s.tugAudio : s.boatAudio), waterLevel = master * s.waterAudio;
        // dt is floored at 0.016, so every call moves the volume at least about 7.7% toward its
        // target.
        float smoothing = 1 - Mathf.Exp(-Mathf.Max(dt, .016f) * 5);
        Channel(idle, shipLevel * (1 - throttle * .9f) * .65f, .91f + throttle * .26f, smoothing);
        Channel(motor, shipLevel * throttle * .75f, .75f + throttle * .6f, smoothing);
        Channel(water, waterLevel * .33f, 1, smoothing);
        Channel(wash, waterLevel * throttle * .65f, .87f + throttle * .34f, smoothing);
    }
    /// <summary>
    /// Starts playback as soon as the target is audible. It stops only once the target is silent
    /// and the volume has faded below 0.001, which avoids a click.
    /// </summary>
    internal static void Channel(AudioSource source, float volume, float pitch, float smoothing) {
        if (source == null) return; source.pitch = pitch;
        source.volume = Mathf.Lerp(source.volume, volume, smoothing);
        if (volume >= .0005f && !source.isPlaying) source.Play();
        if (volume < .0005f && source.volume < .001f && source.isPlaying) source.Stop();
    }
}
/// <summary>
/// All foam, spray and lamp quads go into one dynamic mesh. The arrays are sized for every drop
/// plus every lamp, so Quad never overflows.
/// </summary>
internal sealed class SprayField : IDisposable {
    private struct Drop { internal Vector2 point, drift, forward; internal float age, life, width, length, opacity, height; internal bool airborne; }
    private struct Lamp { internal Vector3 position; internal Color color; internal float size; }
    private const int Capacity = 640, LampCapacity = 32;
    private readonly GameObject instance;
    private readonly Mesh mesh;
    private readonly Material material;
    private readonly Texture2D texture;
    private int cursor, lampCount;
    private readonly Drop[] drops = new Drop[Capacity];
    private readonly Lamp[] lamps = new Lamp[LampCapacity];
    private readonly Vector3[] vertices = new Vector3[Capacity * 4 + LampCapacity * 4];
    private readonly Color32[] colors = new Color32[Capacity * 4 + LampCapacity * 4];
    private readonly int[] indices = new int[Capacity * 6 + LampCapacity * 6];
    private int count;
    /// <summary>
    /// Xorshift state. It must not be zero, because the sequence would then stay at zero.
    /// </summary>
    private uint random = 0x0108BA5D;
    internal SprayField() {
        // If neither shader exists, mesh stays null and every method returns at once.
        var shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Particles/Standard Unlit");
        if (shader == null) { Debug.LogWarning("[RecoveryFleet] Particle shader unavailable."); return; }
        instance = new GameObject("Recovery Fleet | Surface effects");
        mesh = new Mesh { name = "Recovery Fleet pooled water mesh" }; mesh.MarkDynamic();
        // Queue 3010 draws just after Unity's default transparent queue. With depth writes off,
        // the quads never hide one another.
        material = new Material(shader) { renderQueue = 3010 }; material.SetInt("_ZWrite", 0);
        texture = MakeTexture(); material.mainTexture = texture;
        var uv = new Vector2[vertices.Length];
        // UVs and triangle indices are fixed per quad, so later frames only rewrite vertices and
        // colours.
        for (int quad = 0; quad < vertices.Length / 4; quad++) {
            int vertex = quad * 4, index = quad * 6;
            uv[vertex] = Vector2.zero; uv[vertex + 1] = Vector2.right; uv[vertex + 2] = Vector2.one; uv[vertex + 3] = Vector2.up;
            indices[index] = vertex; indices[index + 1] = vertex + 2; indices[index + 2] = vertex + 1;
            indices[index + 3] = vertex; indices[index + 4] = vertex + 3; indices[index + 5] = vertex + 2;
        }
        mesh.vertices = vertices; mesh.uv = uv;
        instance.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = instance.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false; instance.SetActive(false);
    }
    /// <summary>
    /// Xorshift32 step. The low 16 bits map to 0..1 inclusive.
    /// </summary>
    private float Random01() { random ^= random << 13; random ^= random >> 17; random ^= random << 5; return (random & 65535u) / 65535f; }
    /// <summary>
    /// A soft round puff. Alpha is the squared disc falloff (1 - r²)² times thresholded Perlin
    /// noise: 0 at the rim and broken up in the middle.
    /// </summary>
    private Texture2D MakeTexture() {
        var result = new Texture2D(64, 64, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[64 * 64];
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
            float u = (x - 31.5f) / 31.5f, v = (y - 31.5f) / 31.5f, disc = Mathf.Clamp01(1 - u * u - v * v);
            float cloud = Mathf.PerlinNoise(x * .21f + 2, y * .22f + 3) * .65f + Mathf.PerlinNoise(x * .66f, y * .71f) * .35f;
            byte alpha = (byte)(255 * disc * disc * Mathf.Clamp01((cloud - .16f) * 1.6f));
            pixels[y * 64 + x] = new Color32(224, 242, 242, alpha);
        }
        result.SetPixels32(pixels); result.Apply(true, true); return result;
    }
    /// <summary>
    /// Ring buffer: after 640 adds the oldest drop is overwritten.
    /// </summary>
    private void Add(Drop drop) { drops[cursor] = drop; cursor = (cursor + 1) % Capacity; }
    /// <summary>
    /// Each call adds foam from the stern and a wash streak on a random side, plus bow spray with
    /// chance power × 0.85. Foam strength is sqrt(power) × foam, so power 0.25 gives half.
    /// </summary>
    internal void Emit(Settings s, Vector2 position, Vector2 forward, float scale, bool tug, float power) {
        if (mesh == null) return;
        Vector2 side = new Vector2(forward.y, -forward.x), aftDeck = position - forward * (5.17f * scale);
        float amount = Mathf.Sqrt(power) * s.foam;
        if (amount > 0) {
            Add(new Drop {
                point = aftDeck + side * ((Random01() - .5f) * 1.65f * scale), drift = -forward * (.2f + power * .9f),
                forward = forward, life = s.wake * .47f, length = (1.7f + power * 1.6f) * scale, width = (.65f + power * .75f) * scale, opacity = .55f * amount,
            });
            float hand = Random01() > .5f ? 1 : -1;
            Add(new Drop {
                point = aftDeck + side * hand * (1.46f * scale), drift = (side * hand * .64f - forward * .19f) * (power + .2f),
                forward = Water.Rotate(forward, hand * 17), life = s.wake, width = .35f * scale, length = (2.1f + power * 2.7f) * scale, opacity = .29f * amount,
            });
        }
        if (s.spray > 0 && Random01() < power * .85f) {
            float hand = Random01() > .5f ? 1 : -1;
            Add(new Drop {
                point = position + forward * (4.4f * scale) + side * hand * (.68f * scale), drift = (side * hand * (.7f + Random01() * 1.25f) - forward * .85f) * power,
                forward = forward, life = .65f + Random01() * .35f, height = .45f + power * .8f, width = .24f + power * .2f, length = .33f + power * .3f,
                opacity = .43f * power * s.spray, airborne = true,
            });
        }
    }
    /// <summary>
    /// Queues red, green and white lamps, placed in model space and turned into world positions
    /// now. At 32 slots, at most ten sets fit in a frame; later ones are dropped until Draw empties
    /// the queue.
    /// </summary>
    internal void Lights(Transform model, bool tug, float amount) {
        if (mesh == null || lampCount + 3 > LampCapacity) return;
        float half = tug ? 2.98f : 2.33f, baseZ = tug ? .4f : -.62f, lateral = tug ? 1.65f : .65f;
        lamps[lampCount++] = new Lamp { position = model.TransformPoint(new Vector3(-lateral, half, baseZ)), color = new Color(1, .08f, .055f, amount), size = .40f };
        lamps[lampCount++] = new Lamp { position = model.TransformPoint(new Vector3(lateral, half, baseZ)), color = new Color(.14f, 1, .34f, amount), size = .40f };
        lamps[lampCount++] = new Lamp { position = model.TransformPoint(new Vector3(0, half + .34f, -4.75f)), color = new Color(.96f, .96f, .84f, amount), size = .38f };
    }
    /// <summary>
    /// Same three-lamp pattern at fixed offsets for another model. It shares the lamp queue and its
    /// limit.
    /// </summary>
    internal void AirLights(Transform model, float amount) {
        if (mesh == null || lampCount + 3 > LampCapacity) return;
        lamps[lampCount++] = new Lamp { position = model.TransformPoint(new Vector3(-1.6f, 2.1f, 2)), color = new Color(1, .08f, .055f, amount), size = .39f };
        lamps[lampCount++] = new Lamp { position = model.TransformPoint(new Vector3(1.6f, 2.1f, 2)), color = new Color(.14f, 1, .34f, amount), size = .39f };
        lamps[lampCount++] = new Lamp { position = model.TransformPoint(new Vector3(0, 4.7f, -11.6f)), color = new Color(.96f, .96f, .84f, amount), size = .37f };
    }
    /// <summary>
    /// Rebuilds the mesh each frame. Vertices are stored relative to the water point at the plane
    /// origin, and the object is placed there.
    /// </summary>
    internal void Draw(Settings settings, Water water, Camera camera, float dt) {
        if (mesh == null) return;
        count = 0;
        Vector3 anchor = water.Point(Vector2.zero, 0);
        float range = settings.effectRange, rangeSq = range * range;
        Vector3 cameraPosition = camera.transform.position;
        if (settings.effects) {
            for (int index = 0; index < drops.Length; index++) {
                ref var drop = ref drops[index];
                // Dead drops are skipped, and age advances only for live drops.
                if (drop.age >= drop.life) continue;
                drop.age += dt; if (drop.age >= drop.life) continue;
                float progress = drop.age / drop.life;
                Vector2 point = drop.point + drop.drift * drop.age;
                // Airborne drops arc up and back as a half sine. Surface drops sit flat at 0.11.
                float lift = drop.airborne ? Mathf.Sin(progress * Mathf.PI) * drop.height + .09f : .11f;
                Vector3 world = water.Point(point, lift);
                float distanceSq = (world - cameraPosition).sqrMagnitude; if (distanceSq >= rangeSq) continue;
                // Fades out between 65% and 100% of the squared range, about 81% to 100% of the
                // distance.
                float visible = 1 - Mathf.InverseLerp(rangeSq * .65f, rangeSq, distanceSq);
                // Fades in over the first 10% of life, then falls as (1 - p)². At p = 0.5 the
                // factor is 0.25.
                float curve = Mathf.Clamp01(progress * 10) * (1 - progress) * (1 - progress);
                // Spray faces the camera. Foam lies on the surface, stretched along its heading.
                Vector3 up = drop.airborne ? camera.transform.up : water.Direction(drop.forward);
                Vector3 right = drop.airborne ? camera.transform.right : Vector3.Cross(water.Normal(point), up);
                Quad(world - anchor, right * drop.width * (1 + progress * .75f), up * drop.length * (1 + progress * .48f),
                    new Color(.84f, .92f, .93f, visible * curve * drop.opacity));
            }
        } else Array.Clear(drops, 0, drops.Length);
        for (int index = 0; index < lampCount; index++) {
            var lamp = lamps[index];
            // Lamps grow with distance, from 1× at 25 m up to 6× at 150 m, so they stay visible.
            float cameraDistance = (lamp.position - cameraPosition).magnitude, apparent = lamp.size * Mathf.Clamp(cameraDistance * .04f, 1, 6);
            Quad(lamp.position - anchor, camera.transform.right * apparent, camera.transform.up * apparent, lamp.color);
        }
        lampCount = 0;
        instance.SetActive(count > 0);
        if (count == 0) return;
        instance.transform.position = anchor;
        // Only the first count quads are indexed, so stale vertices past them are never drawn. The
        // very large bounds keep the mesh from being culled.
        mesh.vertices = vertices; mesh.colors32 = colors; mesh.SetIndices(indices, 0, count * 6, MeshTopology.Triangles, 0, false);
        mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 50000);
    }
    /// <summary>
    /// Writes quad number count. Callers stay within 640 drops plus 32 lamps.
    /// </summary>
    private void Quad(Vector3 p, Vector3 x, Vector3 y, Color color) {
        int vertex = count++ * 4;
        vertices[vertex] = p - x - y; vertices[vertex + 1] = p + x - y;
        vertices[vertex + 2] = p + x + y; vertices[vertex + 3] = p - x + y;
        Color32 value = color; colors[vertex] = colors[vertex + 1] = colors[vertex + 2] = colors[vertex + 3] = value;
    }
    /// <summary>
    /// Acts only while the effects object is showing. The drop pool and lamp queue stay as they are
    /// otherwise.
    /// </summary>
    internal void Clear() {
        if (instance == null || !instance.activeSelf) return;
        Array.Clear(drops, 0, drops.Length); lampCount = 0; instance.SetActive(false);
    }
    /// <summary>
    /// Destroys the object and the mesh, texture and material that this class created.
    /// </summary>
    public void Dispose() {
        if (instance == null) return;
        Object.Destroy(instance); Object.Destroy(mesh); Object.Destroy(texture); Object.Destroy(material);
    }
}
}
