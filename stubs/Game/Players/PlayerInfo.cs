// Stand-in for the game's player root component (Assembly-CSharp): the player's parts, team and states.
using Mirror;
using UnityEngine;

public class PlayerInfo : NetworkBehaviour
{
    public PlayerMovement Movement { get; private set; }
    public PlayerInventory Inventory { get; private set; }
    public PlayerInput Input { get; private set; }
    public PlayerGolfer AsGolfer { get; private set; }
    public PlayerAnimatorIo AnimatorIo { get; private set; }
    public PlayerAudio PlayerAudio { get; private set; }
    public EquipmentSwitcher RightHandEquipmentSwitcher { get; private set; }
    public EquipmentSwitcher LeftHandEquipmentSwitcher { get; private set; }
    public Transform HeadBone { get; private set; }

    /// <summary>0 means on no team.</summary>
    public int TeamNumber { get; set; }

    public bool IsSmokeBombInvisible { get; set; }
    public bool IsEmoting { get; set; }

    private void Awake()
    {
        Movement = GetComponent<PlayerMovement>();
        Inventory = GetComponent<PlayerInventory>();
        Input = GetComponent<PlayerInput>();
        AsGolfer = GetComponent<PlayerGolfer>();
        AnimatorIo = GetComponent<PlayerAnimatorIo>();
        PlayerAudio = GetComponent<PlayerAudio>();
        HeadBone = transform.Find(GameWorld.HeadBonePath);
        RightHandEquipmentSwitcher = FindSwitcher(GameWorld.RightHandPath);
        LeftHandEquipmentSwitcher = FindSwitcher(GameWorld.LeftHandPath);
    }

    private EquipmentSwitcher FindSwitcher(string path)
    {
        var hand = transform.Find(path);
        return hand != null ? hand.GetComponent<EquipmentSwitcher>() : null;
    }

    public void LocalPlayerCancelSmokeBombInvisibility()
    {
        if (isLocalPlayer)
        {
            IsSmokeBombInvisible = false;
        }
    }

    public void CancelEmote(bool immediately)
    {
        IsEmoting = false;
    }

    public bool IsTeammateOf(PlayerInfo other, bool requireBothOnTeams)
    {
        if (other == null)
        {
            return false;
        }
        if (TeamNumber == 0 || other.TeamNumber == 0)
        {
            return !requireBothOnTeams && TeamNumber == other.TeamNumber;
        }
        return TeamNumber == other.TeamNumber;
    }

    public static void PopupPenalty(string message)
    {
        if (SingletonBehaviour<TextPopupManager>.HasInstance)
        {
            TextPopupManager.Popups.Add(message);
        }
    }
}
