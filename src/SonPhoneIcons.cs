/*
 * Draws white line icons for the phone UI's symbols into 64×64 textures and caches one sprite per
 * symbol. Each symbol is a set of polylines in a 24×24 grid. Get returns the cached sprite when
 * there is one. Otherwise it colours each pixel by its distance to the nearest segment, then
 * builds the texture and sprite and keeps both alive across scene loads. Clear destroys every
 * cached object, so later Get calls rebuild them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateVo
{
    internal static class SonPhoneIcons
    {
        /// <summary>
        /// The texture is stored next to its sprite so Clear can destroy both. Destroying only the
        /// sprite would leave the texture alive.
        /// </summary>
        private static readonly Dictionary<SonPhoneSymbol, (Texture2D texture, Sprite sprite)> Cache = new Dictionary<SonPhoneSymbol, (Texture2D texture, Sprite sprite)>();

        internal static Sprite Get(SonPhoneSymbol symbol)
        {
            if (Cache.TryGetValue(symbol, out var cached))
            {
                return cached.sprite;
            }

            float[][] paths = Paths(symbol);
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Maps pixel centres into the 24-unit grid and flips y, because texture row 0
                    // is the bottom while path y grows downward. For example, pixel (0,0) maps to
                    // (0.1875, 23.8125).
                    float px = ((float)x + 0.5f) * 24f / 64f;
                    float py = 24f - ((float)y + 0.5f) * 24f / 64f;
                    float best = float.MaxValue;
                    foreach (float[] path in paths)
                    {
                        // Paths are flat x,y pairs, and each neighbouring pair of points forms one
                        // segment. A path with a single point adds no segment.
                        for (int i = 0; i < path.Length - 2; i += 2)
                        {
                            float x2 = path[i + 2];
                            float y2 = path[i + 3];
                            float dx = x2 - path[i];
                            float dy = y2 - path[i + 1];
                            float length = dx * dx + dy * dy;
                            // Projects the pixel onto the segment and clamps t to [0,1], so the
                            // nearest point stays on the segment. A zero-length segment uses its
                            // start point.
                            float t = length > 0f ? Math.Clamp(((px - path[i]) * dx + (py - path[i + 1]) * dy) / length, 0f, 1f) : 0f;
                            float ox = px - path[i] - dx * t;
                            float oy = py - path[i + 1] - dy * t;
                            best = Math.Min(best, MathF.Sqrt(ox * ox + oy * oy));
                        }
                    }
                    // Converts the distance to pixels at 64/24 px per unit. A distance of 0.775
                    // units or less gives full alpha, fading to zero at 1.15 units. This yields a
                    // stroke about 2.3 units wide with a one-pixel soft edge.
                    float alpha = Math.Clamp((1.15f - best) * 64f / 24f, 0f, 1f);
                    pixels[y * 64 + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            texture.name = "SON_UI_" + symbol.ToString();
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels(pixels);
            // Builds no mipmaps and drops the CPU-side pixel copy, so the texture cannot be read
            // back afterwards.
            texture.Apply(false, true);
            // 64 pixels per unit makes the sprite one unit wide, pivoted at its centre.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
            // Survives scene loads, so only Clear releases these objects.
            UnityEngine.Object.DontDestroyOnLoad(texture);
            UnityEngine.Object.DontDestroyOnLoad(sprite);
            Cache.Add(symbol, (texture, sprite));
            return sprite;
        }

        private static float[][] Paths(SonPhoneSymbol symbol)
        {
            switch (symbol)
            {
                case SonPhoneSymbol.Home:
                    return new[] { new[] { 3f, 10f, 12f, 3f, 21f, 10f }, new[] { 5f, 9f, 5f, 21f, 10f, 21f, 10f, 14f, 14f, 14f, 14f, 21f, 19f, 21f, 19f, 9f } };
                case SonPhoneSymbol.Shop:
                    return new[] { new[] { 3f, 9f, 21f, 9f, 19f, 21f, 5f, 21f, 3f, 9f }, new[] { 7f, 9f, 10f, 3f }, new[] { 17f, 9f, 14f, 3f }, new[] { 9f, 13f, 9f, 17f }, new[] { 15f, 13f, 15f, 17f } };
                case SonPhoneSymbol.Flask:
                    return new[] { new[] { 8f, 3f, 16f, 3f }, new[] { 10f, 3f, 10f, 9f, 4f, 19f, 5f, 21f, 19f, 21f, 20f, 19f, 14f, 9f, 14f, 3f }, new[] { 8f, 15f, 16f, 15f } };
                case SonPhoneSymbol.Products:
                    return new[] { new[] { 3f, 7f, 12f, 3f, 21f, 7f, 21f, 18f, 12f, 22f, 3f, 18f, 3f, 7f, 12f, 11f, 21f, 7f }, new[] { 12f, 11f, 12f, 22f }, new[] { 8f, 5f, 17f, 9f } };
                case SonPhoneSymbol.Cart:
                    // The 0.1-long segments draw round dots for the wheels.
                    return new[] { new[] { 2f, 3f, 5f, 3f, 8f, 16f, 19f, 16f, 22f, 7f, 6f, 7f }, new[] { 9f, 20f, 9f, 20.1f }, new[] { 18f, 20f, 18f, 20.1f } };
                case SonPhoneSymbol.Truck:
                    return new[] { new[] { 2f, 5f, 14f, 5f, 14f, 17f, 2f, 17f, 2f, 5f }, new[] { 14f, 9f, 18f, 9f, 22f, 13f, 22f, 17f, 14f, 17f }, new[] { 6f, 19f, 6f, 19.1f }, new[] { 18f, 19f, 18f, 19.1f } };
                case SonPhoneSymbol.Back:
                    return new[] { new[] { 13f, 4f, 5f, 12f, 13f, 20f }, new[] { 5f, 12f, 21f, 12f } };
                case SonPhoneSymbol.Close:
                    return new[] { new[] { 6f, 6f, 18f, 18f }, new[] { 18f, 6f, 6f, 18f } };
                case SonPhoneSymbol.Check:
                    return new[] { new[] { 4f, 12f, 9f, 17f, 20f, 6f } };
                // Any other symbol falls back to this single three-point path.
                default:
                    return new[] { new[] { 9f, 5f, 16f, 12f, 9f, 19f } };
            }
        }

        internal static void Clear()
        {
            foreach (var entry in Cache.Values)
            {
                UnityEngine.Object.Destroy(entry.sprite);
                UnityEngine.Object.Destroy(entry.texture);
            }
            // Emptied after destroying, so the next Get rebuilds the icon instead of returning a
            // destroyed sprite.
            Cache.Clear();
        }
    }
}
