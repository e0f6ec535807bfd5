// Stand-in for BepInEx 5 (BepInEx): the plugin attribute, the plugin base class and the paths.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
            ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute.");
        Logger = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
    }

    protected ManualLogSource Logger { get; }

    public ConfigFile Config { get; }
}

public static class Paths
{
    /// <summary>The folder the plugins' .cfg files live in; the host may point it elsewhere.</summary>
    public static string ConfigPath { get; set; } =
        Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
}
