using UnityEngine;

namespace SBGArsenal.Core
{
    /// <summary>
    /// Draws an item's icon from its <see cref="ArsenalItem.IconPixel"/>, so no image asset is needed.
    /// </summary>
    public static class IconFactory
    {
        const int Size = 128;

        /// <summary>Whether (x, y) lies in the rectangle, its lower edges included.</summary>
        public static bool InRect(float x, float y, float xMin, float yMin, float xMax, float yMax) =>
            x >= xMin && x < xMax && y >= yMin && y < yMax;

        /// <summary>A centred disc of the tint on a clear ground.</summary>
        public static Color DiscPixel(float x, float y, Color tint) =>
            Vector2.Distance(new Vector2(x, y), new Vector2(0.5f, 0.5f)) < 0.42f ? tint : Color.clear;

        /// <summary>
        /// A square sprite whose every pixel is the item's IconPixel at the pixel's centre, with x and
        /// y running from 0 to 1 from the bottom left.
        /// </summary>
        public static Sprite Build(ArsenalItem item)
        {
            var texture = new Texture2D(Size, Size, TextureFormat.ARGB32, false)
            {
                name = $"Arsenal_{item.DisplayName}_Icon", wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };

            var pixels = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                    pixels[y * Size + x] = item.IconPixel((x + 0.5f) / Size, (y + 0.5f) / Size);
            texture.SetPixels(pixels);
            texture.Apply(false);

            return Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
        }
    }
}
