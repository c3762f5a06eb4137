// Stand-in for UnityEngine.AI (NavMesh, NavMeshHit): the whole ground is walkable, so sampling answers with the point itself.
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }

        public float distance { get; set; }
    }

    public static class NavMesh
    {
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, distance = 0f };
            return true;
        }
    }
}
