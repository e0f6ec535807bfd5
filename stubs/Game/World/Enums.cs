// Stand-in for the game's enums (Assembly-CSharp): the values the mod and the player stand-ins name.

// The game's own items count up from 1; a mod's items sit far past them.
public enum ItemType
{
    None = 0,
    Coffee = 1,
    Airhorn = 2,
    ElephantGun = 3,
    Landmine = 4,
    GolfCart = 5,
    Electromagnet = 6,
    IceShardLocator = 7,
    OrbitalLaser = 8,
    Railgun = 9
}

public enum EquipmentType
{
    None = 0,
    Violin = 1,
    Hammer = 2,
    ElephantGun = 3,
    Anvil = 4,
    RainbowBall = 5
}

public enum ItemUseType
{
    None,
    OnItemUseStarted,
    UseThrowStart,
    AimSwing,
    Swing,
    Firing,
    Shoot,
    Special,
    Diving,
    Building
}

public enum ItemNonAimingUse
{
    Throw,
    AllowDifferent,
    NeverAllow
}

public enum EliminationReason
{
    None,
    Explosion,
    Sniper,
    Hammer,
    Scorch,
    ElephantGun,
    Railgun,
    Reflected
}

public enum KnockoutType
{
    None,
    Explosion,
    Sniper,
    Hammer,
    Spike
}

public enum VfxType
{
    Hit,
    Explosion,
    Explosion1,
    ExplosionSmoke,
    BlackSmokeBuilding,
    Flame,
    Launch,
    PushBall,
    Accelerator,
    LandmineArmed,
    LandmineExplosion,
    BallRespawnedTeleport
}

public enum DiveType
{
    None
}

public enum DivingState
{
    None,
    Diving
}

public enum ReticleType
{
    None,
    Railgun
}

public enum CameraModuleType
{
    Orbit,
    FirstPerson
}

public enum TextHighlight
{
    Yellow
}
