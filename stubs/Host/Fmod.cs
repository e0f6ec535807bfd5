// Stand-in for FMOD's Unity integration (FMODUnity): one-shot sounds, kept as a record instead of played.
using System.Collections.Generic;
using UnityEngine;

namespace FMODUnity;

public struct EventReference
{
    public string Path;

    public override string ToString() => Path ?? "";
}

public static class RuntimeManager
{
    /// <summary>Every one-shot played, in order; the host reads and clears it.</summary>
    public static readonly List<(EventReference Event, Vector3 Position)> Played = new();

    public static void PlayOneShot(EventReference eventReference, Vector3 position)
    {
        Played.Add((eventReference, position));
    }
}
