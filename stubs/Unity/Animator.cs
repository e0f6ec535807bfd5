// Stand-in for Unity's engine (UnityEngine): Animator and its controller's parameters (no clips are played).
using System.Collections.Generic;

namespace UnityEngine;

public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4 }

public class AnimatorControllerParameter
{
    public string name { get; set; }

    public AnimatorControllerParameterType type { get; set; }

    public int nameHash => Animator.StringToHash(name);
}

// Holds the parameter list and the number of layers that its animators share.
public class RuntimeAnimatorController : Object
{
    internal readonly List<AnimatorControllerParameter> parameters = new();

    // Host API: the number of layers.
    public int layerCount { get; set; } = 1;
}

public class Animator : Behaviour
{
    Dictionary<int, float> values = new();
    Dictionary<int, float> weights = new();

    public RuntimeAnimatorController runtimeAnimatorController { get; set; }

    public float speed { get; set; } = 1f;

    public bool fireEvents { get; set; } = true;

    public bool applyRootMotion { get; set; }

    public AnimatorControllerParameter[] parameters =>
        runtimeAnimatorController != null ? runtimeAnimatorController.parameters.ToArray() : new AnimatorControllerParameter[0];

    public int layerCount => runtimeAnimatorController != null ? runtimeAnimatorController.layerCount : 0;

    public static int StringToHash(string name)
    {
        // FNV-1a.
        uint hash = 2166136261;
        foreach (char c in name) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }

    // Host API: adds a parameter to this animator's controller (made if it has none).
    public void AddParameter(string name, AnimatorControllerParameterType type)
    {
        runtimeAnimatorController ??= new RuntimeAnimatorController { name = gameObject.name };
        runtimeAnimatorController.parameters.Add(new AnimatorControllerParameter { name = name, type = type });
    }

    // No clips, so no parameter is driven by a curve.
    public bool IsParameterControlledByCurve(int id) => false;

    public float GetFloat(int id) => values.GetValueOrDefault(id);

    public void SetFloat(int id, float value) => Set(id, value);

    public int GetInteger(int id) => (int)values.GetValueOrDefault(id);

    public void SetInteger(int id, int value) => Set(id, value);

    public bool GetBool(int id) => values.GetValueOrDefault(id) != 0f;

    public void SetBool(int id, bool value) => Set(id, value ? 1f : 0f);

    public float GetLayerWeight(int layerIndex) => weights.TryGetValue(layerIndex, out var w) ? w : layerIndex == 0 ? 1f : 0f;

    public void SetLayerWeight(int layerIndex, float weight)
    {
        if (layerIndex > 0 && layerIndex < layerCount) weights[layerIndex] = weight;
    }

    // A parameter the controller does not have is ignored, as Unity does.
    void Set(int id, float value)
    {
        if (runtimeAnimatorController == null) return;
        foreach (var p in runtimeAnimatorController.parameters)
        {
            if (p.nameHash == id) values[id] = value;
        }
    }

    internal override void OnCopied()
    {
        values = new Dictionary<int, float>();
        weights = new Dictionary<int, float>();
    }
}
