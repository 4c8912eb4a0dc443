/*
 * Runs a rescue helicopter that enters from off-screen, flies to a water landing site, slows and
 * circles it while following terrain, and draws it with banking, spinning rotors, engine sound and
 * night lights. Each frame, Tick first moves the simulated state, then builds or updates the
 * GameObject that shows it. A scenario module keeps a set of seen vessel ids and an incident node
 * in the game save, and asks the live flight fleet to write its state before each save. An IMGUI
 * window edits the shared Settings across four tabs and blocks game input while the cursor is over
 * it.
 */
using KSP.Localization;
using System.Collections.Generic;
using UnityEngine;

namespace RecoveryFleet
{
    /// <summary>
    /// The position is a 2D point that Water.Point turns into a world position at a given altitude.
    /// The visual object is created only on the first frame the aircraft is within view range.
    /// </summary>
    internal sealed class Aircraft
    {
        private Vector2 point;
        private Vector2 forward;
        private Vector2 velocity;
        private float altitude;
        private float speed;
        private float bank;
        private float pitch;
        private float rotorAngle;
        /// <summary>
        /// Seconds left until the next terrain lookahead. It starts at zero, so the first Tick runs
        /// a lookahead at once.
        /// </summary>
        private float lookaheadTimer;
        /// <summary>
        /// Altitude target from the last lookahead. Altitude moves toward it, so it never changes
        /// in one step.
        /// </summary>
        private float safeHeight;
        private GameObject instance;
        private Transform model;
        private AudioSource sound;
        /// <summary>
        /// Hull.Attach fills these. Index 0 spins about Y and index 1 spins about X at 5.2 times
        /// the rate. Either may stay null.
        /// </summary>
        private readonly Transform[] rotors = new Transform[2];

        /// <summary>
        /// Set once the aircraft comes within airOrbit + 23 m. Only loading from a saved node sets
        /// it again.
        /// </summary>
        internal bool Patrolling { get; private set; }

