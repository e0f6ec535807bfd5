// Stand-in for the game's prefabs and spawning (host API): builds players, balls and holes as the game would.
using Mirror;
using UnityEngine;

public static class GameWorld
{
    /// <summary>Players and balls; the ground is on layer 0.</summary>
    public const int PlayerLayer = 8;

    internal const string HeadBonePath = "Body/Head";
    internal const string RightHandPath = "Body/RightHand";
    internal const string LeftHandPath = "Body/LeftHand";

    /// <summary>
    /// Builds a player as the game's prefab would and spawns it (the local one as the host's own
    /// player, which also becomes CameraModuleController.LocalInventory). The server must be listening.
    /// </summary>
    public static PlayerInfo SpawnPlayer(Vector3 position, bool isLocalPlayer)
    {
        var root = new GameObject(isLocalPlayer ? "Player (local)" : "Player");
        root.SetActive(false);
        root.layer = PlayerLayer;
        root.transform.position = position;
        root.AddComponent<NetworkIdentity>();
        root.AddComponent<Rigidbody>();
        var upright = root.AddComponent<CapsuleCollider>();
        upright.center = new Vector3(0f, 0.9f, 0f);
        upright.height = 1.8f;
        upright.radius = 0.35f;

        var body = AddChild(root.transform, "Body", Vector3.zero);
        var skin = body.gameObject.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMaterial = new Material(Shader.Find("Standard")) { name = "PlayerBody", color = Color.white };
        skin.localBounds = new Bounds(new Vector3(0f, 0.9f, 0f), new Vector3(0.7f, 1.8f, 0.5f));
        var animator = body.gameObject.AddComponent<Animator>();
        animator.AddParameter("IsChargingSwing", AnimatorControllerParameterType.Bool);
        animator.AddParameter("SwingCharge", AnimatorControllerParameterType.Float);
        animator.AddParameter("IsSwinging", AnimatorControllerParameterType.Bool);
        animator.AddParameter("IsFlourishing", AnimatorControllerParameterType.Bool);
        animator.AddParameter("Speed", AnimatorControllerParameterType.Float);
        AddChild(body, "Head", new Vector3(0f, 1.6f, 0f));
        AddChild(body, "RightHand", new Vector3(0.35f, 1.0f, 0.25f)).gameObject.AddComponent<EquipmentSwitcher>();
        AddChild(body, "LeftHand", new Vector3(-0.35f, 1.0f, 0.25f)).gameObject.AddComponent<EquipmentSwitcher>();

        root.AddComponent<PlayerMovement>();
        root.AddComponent<PlayerInventory>();
        root.AddComponent<PlayerInput>();
        root.AddComponent<PlayerGolfer>();
        root.AddComponent<PlayerAudio>();
        root.AddComponent<PlayerAnimatorIo>();
        root.AddComponent<Hittable>();
        root.AddComponent<Entity>();
        root.AddComponent<LockOnTarget>();
        var info = root.AddComponent<PlayerInfo>();
        root.SetActive(true);

        if (isLocalPlayer)
        {
            NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, root);
            CameraModuleController.LocalInventory = info.Inventory;
        }
        else
        {
            NetworkServer.Spawn(root);
        }
        return info;
    }

    /// <summary>Builds <paramref name="owner"/>'s ball at <paramref name="position"/> and spawns it.</summary>
    public static GolfBall SpawnBall(PlayerInfo owner, Vector3 position)
    {
        var root = new GameObject(owner != null ? $"{owner.name}'s ball" : "Golf ball");
        root.SetActive(false);
        root.layer = PlayerLayer;
        root.transform.position = position;
        root.AddComponent<NetworkIdentity>();
        root.AddComponent<Rigidbody>();
        root.AddComponent<SphereCollider>().radius = 0.1f;
        root.AddComponent<Entity>();
        root.AddComponent<Hittable>();
        root.AddComponent<LevelBoundsTracker>();
        var ball = root.AddComponent<GolfBall>();
        root.SetActive(true);
        ball.ServerLastStrokePosition = position;
        if (owner != null && owner.AsGolfer != null)
        {
            owner.AsGolfer.OwnBall = ball;
        }
        NetworkServer.Spawn(root);
        return ball;
    }

    /// <summary>A hole whose ball trigger (a trigger sphere on the ground layer) sits at <paramref name="position"/>.</summary>
    public static GolfHoleTrigger SpawnHole(Vector3 position)
    {
        var root = new GameObject("Golf hole");
        root.transform.position = position;
        var trigger = root.AddComponent<SphereCollider>();
        trigger.radius = 0.3f;
        trigger.isTrigger = true;
        var hole = root.AddComponent<GolfHoleTrigger>();
        hole.ballTrigger = trigger;
        return hole;
    }

    private static Transform AddChild(Transform parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name);
        child.layer = parent.gameObject.layer;
        child.transform.SetParent(parent, false);
        child.transform.localPosition = localPosition;
        return child.transform;
    }
}
