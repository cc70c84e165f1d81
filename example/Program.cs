// The start: plays the hosts' part. As the game it sets its version, as the mod loader it creates
// the plug-in class and calls Load, then as the game it steps frames.
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

Application.version = "1.2.0.30";
Application.unityVersion = "2022.3.21f1";
IL2CPPChainloader.LoadPlugin(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BladeAlpha.dll")));
Engine.Run(1f);
Console.WriteLine($"Game: {Time.frameCount} frames stepped, t={Time.time:F2}s");
