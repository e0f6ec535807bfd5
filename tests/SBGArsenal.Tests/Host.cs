// The tests' host: Plugin loaded once for the run as BepInEx loads it, then a fresh networked match
// (a host that is server and client, a ground, the records cleared) for each test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using FMODUnity;
using Mirror;
using SBGArsenal.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("SBGArsenal.Tests.UnloadLast", "SBGArsenal.Tests")]

namespace SBGArsenal.Tests;

public static class Host
{
    public static readonly string ConfigFolder =
        Path.Combine(Path.GetTempPath(), $"SBGArsenal.Tests.{Environment.ProcessId}", "BepInEx", "config");
    public static readonly List<string> Log = new();
    public static readonly Plugin Plugin;

    static Host()
    {
        Paths.ConfigPath = ConfigFolder;
        BepInEx.Logging.Logger.Listeners.Add(new Listener());
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        UnityEngine.Object.DontDestroyOnLoad(Plugin.gameObject);
    }

    sealed class Listener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs.Data?.ToString());
    }

    /// <summary>A new scene on a new host network, with a ground and empty records.</summary>
    public static void NewMatch()
    {
        _ = Plugin;
        NetworkClient.Shutdown();
        NetworkServer.Shutdown();
        SceneManager.LoadScene("Course");
        EngineLoop.Step();
        foreach (var record in new System.Collections.IList[]
                 {
                     EngineLoop.Errors, VfxManager.Played, VfxManager.ElephantGunMisses,
                     VfxManager.ElephantGunHits, RuntimeManager.Played, GUI.Drawn, TextChatUi.Messages,
                     TextPopupManager.Popups, CameraModuleController.Shakes, PlayerAudio.Played,
                     BUpdate.Registered,
                 })
            record.Clear();

        NetworkServer.Listen(16);
        NetworkClient.ConnectHost();
        var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.transform.localScale = new Vector3(400f, 1f, 400f);
        GameManager.Camera.transform.SetPositionAndRotation(new Vector3(0f, 1.5f, 0f), Quaternion.identity);
    }

    /// <summary>The local player at the origin facing +z, holding a full one of the item.</summary>
    public static PlayerInfo LocalPlayer(ItemType item)
    {
        var player = GameWorld.SpawnPlayer(Vector3.zero, true);
        player.Inventory.ServerAddItem(item, Registry.Get(item).MaxUses);
        EngineLoop.Step();
        return player;
    }

    /// <summary>Uses the equipped item as the game's input does.</summary>
    public static bool Use(PlayerInfo player) => player.Inventory.TryUseItem(false, out _);

    public static int Uses(PlayerInfo player) => player.Inventory.GetEffectiveSlot(0).remainingUses;

    public static T Item<T>() where T : ArsenalItem => Registry.ActiveArray.OfType<T>().Single();
}

/// <summary>Runs the collection that unloads the plugin after every other.</summary>
public sealed class UnloadLast : ITestCollectionOrderer
{
    public UnloadLast(IMessageSink sink) { }

    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(collection => collection.DisplayName.Contains(nameof(LoadTests)));
}