        /// <summary>
        /// Altitude and safeHeight start equal, so the aircraft holds its height until the first
        /// lookahead runs.
        /// </summary>
        private Aircraft(Vector2 point, Vector2 forward, float height)
        {
            this.point = point;
            this.forward = forward;
            altitude = safeHeight = height;
        }
        /// <summary>
        /// Missing keys fall back to defaults: forward (0,1) and altitude 62 m. Altitude is clamped
        /// to 32–12000 m.
        /// </summary>
        internal Aircraft(ConfigNode n)
            : this(new Vector2(Value.Float(n, "x", 0), Value.Float(n, "y", 0)),
                new Vector2(Value.Float(n, "fx", 0), Value.Float(n, "fy", 1)).normalized,
                Mathf.Clamp(Value.Float(n, "altitude", 62), 32, 12000))
        {
            speed = Mathf.Clamp(Value.Float(n, "speed", 0), 0, 80);
            velocity = new Vector2(Value.Float(n, "vx", 0), Value.Float(n, "vy", 0));
            // 6400 is 80 squared, so a saved velocity above 80 m/s is dropped to zero, the same
            // cap that speed has.
            if (velocity.sqrMagnitude > 6400f)
                velocity = Vector2.zero;
            // Any value other than the exact "True" string loads as not patrolling.
            Patrolling = n.GetValue("patrol") == bool.TrueString;
            rotorAngle = Value.Float(n, "rotor", 0);
        }
        /// <summary>
        /// Writes the keys that the loading constructor reads. Bank, pitch and the lookahead timer
        /// are not stored, so they restart after a load.
        /// </summary>
        internal ConfigNode Save()
        {
            ConfigNode n = new ConfigNode("AIRCRAFT");
            Value.Set(n, "x", point.x);
            Value.Set(n, "y", point.y);
            Value.Set(n, "fx", forward.x);
            Value.Set(n, "fy", forward.y);
            Value.Set(n, "vx", velocity.x);
            Value.Set(n, "vy", velocity.y);
            Value.Set(n, "altitude", altitude);
            Value.Set(n, "speed", speed);
            Value.Set(n, "rotor", rotorAngle);
            n.AddValue("patrol", Patrolling ? bool.TrueString : bool.FalseString);
            return n;
        }
        /// <summary>
        /// Tries 12 bearings around the tug's direction, alternating sides and widening each time:
        /// i=0 gives +78°, i=1 gives −78°, i=2 gives +102°, up to i=11 at −198°. Each candidate
        /// sits airRange metres from the target. Returns the first one the camera can't see
        /// centrally, or null if all 12 are in view.
        /// </summary>
        internal static Aircraft Spawn(Settings s, Water water, Vector2 target,
            Vector2 tugDirection, Camera camera)
        {
            // A direction whose squared length is below 0.5 is replaced by up, so the bearings are
            // measured from a real direction.
            if (tugDirection.sqrMagnitude < 0.5f)
                tugDirection = Vector2.up;
            for (int i = 0; i < 12; i++)
            {
                float angle = (i % 2 == 0 ? 1f : -1f) * (78f + (i / 2) * 24f);
                Vector2 inbound = Water.Rotate(tugDirection, angle), p = target + inbound * s.airRange;
                float height = s.airHeight;
                // Samples terrain at 0, 42, 84, 126 and 168 m along the path toward the target and
                // keeps 32 m above the highest. With airHeight 60 and a 50 m hill, the height
                // becomes 82.
                for (int j = 0; j < 5; j++)
                    height = Mathf.Max(height, water.TerrainHeight(p - inbound * j * 42f) + 32f);
                Vector3 viewport = camera.WorldToViewportPoint(water.Point(p, height));
                // A z of zero or less means the point is behind the camera. Otherwise the point
                // counts as visible inside the middle 22–78% of width and 20–80% of height. The
                // new aircraft faces −inbound, toward the target.
                if (viewport.z <= 0f || viewport.x < 0.22f || viewport.x > 0.78f || viewport.y < 0.2f || viewport.y > 0.8f)
                    return new Aircraft(p, -inbound, height);
            }
            return null;
        }
        /// <summary>
        /// A dt of zero or less freezes the motion, but the visuals are still placed and the sound
        /// fades to silence.
        /// </summary>
        internal void Tick(Settings s, Water water, Vector2 target, Camera camera,
            Models models, SoundBank sounds, SprayField effects, float sunlight, float dt)
        {
            Vector2 away = point - target;
            // The distance is floored at 0.01 so the division below stays finite when the aircraft
            // is exactly over the target.
            float distance = Mathf.Max(away.magnitude, 0.01f);
            Vector2 radial = away / distance;
            if (!Patrolling && distance < s.airOrbit + 23f)
            {
                Patrolling = true;
                Debug.Log("[RecoveryFleet] Seahawk on station.");
            }
            // Goes from 0 inside airOrbit+24 to 1 beyond airOrbit+155. With orbit 100 at 190 m, it
            // is (190−124)/131 ≈ 0.5. With airSpeed 40, the desired speed is 15.5+0.5·24.5 ≈ 27.8
            // m/s.
            float outbound = Mathf.InverseLerp(s.airOrbit + 24f, s.airOrbit + 155f, distance);
            float desired = Mathf.Lerp(Mathf.Min(s.airSpeed, 15.5f), s.airSpeed, outbound);
            Vector2 tangent = Water.Rotate(radial, 90f);
            // Patrolling follows the tangent and corrects 0.044 per metre of orbit error, clamped
            // to −1.15…1.8. At 20 m outside the orbit it subtracts 0.88·radial and steers inward.
            // The approach aims at the target with a tangential bias of up to 0.65 near the orbit,
            // so it curves into the circle.
            Vector2 direction = Patrolling ? (tangent - radial * Mathf.Clamp(
                (distance - s.airOrbit) * 0.044f, -1.15f, 1.8f)).normalized :
                (-radial + tangent * (1f - outbound) * 0.65f).normalized;
            float steering = Vector2.SignedAngle(forward, direction);
            if (dt > 0)
            {
                // The turn rate is capped at 40°/s while patrolling and 30°/s on approach. At dt
                // 0.02 that is 0.8° per frame.
                float maxTurn = (Patrolling ? 40f : 30f) * dt, turn = Mathf.Clamp(steering, -maxTurn, maxTurn);
                forward = Water.Rotate(forward, turn).normalized;
                speed = Mathf.MoveTowards(speed, desired, 3.8f * dt);
                // The 1−e^(−k·dt) factor makes the easing the same at any frame rate.
                velocity = Vector2.Lerp(velocity, forward * speed, 1f - Mathf.Exp(-dt * 1.65f));
                lookaheadTimer -= dt;
                // Every 0.45 s it looks ahead 0–184 m in 46 m steps and keeps 32 m above the
                // terrain, never going below airHeight.
                if (lookaheadTimer <= 0)
                {
                    lookaheadTimer = 0.45f;
                    safeHeight = s.airHeight;
                    for (int step = 0; step <= 4; step++)
                        safeHeight = Mathf.Max(safeHeight, water.TerrainHeight(point + forward * step * 46f) + 32f);
                }
                // Climbs at 15 m/s but descends at only 4.5 m/s.
                altitude = Mathf.MoveTowards(altitude, safeHeight,
                    (altitude < safeHeight ? 15f : 4.5f) * dt);
                float projected = water.TerrainHeight(point + velocity * dt);
                // Moves sideways only when it clears the terrain at the next position by more than
                // 20 m. Otherwise it hovers while it climbs.
                if (altitude > projected + 20f)
                    point += velocity * dt;
                // The bank is the fraction of the maximum turn in use, times 18°, with the
                // opposite sign to the turn. maxTurn is non-zero here because dt > 0.
                bank = Mathf.Lerp(bank, -turn / maxTurn * 18f,
                    1f - Mathf.Exp(-dt * 2.35f));
                // Pitch goes from −2° at rest to 8° at full airSpeed.
                pitch = Mathf.Lerp(pitch, Mathf.Lerp(-2f, 8f, Mathf.Clamp01(speed / s.airSpeed)), 1f - Mathf.Exp(-dt * 1.7f));
                rotorAngle = Mathf.Repeat(rotorAngle + dt * 1550f, 360f);
            }

            Vector3 position = water.Point(point, altitude);
            float distanceSquared = (camera.transform.position - position).sqrMagnitude;
            // Squared distances are compared, so no square root is needed. Beyond viewRange the
            // object is hidden and not updated.
            if (distanceSquared > s.viewRange * s.viewRange)
            {
                Hide();
                return;
            }
            if (instance == null)
            {
                Models.Hull hull = models.Helicopter();
                instance = new GameObject("Recovery Fleet | Seahawk");
                model = hull.Attach(instance.transform, rotors);
                sound = ShipSound.Source(instance, sounds.Get(6), 80f);
            }
            // After Hide, the existing object is turned back on instead of being rebuilt.
            if (!instance.activeSelf)
                instance.SetActive(true);
            Vector3 surface = water.Normal(point);
            // The heading is projected onto the plane of the local surface normal. If it lies
            // almost along the normal, world forward is used instead.
            Vector3 heading = Vector3.ProjectOnPlane(water.Direction(forward), surface);
            if (heading.sqrMagnitude < 0.01f)
                heading = Vector3.ProjectOnPlane(Vector3.forward, surface);
            instance.transform.SetPositionAndRotation(position, Quaternion.LookRotation(heading, surface));
            // Scale, pitch and bank go on the inner model, so the root stays aligned with the
            // surface.
            model.localScale = Vector3.one * s.airScale;
            model.localRotation = Quaternion.Euler(pitch, 0, bank);
            if (rotors[0] != null)
                rotors[0].localRotation = Quaternion.Euler(0, rotorAngle, 0);
            if (rotors[1] != null)
                rotors[1].localRotation = Quaternion.Euler(-rotorAngle * 5.2f, 0, 0);
            // Silent when muted, paused or beyond 800 m. Pitch goes from 0.92 to 1.09 with speed.
            // dt is floored at 0.016 so the volume still fades while paused.
            float gain = s.mute || dt <= 0 || distanceSquared > 800f * 800f ? 0f : s.master * s.airAudio;
            ShipSound.Channel(sound, gain, .92f + .17f * Mathf.Clamp01(speed / s.airSpeed), 1f - Mathf.Exp(-Mathf.Max(dt, .016f) * 4f));
            // Lights come on only when sunlight is below .06. Intensity is 0 at .06 and 1 at −.09,
            // so −0.015 gives 0.5.
            if (s.lights && effects != null && sunlight < .06f && distanceSquared < s.effectRange * s.effectRange)
                effects.AirLights(model, Mathf.InverseLerp(.06f, -.09f, sunlight));
        }
        /// <summary>
        /// Turns the object off but keeps it for reuse.
        /// </summary>
        internal void Hide()
        {
            if (instance != null && instance.activeSelf)
                instance.SetActive(false);
        }
        internal void Dispose()
        {
            if (instance != null)
                Object.Destroy(instance);
        }
    }

