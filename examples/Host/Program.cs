// The start: does the host's part and no more. The loader stand-in loads the trinket framework
// and the mod (Awake runs), the game stand-in boots, a few seconds of frames run, and it exits.
using BepInEx.Bootstrap;
using MelvoTec;
using TrinketAndBindingFramework;
using UnityEngine;

Chainloader.LoadPlugins(typeof(TrinketAndBindingFrameworkPlugin), typeof(NefariousPlugin));
CL_GameManager.StartGame();
Engine.Run(3f);
