/*
 * Stand-in only: through this class a host plays the Unity engine's part. Step runs one frame of
 * the behaviours, Click runs one GUI pass in which a control's text is clicked, Shown holds the
 * texts the last GUI pass showed, and Reset ends every behaviour and clears the engine's and the
 * host game's state.
 */
using System.Collections.Generic;
using System.Linq;
using KSP.UI.Screens;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        /// <summary>Window titles, labels, buttons, toggles and toolbar options of the last GUI pass.</summary>
        public static readonly List<string> Shown = new List<string>();
        private static string click;

        /// <summary>Advances the clocks, the universal time by the warp rate, then calls Start once, LateUpdate and OnGUI.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime; Time.time += deltaTime; Time.unscaledTime += deltaTime;
            Planetarium.SetUniversalTime(Planetarium.GetUniversalTime() + deltaTime * TimeWarp.CurrentRate);
            foreach (MonoBehaviour behaviour in Active())
                if (!behaviour.started) { behaviour.started = true; behaviour.Call("Start"); }
            foreach (MonoBehaviour behaviour in Active()) behaviour.Call("LateUpdate");
            Gui(EventType.Repaint);
        }

        /// <summary>One GUI pass with a mouse event on the control showing this text; false when no enabled control took it.</summary>
        public static bool Click(string text)
        {
            click = text;
            Gui(EventType.MouseDown);
            bool taken = click == null;
            click = null;
            return taken;
        }

        private static void Gui(EventType type)
        {
            Shown.Clear();
            Event.current.type = type; GUI.changed = false; GUI.enabled = true;
            foreach (MonoBehaviour behaviour in Active()) behaviour.Call("OnGUI");
            Event.current.type = EventType.Repaint;
        }

        internal static bool Clicked(string text)
        {
            Shown.Add(text);
            if (text != click || !GUI.enabled || Event.current.type != EventType.MouseDown) return false;
            click = null; GUI.changed = true;
            return true;
        }

        private static MonoBehaviour[] Active()
            => Behaviours.Where(b => b != null && b.enabled && b.gameObject.activeInHierarchy).ToArray();

        /// <summary>Destroys every behaviour's object and sets the engine and the host game back to their start.</summary>
        public static void Reset()
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToArray()) Object.Destroy(behaviour.gameObject);
            Behaviours.Clear(); Shown.Clear(); click = null;
            Time.deltaTime = Time.time = Time.unscaledTime = 0;
            Event.current = new Event();
            Planetarium.SetUniversalTime(0); Planetarium.fetch = new Planetarium();
            TimeWarp.WarpMode = TimeWarp.Modes.LOW; TimeWarp.CurrentRate = 1; MapView.MapIsEnabled = false;
            FlightGlobals.ready = false; FlightGlobals.ActiveVessel = null; FlightGlobals.Vessels.Clear(); FlightCamera.fetch = null;
            HighLogic.CurrentGame = null; HighLogic.LoadedScene = GameScenes.LOADING;
            ApplicationLauncher.Ready = false; ApplicationLauncher.Instance = null;
            InputLockManager.lockStack.Clear();
        }
    }
}
