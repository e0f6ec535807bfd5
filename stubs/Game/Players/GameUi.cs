// Stand-in for the game's UI and update plumbing (Assembly-CSharp): chat, popups, lock-on markers, BUpdate, singletons.
using System.Collections.Generic;
using UnityEngine;

public class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
{
    public static T Instance { get; private set; }
    public static bool HasInstance => Instance != null;

    protected virtual void Awake()
    {
        Instance = (T)this;
    }

    protected virtual void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }
}

public class TextPopupManager : SingletonBehaviour<TextPopupManager>
{
    /// <summary>Every popup shown, in order.</summary>
    public static readonly List<string> Popups = new();
}

public static class TextChatUi
{
    /// <summary>Every chat line shown, in order.</summary>
    public static readonly List<string> Messages = new();

    public static void ShowMessage(string message)
    {
        Messages.Add(message);
    }
}

public static class LockOnTargetUiManager
{
    /// <summary>The lock-on markers on screen.</summary>
    public static readonly List<LockOnTarget> Shown = new();

    public static void ClearTargets()
    {
        Shown.Clear();
    }
}

public enum BUpdateLoopType
{
    Update,
}

public static class BUpdate
{
    /// <summary>The registered callbacks; registering twice lists it twice.</summary>
    public static readonly List<(object Callback, BUpdateLoopType LoopType)> Registered = new();

    public static void RegisterCallback(object callback, BUpdateLoopType loopType)
    {
        Registered.Add((callback, loopType));
    }

    public static void DeregisterCallback(object callback, BUpdateLoopType loopType)
    {
        Registered.Remove((callback, loopType));
    }
}
