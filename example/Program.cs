// The start: plays the host game's part from a splashdown to the capsule's recovery.
using System;
using UnityEngine;

var world = new World();
World.StartAddOn();
World.OpenWindow();
string shown = null;
for (int step = 0; step < 3 * 60 * 50; step++)
{
    Engine.Step(.02f);
    if (World.Status != shown) Console.WriteLine($"UT {Planetarium.GetUniversalTime():F2} s: {shown = World.Status}");
}
GameEvents.onVesselRecovered.Fire(new ProtoVessel { vesselID = world.Capsule.id }, false);
Engine.Step(.02f);
Console.WriteLine($"UT {Planetarium.GetUniversalTime():F2} s: {World.Status}");
