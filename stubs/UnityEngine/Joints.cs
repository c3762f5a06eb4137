// Stand-in for UnityEngine's joints (Joint, ConfigurableJoint, SoftJointLimit): they store their connection and limits; nothing is simulated.
namespace UnityEngine
{
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }

        public Vector3 anchor { get; set; }

        /// <summary>
        /// Stored as given; unlike Unity, it is never derived from anchor, even when
        /// autoConfigureConnectedAnchor is true.
        /// </summary>
        public Vector3 connectedAnchor { get; set; }

        public bool autoConfigureConnectedAnchor { get; set; } = true;
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;

        public SoftJointLimit linearLimit { get; set; }

        public SoftJointLimit angularZLimit { get; set; }
    }

    public enum ConfigurableJointMotion
    {
        Locked,
        Limited,
        Free,
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }
}
