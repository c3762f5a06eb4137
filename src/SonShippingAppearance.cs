/*
 * Sets the shipping NPC's default look: one dark brown tone for the skin and both eyelids, black
 * hair, a neutral face, and a black T-shirt, jeans, sneakers and Oakleys.
 */
using System;
using S1API.Entities;
using UnityEngine;

namespace BrateVo;

internal static class SonShippingAppearance
{
    internal static void Configure(NPCPrefabBuilder builder) => builder.WithAppearanceDefaults(
        (Action<NPCPrefabBuilder.AvatarDefaultsBuilder>)(appearance =>
    {
        var palette = new Color32(45, 30, 25, 255);
        appearance.SkinColor = palette;
        appearance.LeftEyeLidColor = palette;
        appearance.RightEyeLidColor = palette;
        appearance.HairColor = Color.black;
        appearance.WithFaceLayer("Avatar/Layers/Face/Face_Neutral", Color.white);
        appearance.WithBodyLayer("Avatar/Layers/Top/T-Shirt", Color.black);
        appearance.WithBodyLayer("Avatar/Layers/Bottom/Jeans", Color.black);
        appearance.WithAccessoryLayer("Avatar/Accessories/Feet/Sneakers/Sneakers", Color.black);
        appearance.WithAccessoryLayer("Avatar/Accessories/Head/Oakleys/Oakleys", Color.black);
        // The cap is added only when its resource loads, so the avatar still builds without it.
        if (Resources.Load<GameObject>("Avatar/Accessories/Head/Cap/Cap") != null)
            appearance.WithAccessoryLayer("Avatar/Accessories/Head/Cap/Cap", Color.black);
    }));
}
