// Stand-in for S1API.Rendering.IconFactory: makes an item icon sprite for a model (a blank texture of the asked size; nothing is rendered).
using UnityEngine;

namespace S1API.Rendering
{
    public static class IconFactory
    {
        public static Sprite GenerateIconSprite(Transform model, int resolution = 512, bool skinned = false, bool transparent = true, float padding = 0.8f)
        {
            if (model == null || resolution <= 0) return null;
            var texture = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false);
            var pixels = new Color32[resolution * resolution];
            if (!transparent) Array.Fill(pixels, new Color32(0, 0, 0, 255));
            texture.SetPixels32(pixels);
            texture.Apply();
            texture.name = model.name + "_Icon";
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, resolution, resolution), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = texture.name;
            return sprite;
        }
    }
}
