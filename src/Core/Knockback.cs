namespace SBGArsenal.Core
{
    /// <summary>
    /// How an item's hits throw their targets: MinSpeed at MinDistance from the hit's origin, falling
    /// to MaxSpeed at MaxDistance, with at least MinUpwardSpeed upward.
    /// </summary>
    public struct Knockback
    {
        public float MinDistance;
        public float MaxDistance;
        public float MinSpeed;
        public float MaxSpeed;
        public float MinUpwardSpeed;
    }
}
