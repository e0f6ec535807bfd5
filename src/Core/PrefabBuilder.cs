using UnityEngine;

namespace SBGArsenal.Core
{
    /// <summary>
    /// Builds the items' held models: a borrowed game prefab, or parts made from primitives.
    /// </summary>
    public static class PrefabBuilder
    {
        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// A copy of the game's prefab for that equipment, scaled, repainted with the tint when there
        /// is one, and its renderers given the emission; null for None or when the game has none.
        /// </summary>
        public static GameObject Borrow(EquipmentType equipmentType, float scale, Color? tint, float emission)
        {
            if (equipmentType == EquipmentType.None ||
                !EquipmentCollection.TryGetEquipmentSettings(equipmentType, out var settings) ||
                settings.Prefab == null)
                return null;

            var model = Object.Instantiate(settings.Prefab.gameObject);
            model.transform.localScale *= scale;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                Repaint(renderer, tint ?? renderer.sharedMaterial.color, emission);
            return model;
        }

        /// <summary>
        /// Gives every renderer under the object its own material of the colour, emitting the colour
        /// times the emission.
        /// </summary>
        public static void Paint(GameObject gameObject, Color colour, float emission)
        {
            foreach (var renderer in gameObject.GetComponentsInChildren<Renderer>(true))
                Repaint(renderer, colour, emission);
        }

        static void Repaint(Renderer renderer, Color colour, float emission)
        {
            var material = new Material(renderer.sharedMaterial) { color = colour };
            material.EnableKeyword("_EMISSION");
            material.SetColor(EmissionColor, colour * emission);
            renderer.sharedMaterial = material;
        }

        /// <summary>A new primitive child of the parent, placed in the parent's local space.</summary>
        public static GameObject AddPart(GameObject parent, PrimitiveType primitiveType, Vector3 localPosition,
            Vector3 localScale, Quaternion? localRotation = null)
        {
            var part = GameObject.CreatePrimitive(primitiveType);
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = localPosition;
            part.transform.localRotation = localRotation ?? Quaternion.identity;
            part.transform.localScale = localScale;
            return part;
        }
    }
}