    /// <summary>
    /// Loaded in the flight, space center, tracking station and editor scenes.
    /// </summary>
    [KSPScenario(ScenarioCreationOptions.AddToAllSandboxGames
        | ScenarioCreationOptions.AddToAllScienceSandboxGames | ScenarioCreationOptions.AddToAllCareerGames,
        GameScenes.FLIGHT, GameScenes.SPACECENTER, GameScenes.TRACKSTATION, GameScenes.EDITOR)]
    public sealed class FleetSave : ScenarioModule
    {
        /// <summary>
        /// Copied on load and on save, so later edits never touch the loaded node and the saved
        /// node is separate.
        /// </summary>
        internal ConfigNode Incident;
        private static readonly GameScenes[] Scenes = { GameScenes.FLIGHT, GameScenes.SPACECENTER, GameScenes.TRACKSTATION, GameScenes.EDITOR };
        /// <summary>
        /// Stored as repeated "seen" values in Guid "D" format.
        /// </summary>
        internal readonly HashSet<System.Guid> Seen = new HashSet<System.Guid>();
        /// <summary>
        /// Scans the game's scenario list for a loaded instance. Returns null when there is no game
        /// or no instance.
        /// </summary>
        internal static FleetSave Current
        {
            get
            {
                var scenarios = HighLogic.CurrentGame?.scenarios;
                if (scenarios == null) return null;
                for (int i = 0; i < scenarios.Count; i++)
                    if (scenarios[i].moduleRef is FleetSave s && s != null) return s;
                return null;
            }
        }
        /// <summary>
        /// If no instance exists, it registers the proto module and, when that module is not yet
        /// instantiated, has ScenarioRunner create it. It then looks the instance up again.
        /// </summary>
        internal static FleetSave Ensure()
        {
            FleetSave s = Current;
            Game g = HighLogic.CurrentGame;
            if (s != null || g == null) return s;
            ProtoScenarioModule p = g.AddProtoScenarioModule(typeof(FleetSave), Scenes);
            if (p != null && p.moduleRef == null) ScenarioRunner.SetProtoModules(p);
            return Current;
        }
        public override void OnLoad(ConfigNode node)
        {
            // Cleared first so a reload replaces the set instead of merging into it. Ids that
            // don't parse are skipped.
            Seen.Clear();
            foreach (string value in node.GetValues("seen"))
                if (System.Guid.TryParse(value, out System.Guid id)) Seen.Add(id);
            Incident = node.GetNode("INCIDENT")?.CreateCopy();
        }
        public override void OnSave(ConfigNode node)
        {
            // Lets the live flight fleet write its state into this module before serialising. Live
            // may be null outside flight.
            FlightFleet.Live?.Snapshot(this);
            foreach (System.Guid id in Seen)
                node.AddValue("seen", id.ToString("D"));
            if (Incident != null) node.AddNode(Incident.CreateCopy());
        }
    }

