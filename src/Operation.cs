/*
 * Coordinates the recovery fleet for one splashed-down vessel. The first constructor builds it
 * from the vessel and the player's settings, the second restores it from a saved INCIDENT node,
 * and Save writes the same keys back. The host calls Tick every frame; it returns false to end the
 * operation. Once the ready time passes, TrySpawn searches for spawn points that are out of view
 * and have a clear water corridor to their stations, and Dispatch then sets the phase. The first
 * Count entries of Ships are the live fleet, and TrySpawn, PlanBoats, SlotClear and Clear all read
 * or rewrite that prefix.
 */
using System;
using UnityEngine;

namespace RecoveryFleet
{
    // Coordinator for one capsule splash-down.
    internal sealed class Operation : IDisposable
    {
        /// <summary>
        /// Saved as its integer value, so the order of these members is part of the save format.
        /// </summary>
        internal enum Stage
        {
            Waiting,
            TugApproach,
            BoatsApproach,
            Station,
            AirApproach
        }

        internal readonly Guid Target;
        internal readonly Water Water;
        internal Stage Phase { get; private set; }
        /// <summary>
        /// With a tug present, the boat phase is reported as a fleet approach.
        /// </summary>
        internal string Status => Phase == Stage.BoatsApproach && tugEnabled ? "FleetApproach" : Phase.ToString();
        /// <summary>
        /// Seven slots: one tug plus at most six boats, since the boat count is clamped to 0..6.
        /// </summary>
        internal readonly Ship[] Ships = new Ship[7];
        internal int Count;

        /// <summary>
        /// Holds the best partial fleet found so far while TrySpawn keeps searching directions.
        /// </summary>
        private readonly Ship[] fallback = new Ship[7];
        /// <summary>
        /// Universal time before which no spawn is attempted.
        /// </summary>
        private readonly double ready;
        private readonly float capsuleRadius;
        private readonly bool tugEnabled;
        private readonly bool airEnabled;
        private Aircraft helicopter;
        /// <summary>
        /// Set once the helicopter throws; after that no new helicopter is spawned.
        /// </summary>
        private bool aircraftFailed;
        private readonly int boatLimit;
        /// <summary>
        /// Direction the fleet was planned along; it is saved so a restored helicopter spawn can
        /// reuse it.
        /// </summary>
        private Vector2 axis;
        private Models models;
        private SoundBank sounds;
        private SprayField spray;
        /// <summary>
        /// Cooldown shared by fleet and helicopter spawn attempts; each attempt resets it to 2
        /// seconds.
        /// </summary>
        private float retry;
        private float sunlight;
        private float nextSun;
        /// <summary>
        /// Seconds the capsule has spent out of the water; it resets to zero whenever the capsule
        /// is splashed.
        /// </summary>
        private float dryTime;
        private Vessel capsule;

        internal Operation(Vessel vessel, Settings settings)
        {
            capsule = vessel;
            Target = vessel.id;
            Water = new Water(vessel.mainBody, vessel.latitude, vessel.longitude);
            ready = Planetarium.GetUniversalTime() + settings.delay;
            capsuleRadius = MeasureRadius(vessel);
            tugEnabled = settings.tug;
            airEnabled = settings.aircraft;
            boatLimit = settings.boats;
        }

