// Stand-in for UnityEngine.AI (NavMesh, NavMeshHit, NavMeshAgent, NavMeshObstacle): no navigation mesh is baked, so sampling finds nothing; agents store their settings and destination.
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public int mask { get; set; }

        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            return false;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = default;
            return false;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public Vector3 destination { get; set; }

        public float speed { get; set; } = 3.5f;

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public bool isStopped { get; set; }

        public int areaMask { get; set; } = NavMesh.AllAreas;

        public Vector3 velocity { get; set; }
    }

    public class NavMeshObstacle : Behaviour
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;
    }
}