    internal sealed class FleetWindow
    {
        private const string LockId = "RecoveryFleet.Window";
        private const int WindowId = 5392122;
        private static readonly string[] Tabs = { "General", "Fleet", "Effects", "Audio" };
        private static readonly string[] Languages = { "Auto", "EN", "RU" };
        private readonly FlightFleet flight;
        /// <summary>
        /// Delegate to Content, created once and reused on every GUILayout.Window call.
        /// </summary>
        private readonly GUI.WindowFunction drawWindow;
        private Rect rect;
        private Vector2 scroll;
        private int tab;
        private bool locked;
        private bool initialized;

        internal FleetWindow(FlightFleet fleet) { flight = fleet; drawWindow = Content; }
        /// <summary>
        /// Language 2 gives "#RF_RU_"+key, 1 gives "#RF_EN_", and anything else gives "#RF_". For
        /// example, "Fleet" in Russian becomes "#RF_RU_Fleet".
        /// </summary>
        private string T(string key)
        {
            string prefix = flight.Options.language == 2 ? "#RF_RU_" : flight.Options.language == 1 ? "#RF_EN_" : "#RF_";
            return Localizer.Format(prefix + key);
        }
        internal void Draw()
        {
            if (!initialized)
            {
                // First placed 384 px from the right edge and 76 px from the top, never closer
                // than 6 px to the left edge.
                rect = new Rect(Mathf.Max(6, Screen.width - 384), 76f, 360f, 374f);
                initialized = true;
            }
            // The skin and colour are saved and restored, so GUI drawn afterwards is unaffected.
            GUISkin oldSkin = GUI.skin;
            Color oldColor = GUI.backgroundColor;
            GUI.skin = HighLogic.Skin;
            GUI.backgroundColor = new Color(0.4f, 0.48f, 0.54f, 0.95f);
            // Keeps the window 4 px inside the screen. Max keeps the clamp range valid when the
            // screen is smaller than the window.
            rect.x = Mathf.Clamp(rect.x, 4f, Mathf.Max(4f, Screen.width - rect.width - 4f));
            rect.y = Mathf.Clamp(rect.y, 4f, Mathf.Max(4f, Screen.height - rect.height - 4f));
            rect = GUILayout.Window(WindowId, rect, drawWindow, "Recovery Fleet", GUILayout.Width(360f), GUILayout.Height(374f));
            GUI.skin = oldSkin;
            GUI.backgroundColor = oldColor;
            // The flag means the control lock is set only once while the cursor stays over the
            // window, and is released when it leaves.
            if (rect.Contains(Event.current.mousePosition))
            {
                if (!locked)
                {
                    InputLockManager.SetControlLock(
                        (ControlTypes)900719925474097919L,
                        LockId);
                    locked = true;
                }
            }
            else
                Release();
        }
        /// <summary>
        /// Does nothing when no lock is held, so it can run on every frame the cursor is outside.
        /// </summary>
        internal void Release()
        {
            if (!locked) return;
            InputLockManager.RemoveControlLock(LockId);
            locked = false;
        }
        private void Content(int window)
        {
            Settings o = flight.Options;
            GUILayout.BeginHorizontal();
            // Tabs are toggle buttons. Choosing a new tab resets the scroll position.
            for (int i = 0; i < Tabs.Length; i++)
                if (GUILayout.Toggle(tab == i, T(Tabs[i]), HighLogic.Skin.button))
                    if (tab != i) { tab = i; scroll = Vector2.zero; }
            GUILayout.EndHorizontal();
            GUILayout.Label(T(flight.Status));
            // Reset after the tabs, so only edits inside the scroll view count as changes.
            GUI.changed = false;
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(254f));
            switch (tab)
            {
                case 0:
                    o.enabled = Toggle(o.enabled, "Enabled");
                    o.automatic = Toggle(o.automatic, "Automatic");
                    o.crewOnly = Toggle(o.crewOnly, "Crew");
                    o.delay = Slider(o.delay, 0f, 180f, "Delay", "0", " s");
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(T("Language"), GUILayout.Width(133f));
                    o.language = GUILayout.Toolbar(o.language, Languages);
                    GUILayout.EndHorizontal();
                    // Call and Cancel are greyed out according to the flight state. The previous
                    // enabled flag is restored afterwards.
                    bool enabled = GUI.enabled;
                    GUI.enabled = flight.CanCall;
                    if (GUILayout.Button(T("Call"))) flight.Call();
                    GUI.enabled = flight.CanCancel;
                    if (GUILayout.Button(T("Cancel"))) flight.Cancel();
                    GUI.enabled = enabled;
                    break;
                case 1:
                    o.tug = Toggle(o.tug, "Tug");
                    // The slider returns a float, which is rounded to a whole count from 0 to 6.
                    // Quality is rounded the same way to 1–3.
                    o.boats = Mathf.RoundToInt(Slider(o.boats, 0f, 6f, "Count", "0", ""));
                    o.spawn = Slider(o.spawn, 250f, 2200f, "Spawn", "0", " m");
                    o.boatSpawn = Slider(o.boatSpawn, 100f, 2200f, "BoatSpawn", "0", " m");
                    o.tugStop = Slider(o.tugStop, 45f, 300f, "TugStop", "0", " m");
                    o.boatStop = Slider(o.boatStop, 5f, 35f, "BoatStop", "0.0", " m");
                    o.tugSpeed = Slider(o.tugSpeed, 2f, 20f, "TugSpeed", "0.0", " m/s");
                    o.boatSpeed = Slider(o.boatSpeed, 2f, 24f, "BoatSpeed", "0.0", " m/s");
                    o.tugScale = Slider(o.tugScale, 0.35f, 2f, "TugScale", "0.00", "");
                    o.boatScale = Slider(o.boatScale, 0.35f, 2f, "BoatScale", "0.00", "");
                    o.tugHeight = Slider(o.tugHeight, -3f, 3f, "TugHeight", "0.00", " m");
                    o.boatHeight = Slider(o.boatHeight, -3f, 3f, "BoatHeight", "0.00", " m");
                    o.aircraft = Toggle(o.aircraft, "Aircraft");
                    o.airRange = Slider(o.airRange, 340f, 3000f, "AirRange", "0", " m");
                    o.airHeight = Slider(o.airHeight, 38f, 250f, "AirHeight", "0", " m");
                    o.airOrbit = Slider(o.airOrbit, 40f, 260f, "AirOrbit", "0", " m");
                    o.airSpeed = Slider(o.airSpeed, 13f, 65f, "AirSpeed", "0", " m/s");
                    o.airScale = Slider(o.airScale, 0.45f, 1.6f, "AirScale", "0.00", "");
                    break;
                case 2:
                    o.effects = Toggle(o.effects, "WaterFX");
                    o.quality = Mathf.RoundToInt(Slider(o.quality, 1f, 3f, "Quality", "0", ""));
                    o.foam = Slider(o.foam, 0f, 2f, "Foam", "0.00", "");
                    o.spray = Slider(o.spray, 0f, 2f, "Spray", "0.00", "");
                    o.wake = Slider(o.wake, 4f, 45f, "Wake", "0", " s");
                    o.rocking = Slider(o.rocking, 0f, 2f, "Rock", "0.00", "");
                    o.lights = Toggle(o.lights, "Lights");
                    break;
                case 3:
                    // "P0" shows the fraction as a whole percentage, so 0.75 shows as 75.
                    o.master = Slider(o.master, 0f, 1f, "Master", "P0", "");
                    o.tugAudio = Slider(o.tugAudio, 0f, 1f, "TugAudio", "P0", "");
                    o.boatAudio = Slider(o.boatAudio, 0f, 1f, "BoatAudio", "P0", "");
                    o.waterAudio = Slider(o.waterAudio, 0f, 1f, "WaterAudio", "P0", "");
                    o.airAudio = Slider(o.airAudio, 0f, 1f, "AirAudio", "P0", "");
                    o.mute = Toggle(o.mute, "Mute");
                    break;
            }
            GUILayout.EndScrollView();
            // Layout and Repaint events are excluded, so Changed runs for real input events only.
            if (GUI.changed && Event.current.type != EventType.Layout && Event.current.type != EventType.Repaint)
                flight.Changed();
            // Placed outside the scroll view, so it shows on every tab.
            if (GUILayout.Button(T("Reset"))) flight.ResetSettings();
            // Only the top 24 px strip drags the window.
            GUI.DragWindow(new Rect(0, 0, 360f, 24f));
        }
        private bool Toggle(bool value, string label)
        {
            return GUILayout.Toggle(value, T(label));
        }
        /// <summary>
        /// Fixed widths of 153, 98 and 68 px keep the label, slider and value columns lined up
        /// across rows.
        /// </summary>
        private float Slider(float value, float min, float max, string label, string format, string unit = "")
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(T(label), GUILayout.Width(153f));
            value = GUILayout.HorizontalSlider(value, min, max, GUILayout.Width(98f));
            GUILayout.Label(value.ToString(format) + unit, GUILayout.Width(68f));
            GUILayout.EndHorizontal();
            return value;
        }
    }
}
