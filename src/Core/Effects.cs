using UnityEngine;

namespace SBGArsenal.Core
{
    /// <summary>
    /// The game's pooled effects, played on every client.
    /// </summary>
    public static class Effects
    {
        /// <summary>
        /// Every client plays the effect locally there; a zero scale keeps the prefab's own.
        /// </summary>
        public static void PlayForAllClients(VfxType vfxType, Vector3 position, Quaternion? rotation = null,
            Vector3 scale = default) =>
            Net.BroadcastEffect(vfxType, position, rotation ?? Quaternion.identity, scale);
    }
}