        /// <summary>
        /// Missing or unreadable values fall back to the vessel's position, the current time or
        /// zero. The capsule radius gets the same 1..200 clamp as MeasureRadius, and a flag is on
        /// only for the exact text True.
        /// </summary>
        internal Operation(Vessel vessel, ConfigNode save)
        {
            capsule = vessel;
            Target = vessel.id;
            Water = new Water(vessel.mainBody, Value.Double(save, "latitude", vessel.latitude), Value.Double(save, "longitude", vessel.longitude));
            ready = Value.Double(save, "ready", Planetarium.GetUniversalTime());
            capsuleRadius = Mathf.Clamp(Value.Float(save, "capsule", 2f), 1f, 200f);
            tugEnabled = save.GetValue("tug") == "True";
            airEnabled = save.GetValue("airEnabled") == "True";
            ConfigNode persisted = save.GetNode("AIRCRAFT");
            if (persisted != null) helicopter = new Aircraft(persisted);
            boatLimit = Mathf.Clamp(Value.Int(save, "boats"), 0, 6);
            // The phase is clamped so a corrupt number still maps to a valid stage.
            Phase = (Stage)Mathf.Clamp(Value.Int(save, "phase"), 0, (int)Stage.AirApproach);
            axis = new Vector2(Value.Float(save, "axisX"), Value.Float(save, "axisY")).normalized;
            foreach (ConfigNode node in save.GetNodes("SHIP"))
            {
                // Ship nodes past the seventh are ignored.
                if (Count >= Ships.Length) break;
                Ships[Count] = new Ship(node, Count);
                ++Count;
            }

            // With nothing restored, the operation falls back to Waiting, so Tick runs TrySpawn
            // again.
            if (Count == 0 && helicopter == null) Phase = Stage.Waiting;
        }

        internal ConfigNode Save()
        {
            ConfigNode node = new ConfigNode("INCIDENT");
            node.AddValue("target", Target.ToString("D"));
            node.AddValue("body", Water.Body.bodyName);
            Value.Set(node, "latitude", Water.Latitude);
            Value.Set(node, "longitude", Water.Longitude);
            Value.Set(node, "ready", ready);
            Value.Set(node, "capsule", capsuleRadius);
            node.AddValue("tug", tugEnabled ? "True" : "False");
            node.AddValue("boats", boatLimit);
            node.AddValue("airEnabled", airEnabled ? "True" : "False");
            if (helicopter != null) node.AddNode(helicopter.Save());
            node.AddValue("phase", (int)Phase);
            Value.Set(node, "axisX", axis.x);
            Value.Set(node, "axisY", axis.y);
            for (int i = 0; i < Count; ++i) node.AddNode(Ships[i].Save());
            return node;
        }

        /// <summary>
        /// Measures horizontal reach: each part's offset is projected onto the plane perpendicular
        /// to the local up direction, and half its size is added. For example, a part 3 m to the
        /// side with size 2 gives 3 + 1 = 4.
        /// </summary>
        private static float MeasureRadius(Vessel v)
        {
            Vector3 center = v.GetWorldPos3D();
            Vector3 radial = (center - (Vector3)v.mainBody.position).normalized;
            float radius = 1f;
            foreach (Part part in v.parts)
            {
                Vector3 offset = part.transform.position - center;
                float partRadius = part.partInfo == null ? 1f : part.partInfo.partSize * 0.5f;
                radius = Mathf.Max(radius, Vector3.ProjectOnPlane(offset, radial).magnitude + partRadius);
            }
            return Mathf.Clamp(radius, 1f, 200f);
        }

