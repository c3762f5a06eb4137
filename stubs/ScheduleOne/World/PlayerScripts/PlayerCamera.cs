// Stand-in for Il2CppScheduleOne.PlayerScripts.PlayerCamera: look permission, cursor mode, UI locks, camera/FOV overrides and the ray
// along the player's look.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public UnityEngine.Camera Camera;

        public bool CanLook { get; protected set; } = true;

        public bool transformOverriden;

        public bool fovOverriden;

        public float OverriddenFOV;

        public UnityEngine.Vector3 OverridePosition;

        public UnityEngine.Quaternion OverrideRotation;

        public Il2CppSystem.Collections.Generic.List<string> activeUIElements = new();

        public Il2CppSystem.Collections.Generic.List<string> ActiveUIElements => activeUIElements;

        public int ActiveUIElementCount => activeUIElements.Count;

        public void SetCanLook(bool c) => CanLook = c;

        public void RemoveActiveUIElement(string name) => activeUIElements.Remove(name);

        public void FreeMouse(bool freeMouse = true)
        {
            UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
        }

        public void LockMouse(bool lockMouse = true)
        {
            UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.Locked;
            UnityEngine.Cursor.visible = false;
        }

        public void OverrideTransform(UnityEngine.Vector3 worldPos, UnityEngine.Quaternion rot, float lerpTime, bool keepParented = false)
        {
            transformOverriden = true;
            OverridePosition = worldPos;
            OverrideRotation = rot;
            if (Camera != null)
            {
                Camera.transform.position = worldPos;
                Camera.transform.rotation = rot;
            }
        }

        public void StopTransformOverride(float lerpTime, bool reenableCameraLook = true, bool returnToOriginalRotation = true)
        {
            transformOverriden = false;
            if (reenableCameraLook)
            {
                SetCanLook(true);
            }
            if (Camera != null && transform != null)
            {
                Camera.transform.position = transform.position;
                Camera.transform.rotation = transform.rotation;
            }
        }

        public void OverrideFOV(float fov, float lerpTime)
        {
            fovOverriden = true;
            OverriddenFOV = fov;
        }

        public void StopFOVOverride(float lerpTime = 0f) => fovOverriden = false;

        public bool LookRaycast(float range, ref UnityEngine.RaycastHit hit, int layerMask, bool includeTriggers = true, float radius = 0f)
        {
            var eye = Camera != null ? Camera.transform : transform;
            return UnityEngine.Physics.Raycast(eye.position, eye.forward, out hit, range, layerMask,
                includeTriggers ? UnityEngine.QueryTriggerInteraction.Collide : UnityEngine.QueryTriggerInteraction.Ignore);
        }
    }
}
