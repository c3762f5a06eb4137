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

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.status = NavMeshPathStatus.PathInvalid;
            return false;
        }
    }

    public class NavMeshPath : Il2CppSystem.Object
    {
        public NavMeshPathStatus status { get; set; } = NavMeshPathStatus.PathInvalid;

        public Vector3[] corners { get; set; } = Array.Empty<Vector3>();

        public void ClearCorners() => corners = Array.Empty<Vector3>();
    }

    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid,
    }

    public class NavMeshAgent : Behaviour
    {
        public Vector3 destination { get; set; }

        public float speed { get; set; } = 3.5f;

        public float angularSpeed { get; set; } = 120f;

        public float acceleration { get; set; } = 8f;

        public float stoppingDistance { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public bool isStopped { get; set; }

        public bool updatePosition { get; set; } = true;

        public bool updateRotation { get; set; } = true;

        public bool autoBraking { get; set; } = true;

        public int areaMask { get; set; } = NavMesh.AllAreas;

        public bool isOnNavMesh => false;

        public bool hasPath => false;

        public bool pathPending => false;

        public float remainingDistance => transform == null ? 0f : Vector3.Distance(transform.position, destination);

        public Vector3 velocity { get; set; }

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            return false;
        }

        public bool Warp(Vector3 newPosition)
        {
            if (transform != null)
            {
                transform.position = newPosition;
            }
            return true;
        }

        public void ResetPath()
        {
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public bool carving { get; set; }

        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;
    }
}
