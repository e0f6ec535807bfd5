// Stand-in for the game's camera control and reticle (Assembly-CSharp): CameraModuleController, its first-person module, and ReticleManager.
using System.Collections.Generic;
using UnityEngine;

public static class CameraModuleController
{
    private static readonly FirstPersonCameraModule FirstPerson = new();
    private static PlayerInventory _localInventory;
    private static GameObject _driver;

    /// <summary>The local player's inventory, whose first-person aim picks the camera module.</summary>
    public static PlayerInventory LocalInventory
    {
        get => _localInventory;
        set
        {
            _localInventory = value;
            if (_driver == null)
            {
                _driver = new GameObject("CameraModuleController");
                Object.DontDestroyOnLoad(_driver);
                _driver.AddComponent<Driver>();
            }
            SwitchModule();
        }
    }

    /// <summary>Every screen shake asked for: its settings and where it came from.</summary>
    public static readonly List<(ScreenshakeSettings Settings, Vector3 Position)> Shakes = new();

    /// <summary>
    /// FirstPerson while LocalInventory is in first-person aim, else Orbit. The camera switches in
    /// LateUpdate, after the frame's gameplay, so a module can still tidy up in the frame the aim ends.
    /// </summary>
    public static CameraModuleType CurrentModuleType { get; private set; }

    /// <summary>The first-person module, while it is the current one.</summary>
    public static bool TryGetFirstPersonModule(out FirstPersonCameraModule module)
    {
        module = CurrentModuleType == CameraModuleType.FirstPerson ? FirstPerson : null;
        return module != null;
    }

    public static void Shake(ScreenshakeSettings settings, Vector3 position)
    {
        Shakes.Add((settings, position));
    }

    private static void SwitchModule()
    {
        CurrentModuleType = _localInventory != null && _localInventory.IsInFirstPersonAim
            ? CameraModuleType.FirstPerson
            : CameraModuleType.Orbit;
    }

    private class Driver : MonoBehaviour
    {
        private void LateUpdate() => SwitchModule();
    }
}

// The camera at the local player's eyes, looking where GameManager.Camera looks.
public class FirstPersonCameraModule
{
    private const float EyeHeight = 1.5f;

    /// <summary>The eye position as of the last UpdateModule.</summary>
    public Vector3 position;

    /// <summary>The local player's transform, null while there is none.</summary>
    public Transform Viewer =>
        CameraModuleController.LocalInventory != null ? CameraModuleController.LocalInventory.transform : null;

    /// <summary>Moves the eye (and the camera) to the viewer's head.</summary>
    public void UpdateModule()
    {
        var viewer = Viewer;
        if (viewer == null)
        {
            return;
        }
        position = viewer.position + viewer.up * EyeHeight;
        GameManager.Camera.transform.position = position;
    }

    public Vector3 GetCurrentForward() => GameManager.Camera.transform.forward;

    public void OverrideFovInstantly(float fov)
    {
        GameManager.Camera.fieldOfView = fov;
    }

    public void CancelFovOverrideInstantly()
    {
        GameManager.Camera.fieldOfView = GameSettings.All.Graphics.FieldOfView;
    }
}

public static class ReticleManager
{
    public static ReticleType Reticle { get; private set; }
    public static float RailgunNormalizedCharge { get; private set; }
    public static float RailgunYaw { get; private set; }

    public static void SetReticle(ReticleType reticleType)
    {
        Reticle = reticleType;
    }

    public static void SetRailgunNormalizedCharge(float normalizedCharge)
    {
        RailgunNormalizedCharge = normalizedCharge;
    }

    public static void SetRailgunYaw(float yaw)
    {
        RailgunYaw = yaw;
    }
}
