// Stand-in for S1API.Entities.Appearance.AvatarLayer: one avatar layer or accessory, by resource path and tint.
using UnityEngine;

namespace S1API.Entities.Appearance
{
    public sealed record AvatarLayer(string Path, Color Color);
}
