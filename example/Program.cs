// The host's part of a start, as BepInEx's chainloader does it: the [BepInPlugin] class of
// SBGArsenal.dll is created on a GameObject, with its config under BepInEx/config in the folder given
// on the command line (the current one by default), and destroyed at the end, as quitting the game does.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

var root = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");

var assembly = Assembly.Load("SBGArsenal");
var pluginType = assembly.GetTypes().Single(type => type.GetCustomAttribute<BepInPlugin>() != null);
var host = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(host);
var plugin = host.AddComponent(pluginType);
EngineLoop.Step();

UnityEngine.Object.Destroy(plugin);
EngineLoop.Step();
Console.WriteLine($"Config: {Path.Combine(Paths.ConfigPath, "SBGArsenal.cfg")}");