        internal bool Tick(Settings s, float delta, Camera camera)
        {
            if (capsule == null || capsule.state == Vessel.State.DEAD || capsule.mainBody != Water.Body) return false;
            // While the vessel is unloaded or packed, there is no camera or the map view is open,
            // everything is hidden but the operation is kept.
            if (!(capsule.loaded && !capsule.packed && camera != null && !MapView.MapIsEnabled))
            {
                for (int i = 0; i < Count; ++i) Ships[i].Show(false);
                helicopter?.Hide();
                spray?.Clear();
                return true;
            }

            dryTime = capsule.Splashed ? 0f : dryTime + delta;
            // The operation ends after waterLossGrace seconds out of the water (8 by default), or
            // at once if the capsule is not splashed and is above 18 altitude.
            if (dryTime >= s.waterLossGrace || (!capsule.Splashed && capsule.altitude > 18d)) return false;

            Water.Refresh();
            Vector2 target = Water.Project(capsule.GetWorldPos3D());
            // A squared length above 4e8 means the capsule projects more than 20000 from the water
            // origin.
            if (target.sqrMagnitude > 4e8f) return false;
            retry -= delta;
            if (Phase == Stage.Waiting && Planetarium.GetUniversalTime() >= ready && retry <= 0f)
            {
                retry = 2f;
                TrySpawn(s, target, camera);
            }

            // Until something exists, the operation keeps waiting, unless the helicopter already
            // failed, which ends it.
            if (Count == 0 && helicopter == null) return !aircraftFailed;
            if (airEnabled && helicopter == null && !aircraftFailed && retry <= 0f)
            {
                retry = 2f;
                helicopter = Aircraft.Spawn(s, Water, target, axis, camera);
            }

            if (models == null) models = new Models();
            if (sounds == null) sounds = new SoundBank();
            if (spray == null && (s.effects || s.lights)) spray = new SprayField();
            // Sunlight is resampled every 2 seconds as the dot product of the surface normal and
            // the direction to the sun.
            nextSun -= delta;
            if (nextSun <= 0f)
            {
                CelestialBody sun = Planetarium.fetch.Sun;
                sunlight = sun == null ? 1f : (float)Vector3d.Dot(Water.Normal(target), (sun.position - Water.Body.position).normalized);
                nextSun = 2f;
            }

            // Becomes false if any ship is still moving; it stays true when there are no ships.
            bool parked = true;
            for (int i = 0; i < Count; ++i)
            {
                Ship ship = Ships[i];
                Vector2 stop = target + ship.Slot * Stop(s, ship.Tug);
                // A boat within 12 units of its waypoint (144 squared) drops it and heads straight
                // for its station.
                if (!ship.Parked && !ship.Tug && ship.HasWaypoint && (ship.Point - ship.Waypoint).sqrMagnitude < 144f)
                    ship.HasWaypoint = false;
                Vector2 goal = ship.HasWaypoint ? ship.Waypoint : stop;
                ship.Advance(this, s, goal, target, capsuleRadius, delta);
                parked &= ship.Parked;
                ship.Draw(s, Water, camera, models, sounds, spray, sunlight, delta);
            }

            if (helicopter != null)
            {
                // Any exception from the helicopter disposes it and disables the aircraft for the
                // rest of this operation.
                try { helicopter.Tick(s, Water, target, camera, models, sounds, spray, sunlight, delta); }
                catch (Exception ex)
                {
                    Debug.LogWarning("[RecoveryFleet] Seahawk unavailable: " + ex.Message);
                    helicopter.Dispose();
                    helicopter = null;
                    aircraftFailed = true;
                }
            }
            // Station is reached only when every ship is parked and the helicopter, if any, is
            // patrolling.
            if (parked && (helicopter == null || helicopter.Patrolling)) Phase = Stage.Station;
            spray?.Draw(s, Water, camera, delta);
            return true;
        }

        /// <summary>
        /// Stop gives the station distance from the target. A tug never stops closer than tugStop.
        /// With the defaults and a radius of 2, the tug gets max(150, 2 + 14 × 0.78) = 150 and a
        /// boat gets 2 + 7.5 + 5.3 × 0.56 ≈ 12.47.
        /// </summary>
        private float Stop(Settings s, bool isTug) => isTug
            ? Mathf.Max(s.tugStop, capsuleRadius + 14f * s.tugScale)
            : capsuleRadius + s.boatStop + 5.3f * s.boatScale;

