/*
 * Drives the settings window through its launcher button and clicks controls by label. The tests
 * cover tabs, language switching, delayed saving, the input lock under the cursor and hiding with
 * the UI. They also check the manual call and cancel buttons, which work only once for each
 * vessel.
 */
using System.IO;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace RecoveryFleet.Tests
{
    public class WindowTests
    {
        [Fact]
        public void ButtonOpensALocalizedWindowThatLocksInputUnderTheCursorAndSavesEdits()
        {
            Helpers.Start();
            Engine.Step(.02f);
            Assert.Empty(Engine.Shown);
            World.OpenWindow();
            Engine.Step(.02f);
            // The first six texts shown are the title, the four tab labels and the status line.
            Assert.Equal(new[] { "Recovery Fleet", "General", "Fleet", "Effects", "Audio", "Standby" }, Engine.Shown.GetRange(0, 6));
            Assert.True(Engine.Click("Fleet"));
            Assert.Contains("Tug spawn distance", Engine.Shown);
            foreach (string language in new[] { "EN", "RU", "Auto" })
            {
                // Shown[1] is the first tab, where the language is chosen. Every tab must then
                // show no unresolved key starting with "#".
                Engine.Click(Engine.Shown[1]);
                Assert.True(Engine.Click(language));
                for (int tab = 0; tab < 4; tab++)
                {
                    Engine.Click(Engine.Shown[1 + tab]);
                    Assert.DoesNotContain(Engine.Shown, text => text.StartsWith("#"));
                    if (language == "RU" && tab == 1) Assert.Contains("Буксир", Engine.Shown);
                }
            }
            // Edits are saved 0.8 s after the last one, and at once when the window closes.
            World.Run(.7f);
            Assert.False(File.Exists(Helpers.UserFile));
            World.Run(.2f);
            Assert.True(File.Exists(Helpers.UserFile));
            // A cursor at (1600, 100) lies over the window and adds its input lock, and moving it
            // to the origin removes the lock.
            Event.current.mousePosition = new Vector2(1600, 100);
            Engine.Step(.02f);
            Assert.True(InputLockManager.lockStack.ContainsKey("RecoveryFleet.Window"));
            Event.current.mousePosition = Vector2.zero;
            Engine.Step(.02f);
            Assert.Empty(InputLockManager.lockStack);
            GameEvents.onHideUI.Fire();
            Engine.Step(.02f);
            Assert.Empty(Engine.Shown);
            GameEvents.onShowUI.Fire();
            Engine.Click("Mute");
            // Turning the button off closes the window and saves the mute change at once, without
            // the 0.8 s wait.
            ApplicationLauncher.Instance.Buttons[0].SetFalse();
            Assert.True(Settings.Load().mute);
            Engine.Step(.02f);
            Assert.Empty(Engine.Shown);
        }

        [Fact]
        public void CallStartsAndCancelEndsAnOperationOncePerVessel()
        {
            var world = Helpers.Start(o => o.automatic = false);
            World.OpenWindow();
            World.Run(1);
            // Calling is refused before the settle time. After it, a call starts the operation and
            // marks the vessel seen, and a second call is refused.
            Assert.False(Engine.Click("Call the fleet"));
            World.Run(5);
            Assert.Equal("Standby", World.Status);
            Assert.True(Engine.Click("Call the fleet"));
            Assert.Contains(world.Capsule.id, FleetSave.Current.Seen);
            Engine.Step(.02f);
            Assert.Equal("Waiting for the fleet", World.Status);
            Assert.False(Engine.Click("Call the fleet"));
            Assert.True(Engine.Click("Cancel"));
            Engine.Step(.02f);
            Assert.Equal("Cancelled", World.Status);
            Assert.False(Engine.Click("Cancel"));
            // After a cancel, the same vessel cannot call the fleet again, even once it is
            // settled.
            World.Run(6);
            Assert.False(Engine.Click("Call the fleet"));
        }

        [Fact]
        public void WithEveryFleetKindOffNothingStartsAndTheVesselIsNotSeen()
        {
            var world = Helpers.Start(o => { o.tug = false; o.boats = 0; o.aircraft = false; });
            World.OpenWindow();
            World.Run(6);
            // With tug, boats and aircraft all off, the status names the empty fleet and the
            // vessel is not marked seen.
            Assert.Equal("Empty fleet: no ships selected", World.Status);
            Assert.DoesNotContain(world.Capsule.id, FleetSave.Current.Seen);
        }
    }
}
