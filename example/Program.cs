// Starts BrileRio as the game would: runeheimcore loaded, the plug-in loaded by the host, a world with
// a local player and a small build, a few seconds of frames with the overlay key pressed once, then
// the settings page printed.
using System;
using BepInEx.Logging;
using RuneheimCore;
using UnityEngine;

Scene.World();
Host.Present("welnelix.runeheimcore", "RuneheimCore");
Host.Load(typeof(BrileRio.Plugin));
Scene.Build(Scene.PiecePrefab("woodwall", 2f), new Vector3(10, 0, 10), 40);
FrameTimingManager.GpuFrameTime = 9.5;
Engine.Run(2f);
Engine.Press(KeyCode.F10);
Engine.Run(2f);
Console.WriteLine();
Console.WriteLine(RhSettings.Pages[0]);
return Engine.Errors.Count == 0 ? 0 : 1;