        /// <summary>
        /// TrySpawn makes three passes with the range scaled by 1, 0.79 and 0.58. Each pass tries
        /// 16 directions that alternate sides in 22.5° steps from the camera-away line: 0°, −22.5°,
        /// +22.5°, −45° and so on, up to −180°.
        /// </summary>
        private void TrySpawn(Settings settings, Vector2 target, Camera camera)
        {
            float tugStop = Stop(settings, true);
            float boatStop = Stop(settings, false);
            Vector2 awayFromCamera = (target - Water.Project(camera.transform.position)).normalized;
            // When the camera projects onto the target, or the result is NaN, an arbitrary fixed
            // direction is used instead.
            if (awayFromCamera.sqrMagnitude < .5f || float.IsNaN(awayFromCamera.x)) awayFromCamera = Vector2.up;
            int bestCount = 0;
            for (int attempt = 0; attempt < 3; ++attempt)
            {
                float scale = 1f - attempt * .21f;
                // Each spawn stays at least 55 (tug) or 38 (boats) beyond its station. For
                // example, the third pass with spawn 800 gives max(205, 464) = 464.
                float tugRange = Mathf.Max(tugStop + 55f, settings.spawn * scale);
                float boatRange = Mathf.Max(boatStop + 38f, settings.boatSpawn * scale);
                for (int direction = 0; direction < 16; ++direction)
                {
                    float sign = direction % 2 == 0 ? 1 : -1;
                    Vector2 away = Water.Rotate(awayFromCamera, 22.5f * ((direction + 1) / 2) * sign);
                    // Each direction starts a new fleet and overwrites the Ships prefix.
                    Count = 0;
                    if (tugEnabled)
                    {
                        Vector2 tugPoint = target + away * tugRange;
                        // If the tug's spawn is visible or its corridor is blocked, the whole
                        // direction is rejected.
                        if (!CameraClear(settings, camera, tugPoint) ||
                            !Water.Corridor(tugPoint, target + away * tugStop, 2.5f * settings.tugScale, settings.depth, settings.coastStep))
                            continue;
                        Ships[Count++] = new Ship(true, tugPoint, -away, away, 0);
                    }

                    // Boats fan out around the opposite direction, -away, on the target's other
                    // side from the tug.
                    PlanBoats(settings, target, camera, -away, boatRange, boatStop);
                    // A complete fleet is committed at once.
                    if (Count == boatLimit + (tugEnabled ? 1 : 0))
                    {
                        axis = away;
                        Dispatch(settings, target, camera);
                        return;
                    }
                    // Otherwise the largest partial fleet is remembered. With the tug enabled, it
                    // must include at least one boat.
                    if (Count > bestCount && (!tugEnabled || Count > 1))
                    {
                        bestCount = Count;
                        axis = away;
                        Array.Copy(Ships, fallback, Count);
                    }
                }
            }

            // If no direction gave a full fleet, the best partial one is restored. With none at
            // all, the phase stays Waiting and the search repeats after the cooldown.
            Array.Clear(Ships, 0, Ships.Length);
            Count = bestCount;
            if (Count == 0) return;
            Array.Copy(fallback, Ships, Count);
            Dispatch(settings, target, camera);
        }

        /// <summary>
        /// Dispatch clears the unused tail and the fallback, adds the helicopter, and picks the
        /// phase: no ships gives AirApproach, only the tug gives TugApproach, and anything else
        /// gives BoatsApproach.
        /// </summary>
        private void Dispatch(Settings settings, Vector2 target, Camera camera)
        {
            Array.Clear(Ships, Count, Ships.Length - Count);
            Array.Clear(fallback, 0, fallback.Length);
            int boats = Mathf.Max(0, Count - (tugEnabled ? 1 : 0));
            if (airEnabled && helicopter == null) helicopter = Aircraft.Spawn(settings, Water, target, axis, camera);
            if (Count == 0 && helicopter == null) return;
            Phase = Count == 0 ? Stage.AirApproach : boats == 0 ? Stage.TugApproach : Stage.BoatsApproach;
            Debug.Log("[RecoveryFleet] Fleet dispatched together: " + (tugEnabled && Count > 0 ? 1 : 0) + " tug, " + boats + " boats, " + (helicopter != null ? 1 : 0) + " helicopter.");
        }

        private bool CameraClear(Settings s, Camera camera, Vector2 point)
        {
            // Points behind the camera count as clear. Otherwise a point must be at least
            // cameraClearance deep and outside the central viewport box (x 0.29–0.71, y
            // 0.28–0.72).
            Vector3 projected = camera.WorldToViewportPoint(Water.Point(point, 2f));
            if (projected.z <= 0f) return true;
            return projected.z >= s.cameraClearance && (projected.x < .29f || projected.x > .71f || projected.y < .28f || projected.y > .72f);
        }

