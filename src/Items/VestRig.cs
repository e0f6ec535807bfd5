using System.Collections.Generic;
using UnityEngine;
using SBGArsenal.Core;

namespace SBGArsenal.Items
{
    /// <summary>
    /// A burning fuse standing out of the top of an armed wearer's head, built from primitives.
    /// </summary>
    public class VestRig : MonoBehaviour
    {
        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        // Used when nothing on the wearer says how tall their head is.
        const float FallbackHeadSpan = 0.22f;

        Transform _spark;
        Vector3 _sparkScale;

        // Keeps the fuse readable without letting it grow out of proportion.
        const float MinFuseHeight = 0.04f;
        const float MaxFuseHeight = 0.2f;

        static bool _loggedSize;

        /// <summary>
        /// Builds the fuse on top of the wearer's head.
        ///
        /// <para>
        /// Parented to the head bone so it moves and turns with every animation, but sized and placed
        /// in world space off the wearer's crown height, then converted back into the bone's units.
        /// </para>
        /// </summary>
        public static VestRig Attach(PlayerInfo wearer)
        {
            var head = wearer.HeadBone != null ? wearer.HeadBone : wearer.transform;

            float crown = CrownHeight(wearer, head);
            // At least 0.02 m, so a crown at or below the head bone still gives a fuse.
            float headSpan = Mathf.Max(0.02f, crown - head.position.y);

            var root = new GameObject("Arsenal_VestFuse");
            // Local position and rotation are overwritten below in world space; only the parent
            // matters here.
            root.transform.SetParent(head, worldPositionStays: false);

            // The head bone may be scaled, so the fuse's world size is divided back out of it.
            float fuseLength = Mathf.Clamp(headSpan * 0.4f *
                                           Mathf.Max(0.05f, ArsenalConfig.VestFuseScale.Value),
                MinFuseHeight, MaxFuseHeight);
            if (!_loggedSize)
            {
                // Printed once, not per wearer.
                _loggedSize = true;
                Plugin.Log.LogInfo($"Vest fuse: head span {headSpan:0.###}m, fuse {fuseLength:0.###}m.");
            }
            // Dividing by the bone's world length along each axis makes one local unit of the root
            // equal fuseLength metres.
            root.transform.localScale = new Vector3(
                fuseLength / AxisLength(head, Vector3.right),
                fuseLength / AxisLength(head, Vector3.up),
                fuseLength / AxisLength(head, Vector3.forward));

            root.transform.position = new Vector3(head.position.x, crown, head.position.z);
            // Faces the way the wearer faces, whatever the bone's own rotation, and turns with the
            // bone from then on.
            root.transform.rotation = wearer.transform.rotation;

            var rig = root.AddComponent<VestRig>();
            rig.Build();
            return rig;
        }

        static float CrownHeight(PlayerInfo wearer, Transform head)
        {
            // The top of the upright collider; failing that, the top of the skinned meshes, and
            // failing those, a fixed span above the head bone.
            var uprightCollider = wearer.Movement != null ? wearer.Movement.UprightCollider : null;
            if (uprightCollider != null)
            {
                // Centre plus half the height is the capsule's top, converted with the wearer's
                // transform. For a centre at 0.9 and height 1.8 that is local y 1.8.
                var center = uprightCollider.center + Vector3.up * (uprightCollider.height * 0.5f);
                return wearer.transform.TransformPoint(center).y;
            }

            var found = false;
            Bounds all = default;
            foreach (var renderer in wearer.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (renderer == null) continue;
                // The first bounds seed the union. Encapsulating into the default Bounds would
                // stretch it to the world origin.
                if (!found) { all = renderer.bounds; found = true; }
                else all.Encapsulate(renderer.bounds);
            }

            return found ? all.max.y : head.position.y + FallbackHeadSpan;
        }

        static float AxisLength(Transform bone, Vector3 axis)
        {
            var scale = bone.TransformVector(axis).magnitude;
            // A zero-scaled bone would divide by zero in Attach, so 1 is used instead.
            return scale > 0.0001f ? scale : 1f;
        }

        readonly List<Material> _sparks = new();

        void Build()
        {
            var brass = new Color(0.3f, 0.24f, 0.18f);
            var sparkColour = new Color(1f, 0.72f, 0.2f);

            // Positions and sizes here are in the root's units, one per fuseLength. For a 0.088 m
            // fuse the spark at 0.79 sits about 0.07 m above the crown.
            Add(PrimitiveType.Cylinder, new Vector3(0f, 0.22f, 0f),
                new Vector3(0.12f, 0.22f, 0.12f), brass);

            // Bent off vertical.
            Add(PrimitiveType.Cylinder, new Vector3(0.1f, 0.62f, 0f), new Vector3(0.11f, 0.2f, 0.11f),
                brass, Quaternion.Euler(0f, 0f, -30f));

            var sparkObject = Add(PrimitiveType.Sphere, new Vector3(0.2f, 0.79f, 0f),
                Vector3.one * 0.3f, sparkColour);
            _spark = sparkObject.transform;
            _sparkScale = _spark.localScale;

            var sparkRenderer = sparkObject.GetComponent<Renderer>();
            if (sparkRenderer != null)
            {
                // renderer.material makes a per-renderer copy, so setting its emission touches
                // only this spark.
                sparkRenderer.material.EnableKeyword("_EMISSION");
                _sparks.Add(sparkRenderer.material);
            }
        }

        GameObject Add(PrimitiveType shape, Vector3 position, Vector3 scale, Color color,
            Quaternion? rotation = null)
        {
            var part = PrefabBuilder.AddPart(gameObject, shape, position, scale, rotation);

            // No collider of its own, so nothing can snag on it.
            var collider = part.GetComponent<Collider>();
            // Removed immediately rather than at the end of the frame, so the part never has a
            // live collider.
            if (collider != null) Object.DestroyImmediate(collider);

            PrefabBuilder.Paint(part, color, 0f);
            return part;
        }

        /// <summary>
        /// Brightens and enlarges the spark; driven by <see cref="VestGlow"/> as the fuse runs out.
        /// </summary>
        public void SetWarningLight(float intensity)
        {
            // As intensity goes from 0 to 1, emission runs from 0.5 to 5.5 times the base colour
            // and the spark from 0.8 to 1.4 times its size.
            var emission = new Color(1f, 0.6f, 0.15f) * (0.5f + intensity * 5f);
            foreach (var material in _sparks)
                if (material != null) material.SetColor(EmissionColor, emission);

            if (_spark != null)
                _spark.localScale = _sparkScale * (0.8f + intensity * 0.6f);
        }

        // The spark's copy from Build is this rig's own, so it goes with the rig.
        void OnDestroy()
        {
            foreach (var material in _sparks) Destroy(material);
        }
    }
}
