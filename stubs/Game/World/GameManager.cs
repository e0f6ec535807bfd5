// Stand-in for the game's manager and settings objects (Assembly-CSharp): GameManager, its settings, and the player's GameSettings.
using FMODUnity;
using UnityEngine;

public static class GameManager
{
    private static Camera _camera;

    /// <summary>The gameplay camera; made on first use (kept across scene loads), or set by the host.</summary>
    public static Camera Camera
    {
        get
        {
            if (_camera == null)
            {
                var cameraObject = new GameObject("Main Camera");
                Object.DontDestroyOnLoad(cameraObject);
                _camera = cameraObject.AddComponent<Camera>();
                _camera.fieldOfView = GameSettings.All.Graphics.FieldOfView;
            }
            return _camera;
        }
        set => _camera = value;
    }

    public static ItemSettings ItemSettings { get; set; } = new();
    public static AudioSettings AudioSettings { get; set; } = new();
    public static LayerSettings LayerSettings { get; set; } = new();
    public static UiSettings UiSettings { get; set; } = new();
    public static CameraGameplaySettings CameraGameplaySettings { get; set; } = new();
}

public class ItemSettings
{
    public float CoffeeEffectDuration { get; set; } = 8f;

    /// <summary>The elephant gun's muzzle, local to the hand that holds it.</summary>
    public Vector3 ElephantGunLocalBarrelEnd { get; set; } = new(0f, 0.03f, 0.6f);

    public float RailgunZoomFinalFov { get; set; } = 30f;
    public float RailgunZoomCameraSensitivityFactor { get; set; } = 0.4f;
}

public class AudioSettings
{
    public EventReference LandmineExplosionEvent { get; set; } = new() { Path = "event:/Items/Landmine/Explosion" };
    public EventReference LandmineArmedBeepEvent { get; set; } = new() { Path = "event:/Items/Landmine/ArmedBeep" };
    public EventReference BallRespawnEvent { get; set; } = new() { Path = "event:/Ball/Respawn" };
    public EventReference CosmeticsButtonSelectDisabled { get; set; } = new() { Path = "event:/UI/Cosmetics/SelectDisabled" };
}

public class LayerSettings
{
    /// <summary>What a gunshot can hit: the ground (layer 0) and players and balls (layer 8).</summary>
    public int GunHittablesMask { get; set; } = (1 << 0) | (1 << 8);

    /// <summary>What a player can stand on: the ground (layer 0).</summary>
    public int PlayerGroundableMask { get; set; } = 1 << 0;
}

public class UiSettings
{
    public string ApplyColorTag(string text, TextHighlight highlight) =>
        highlight switch
        {
            TextHighlight.Yellow => $"<color=#FFD84A>{text}</color>",
            _ => text
        };
}

public class ScreenshakeSettings
{
    public float Intensity { get; set; } = 1f;
    public float Duration { get; set; } = 0.5f;
}

public class CameraGameplaySettings
{
    public ScreenshakeSettings LandmineExplosionScreenshakeSettings { get; set; } = new() { Intensity = 1.2f, Duration = 0.6f };
}

// The player's own settings.
public class GameSettings
{
    public static GameSettings All { get; } = new();

    public GraphicsSettings Graphics { get; } = new();

    public class GraphicsSettings
    {
        public float FieldOfView { get; set; } = 70f;
    }
}