        private void PlanBoats(Settings settings, Vector2 target, Camera camera, Vector2 away, float range, float stop)
        {
            float boatWidth = 11.6f * settings.boatScale + 1.4f;
            // Lane spacing is the angle a boat's width subtends at the station radius, plus 4°,
            // but never less than 27°. With the defaults, width 7.896 at stop 12.47 gives 2 ×
            // 18.46 + 4 ≈ 40.9°.
            float spacing = Mathf.Max(27f, 2f * Mathf.Asin(Mathf.Min(.99f, boatWidth / (2f * stop))) * Mathf.Rad2Deg + 4f);
            for (int lane = 0; lane < boatLimit; ++lane)
            {
                // Lanes alternate sides at 0.75, 1.75, 2.75… spacings, capped at 81°. With 40.9°
                // spacing: ±30.7°, ±71.6°, then ±81°.
                float baseAngle = (lane % 2 == 0 ? 1 : -1) * Mathf.Min(81f, (lane / 2 + .75f) * spacing);
                for (int offsetIndex = 0; offsetIndex < 7; ++offsetIndex)
                {
                    // Offset 0 tries the base angle, and the next offsets try ±9°, ±18° and ±27°.
                    float extra = (offsetIndex % 2 == 0 ? -1 : 1) * ((offsetIndex + 1) / 2) * 9;
                    float angle = baseAngle + extra;
                    if (Mathf.Abs(angle) >= 88f) continue;
                    Vector2 slot = Water.Rotate(away, angle);
                    Vector2 spawn = target + slot * range;
                    // The first offset that passes all checks is taken. A lane with none is
                    // skipped, so Count may end below boatLimit.
                    if (!SlotClear(slot, stop, boatWidth) || !CameraClear(settings, camera, spawn) ||
                        !Clear(spawn, spawn, null, settings, 5.6f * settings.boatScale) ||
                        !Water.Corridor(spawn, target + slot * stop, 2.5f * settings.boatScale, settings.depth, settings.coastStep)) continue;
                    Ships[Count] = new Ship(false, spawn, -slot, slot, Count);
                    ++Count;
                    break;
                }
            }
        }

        private bool SlotClear(Vector2 slot, float stop, float minSpacing)
        {
            for (int i = 0; i < Count; ++i)
                if (!Ships[i].Tug && ((Ships[i].Slot - slot) * stop).sqrMagnitude < minSpacing * minSpacing) return false;
            return true;
        }

        internal static float SegmentDistance(Vector2 obstacle, Vector2 start, Vector2 end)
        {
            Vector2 segment = end - start;
            float lengthSq = segment.sqrMagnitude;
            // For a zero-length segment, t is 0 and the distance is measured to start.
            float t = lengthSq > 0 ? Mathf.Clamp01(Vector2.Dot(obstacle - start, segment) / lengthSq) : 0;
            return (obstacle - (start + t * segment)).magnitude;
        }

        /// <summary>
        /// Treats the move as a swept segment. The moving ship itself is skipped, and a 0.6 margin
        /// is added to both radii.
        /// </summary>
        internal bool Clear(Vector2 start, Vector2 end, Ship moving, Settings settings, float radius)
        {
            for (int i = 0; i < Count; ++i)
            {
                Ship other = Ships[i];
                if (other == moving) continue;
                float limit = radius + other.Radius(settings) + .6f;
                if (SegmentDistance(other.Point, start, end) < limit) return false;
            }
            return true;
        }

        /// <summary>
        /// Disposes only the first Count ships.
        /// </summary>
        public void Dispose() { for (int i = 0; i < Count; ++i) Ships[i].Dispose(); helicopter?.Dispose(); spray?.Dispose(); sounds?.Dispose(); models?.Dispose(); }
    }
}
