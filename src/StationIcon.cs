/*
 * Renders a model into a sprite with the shared icon generator. The model is turned to face the
 * generator's camera across the horizontal plane, then rotated a further 25 degrees.
 */
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using S1API.Rendering;

namespace BrateVo;

internal static class StationIcon
{
    internal static Sprite Generate(Transform model, bool skinned = false)
    {
        var generator = Singleton<IconGenerator>.Instance;
        // Returns null when the generator or its camera and container are missing.
        if (generator?.CameraPosition == null || generator.ItemContainer == null) return null;
        var originalRotation = model.localRotation;
        try
        {
            var camera = generator.ItemContainer.InverseTransformPoint(generator.CameraPosition.transform.position);
            var viewDirection = new Vector3(camera.x, 0, camera.z);
            // A camera almost straight above the container gives no horizontal direction to face.
            if (viewDirection.sqrMagnitude < .0001f) return null;
            var faceCamera = Quaternion.FromToRotation(Vector3.back, viewDirection.normalized);
            model.localRotation = faceCamera * Quaternion.Euler(0, -25, 0);
            // The model's rotation is restored in finally even if rendering throws.
            return IconFactory.GenerateIconSprite(model, 256, skinned, true, .76f);
        }
        finally { model.localRotation = originalRotation; }
    }
}
