// Stand-in for Unity's Input System (UnityEngine.InputSystem): the mouse's scroll wheel, set by the host.
namespace UnityEngine.InputSystem;

public class Mouse
{
    public static Mouse current { get; } = new();

    public DeltaControl scroll { get; } = new();
}

public class DeltaControl
{
    // Host API: what ReadValue returns until the host sets it back.
    public Vector2 Value { get; set; }

    public Vector2 ReadValue() => Value;
}
