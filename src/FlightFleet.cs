/*
 * Runs the recovery cycle during flight. A probe runs four times a second and checks whether the
 * active vessel has come to rest on an ocean. Once the vessel has stayed calm for the settle time,
 * it starts an Operation, either automatically or through Call from the window. The Operation is
 * ticked every frame and stored in the per-game FleetSave as a ConfigNode so it can be rebuilt
 * after a reload. It ends when its target is recovered or destroyed, when it is cancelled, or when
 * it throws; game events reset tracking on load, snapshot the operation before flight is left, and
 * drive the window and timing flags.
 */
using System;
using KSP.UI.Screens;
using UnityEngine;

namespace RecoveryFleet
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class FlightFleet : MonoBehaviour
    {
        private Settings settings; private FleetWindow window;
        private Operation operation; private FleetSave state;
        private ApplicationLauncherButton button;
        /// <summary>
        /// Vessel ids: observed is the active vessel last handled by Probe, and inDescent marks one
        /// seen falling toward an ocean. Excluded marks one that became active while flying within
        /// eight seconds of mission time; it always fails the probe, so it can be started neither
        /// automatically nor by Call.
        /// </summary>
        private Guid observed, inDescent, excluded;
        /// <summary>
        /// Universal time at which the active vessel first qualified; -1 means it has not yet
        /// qualified, and any failing probe sets it back to -1.
        /// </summary>
        private double stableSince = -1d;
        /// <summary>
        /// Deadlines in unscaled real time, so probing and settings saves keep their pace under
        /// time warp and pause.
        /// </summary>
        private float nextProbe, nextSave;
        /// <summary>
        /// Once stopping is set on leaving flight, LateUpdate and OnGUI do nothing for the rest of
        /// this instance's life.
        /// </summary>
        private bool open, hidden, paused, stopping, settingsDirty;
        private string notice;
        private Vessel lastActive;

        /// <summary>
        /// OnDestroy clears this only while it still points at this instance, so a newer instance
        /// is never unset.
        /// </summary>
        internal static FlightFleet Live { get; private set; }

        private void Awake()
        {
            // Settings load before any event is subscribed, because Probe, Status and the window
            // all read them.
            Live = this; settings = Settings.Load(false); window = new FleetWindow(this);
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveButton);
            GameEvents.onVesselRecovered.Add(Recovered);
            GameEvents.onVesselDestroy.Add(VesselDestroyed);
            GameEvents.onGameStateLoad.Add(GameLoaded);
            GameEvents.onGameSceneLoadRequested.Add(SceneChanging);
            GameEvents.onGamePause.Add(Paused); GameEvents.onGameUnpause.Add(Unpaused);
            GameEvents.onHideUI.Add(HideUI); GameEvents.onShowUI.Add(ShowUI);
        }
        /// <summary>
        /// Also tried from Start in case the launcher was already ready before the event was
        /// subscribed; the guard in AddButton keeps a second call from adding a duplicate button.
        /// </summary>
        private void Start() { AddButton(); }
        private void AddButton()
        {
            if (button != null || !ApplicationLauncher.Ready) return;
            Texture2D icon = GameDatabase.Instance.GetTexture("RecoveryFleet/Textures/Toolbar", false);
            // Without the toolbar texture no button is added, and the window cannot be opened.
            if (icon == null) return;
            button = ApplicationLauncher.Instance.AddModApplication(Open, Close, null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW, icon);
        }
        private void RemoveButton()
        {
            if (button != null && ApplicationLauncher.Instance != null) ApplicationLauncher.Instance.RemoveModApplication(button);
            button = null; Close();
        }
        private void Open() { open = true; }
        /// <summary>
        /// Closing writes pending settings at once instead of waiting out the save delay.
        /// </summary>
        private void Close() { open = false; if (window != null) window.Release(); FlushSettings(); }
        private void HideUI() { hidden = true; window.Release(); }
        private void ShowUI() { hidden = false; }
        private void Paused() { paused = true; }
        private void Unpaused() { paused = false; }
        private void Recovered(ProtoVessel vessel, bool quick)
        { if (operation != null && vessel.vesselID == operation.Target) End("Completed"); }
        private void VesselDestroyed(Vessel vessel)
        { if (operation != null && vessel != null && vessel.id == operation.Target) End("Ended"); }

        private void GameLoaded(ConfigNode game)
        {
            // A loaded game carries its own saved data, so the running operation and all tracking
            // are dropped. Resetting nextProbe makes the next frame probe the new FleetSave and
            // possibly restore its incident.
            if (operation != null) operation.Dispose(); operation = null; state = null;
            observed = inDescent = excluded = Guid.Empty; stableSince = -1d; lastActive = null; notice = null; nextProbe = 0f;
        }
        private void SceneChanging(GameScenes scene)
        {
            // Only leaving flight matters here: the operation is snapshotted into the save before
            // it is disposed.
            if (scene == GameScenes.FLIGHT) return;
            Snapshot(state);
            if (operation != null) operation.Dispose(); operation = null; stopping = true;
        }

        private void LateUpdate()
        {
            if (stopping) return;
            // The settings flush runs before the ready check so edits are saved even while flight
            // is not ready.
            if (settingsDirty && Time.unscaledTime >= nextSave) FlushSettings();
            if (!FlightGlobals.ready) return;
            float now = Time.unscaledTime;
            if (now >= nextProbe)
            {
                nextProbe = now + 0.25f;
                // A probe failure ends the operation and skips this frame's tick.
                try { Probe(); } catch (Exception ex) { Fail(ex); return; }
            }
            if (operation == null) return;
            try
            {
                Camera camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
                // Fleet motion freezes while paused or in high (on-rails) warp above 1x. A long
                // frame is capped, so a 0.5 s hitch advances the fleet by only 0.1 s.
                float delta = paused || TimeWarp.WarpMode == TimeWarp.Modes.HIGH && TimeWarp.CurrentRate > 1f
                    ? 0f : Mathf.Min(Time.deltaTime, 0.1f);
                // A false result from Tick means the operation has finished on its own.
                if (!operation.Tick(settings, delta, camera)) End("Ended");
            }
            catch (Exception ex) { Fail(ex); }
        }

        private void Probe()
        {
            FleetSave current = FleetSave.Ensure();
            // A different save object than last time means a new or reloaded game, so the old
            // operation belongs to other data and is discarded.
            if (state != current) { if (operation != null) operation.Dispose(); operation = null; state = current; stableSince = -1d; }
            if (state == null || paused || !settings.enabled) return;
            // A saved incident is rebuilt only while no operation exists. Restore clears an
            // incident it cannot match, so a failed restore is not retried every probe.
            if (operation == null && state.Incident != null) Restore();
            Vessel vessel = FlightGlobals.ActiveVessel; if (vessel == null) return;
            Guid id = vessel.id;
            if (observed != id)
            {
                // A vessel that becomes active while flying with under eight seconds of mission
                // time, after another vessel was active, is excluded from recovery.
                if (lastActive != null && lastActive != vessel && vessel.missionTime < 8d && vessel.situation == Vessel.Situations.FLYING) excluded = id;
                lastActive = vessel;
                observed = id; stableSince = -1d; inDescent = Guid.Empty;
                if (operation == null) notice = null;
            }
            // Notes a fall faster than 0.8 m/s over an ocean world while flying or sub-orbital,
            // which is one of the two ways a splashdown can qualify for automatic start.
            if (!vessel.Splashed && vessel.mainBody != null && vessel.mainBody.ocean && vessel.verticalSpeed < -0.8
                && (vessel.situation == Vessel.Situations.FLYING || vessel.situation == Vessel.Situations.SUB_ORBITAL)) inDescent = id;

            // An ineligible, already handled or excluded vessel restarts the settle timer.
            if (!Eligible(vessel) || state.Seen.Contains(id) || id == excluded) { stableSince = -1d; return; }
            double now = Planetarium.GetUniversalTime();
            // A clock that went backwards restarts the timer instead of producing a negative wait.
            if (stableSince < 0d || now < stableSince) stableSince = now;
            // With settle set to 5 and the vessel stable since t=100, the first probe at t>=105
            // starts the operation. This requires an observed descent or at least eight seconds of
            // mission time, plus a part that has ModuleCommand or crew capacity.
            if (operation == null && settings.automatic && now - stableSince >= settings.settle
                && (inDescent == id || vessel.missionTime >= 8d) && HasCommand(vessel)) StartOperation(vessel);
        }
        private void Restore()
        {
            ConfigNode saved = state.Incident; Guid target;
            // A target id that cannot be parsed drops the saved incident.
            if (!Guid.TryParse(saved.GetValue("target"), out target)) { state.Incident = null; return; }
            Vessel vessel = FlightGlobals.FindVessel(target);
            // The incident is discarded if the vessel is gone, dead, or on a different body than
            // the one recorded.
            if (vessel == null || vessel.mainBody == null || vessel.mainBody.bodyName != saved.GetValue("body") || vessel.state == Vessel.State.DEAD) { state.Incident = null; return; }
            operation = new Operation(vessel, saved);
            Debug.Log("[RecoveryFleet] Restored saved fleet (" + operation.Count + " ships).");
        }
        private bool Eligible(Vessel vessel)
        {
            // Vertical tolerance is two thirds of the surface limit: a settleSpeed of 1.5 allows
            // about 1.0 m/s vertically.
            if (vessel == null || !vessel.loaded || vessel.packed || vessel.state == Vessel.State.DEAD
                || vessel.mainBody == null || !vessel.mainBody.ocean || vessel.mainBody.pqsController == null
                || !vessel.Splashed || vessel.situation != Vessel.Situations.SPLASHED || vessel.srfSpeed > settings.settleSpeed
                || Math.Abs(vessel.verticalSpeed) > settings.settleSpeed * 0.67f) return false;
            VesselType type = vessel.vesselType;
            if (type == VesselType.Debris || type == VesselType.SpaceObject || type == VesselType.Unknown
                || type == VesselType.EVA || type == VesselType.Flag || type == VesselType.DroppedPart) return false;
            return !settings.crewOnly || vessel.GetCrewCount() > 0;
        }
        private static bool HasCommand(Vessel vessel)
        {
            foreach (Part part in vessel.parts)
                if (part.Modules.Contains("ModuleCommand") || part.CrewCapacity > 0) return true;
            return false;
        }
        private void StartOperation(Vessel vessel)
        {
            // With every fleet kind switched off, nothing starts and the vessel is not marked
            // seen, so it can still qualify after the settings change.
            if (!settings.tug && settings.boats == 0 && !settings.aircraft) { notice = "EmptyFleet"; return; }
            // Seen limits each vessel to one operation per save, even after a cancel.
            operation = new Operation(vessel, settings); state.Seen.Add(vessel.id);
            // The operation is saved at once, so a reload during it restores the fleet.
            state.Incident = operation.Save(); notice = null;
            Debug.Log("[RecoveryFleet] Splashdown confirmed, fleet scheduled for " + vessel.id.ToString("D"));
        }
        private void Fail(Exception ex) { Debug.LogError("[RecoveryFleet] " + ex); End("Error"); }
        /// <summary>
        /// End always clears the saved incident as well, so an ended operation is never restored.
        /// </summary>
        private void End(string result)
        { if (operation != null) operation.Dispose(); operation = null; if (state != null) state.Incident = null; notice = result; }

        /// <summary>
        /// Writes only into the save this instance currently tracks, so a different FleetSave is
        /// never overwritten.
        /// </summary>
        internal void Snapshot(FleetSave owner)
        { if (owner != null && owner == state && operation != null) owner.Incident = operation.Save(); }

        internal Settings Options { get { return settings; } }
        internal string Status
        {
            get
            {
                if (!settings.enabled) return "Disabled";
                if (operation != null) return operation.Status;
                return notice ?? "Standby";
            }
        }
        /// <summary>
        /// Cancelling is also allowed when only a saved incident exists and has not been restored
        /// yet.
        /// </summary>
        internal bool CanCancel { get { return operation != null || (state != null && state.Incident != null); } }
        internal bool CanCall
        {
            get
            {
                Vessel vessel = FlightGlobals.ActiveVessel;
                // A manual call needs the same eligibility and settle time as an automatic start,
                // but skips the descent, mission-time and command-part tests. It is refused while
                // any incident is running or saved.
                return settings.enabled && state != null && operation == null && state.Incident == null && Eligible(vessel)
                    && stableSince >= 0d && Planetarium.GetUniversalTime() - stableSince >= settings.settle && !state.Seen.Contains(vessel != null ? vessel.id : Guid.Empty);
            }
        }
        internal void Call() { if (CanCall) StartOperation(FlightGlobals.ActiveVessel); }
        internal void Cancel() { if (CanCancel) End("Cancelled"); }
        internal void Changed()
        {
            // Disabling ends any running or pending operation. Each edit pushes the save 0.8 s
            // further out, so a burst of edits is written once, 0.8 s after the last one.
            if (!settings.enabled && CanCancel) End("Disabled");
            settingsDirty = true; nextSave = Time.unscaledTime + 0.8f;
        }
        internal void ResetSettings() { settings = Settings.Load(true); Changed(); }
        private void FlushSettings()
        {
            if (!settingsDirty) return;
            settingsDirty = false;
            settings.Save();
        }

        private void OnGUI() { if (open && !hidden && !stopping) window.Draw(); }
        private void OnDestroy()
        {
            // The final snapshot stores a running operation in the save before its objects are
            // disposed.
            Snapshot(state);
            if (operation != null) operation.Dispose();
            if (Live == this) Live = null;
            RemoveButton();
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveButton);
            GameEvents.onVesselRecovered.Remove(Recovered);
            GameEvents.onVesselDestroy.Remove(VesselDestroyed);
            GameEvents.onGameStateLoad.Remove(GameLoaded);
            GameEvents.onGameSceneLoadRequested.Remove(SceneChanging);
            GameEvents.onGamePause.Remove(Paused);
            GameEvents.onGameUnpause.Remove(Unpaused);
            GameEvents.onHideUI.Remove(HideUI);
            GameEvents.onShowUI.Remove(ShowUI);
        }
    }
}
