// Stand-in for UnityEngine.AI: the NavMesh is flat walkable ground at y = 0, and a NavMeshAgent walks
// straight to its destination with its speed and acceleration.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0 }

    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>
        /// areaMask is ignored here; Unity samples only the areas in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z) };
            return Mathf.Abs(sourcePosition.y) <= maxDistance;
        }
    }

    public class NavMeshAgent : Component
    {
        private Vector3 _destination;
        private float _currentSpeed;

        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        /// <summary>
        /// autoBraking does nothing here; Unity slows the agent near its destination.
        /// </summary>
        public bool autoBraking { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public Vector3 velocity { get; private set; }
        public bool hasPath { get; private set; }
        /// <summary>
        /// Always false in this stub; Unity computes paths asynchronously, so it can be true after
        /// SetDestination.
        /// </summary>
        public bool pathPending => false;
        /// <summary>
        /// Always complete here; Unity can also report partial or invalid paths.
        /// </summary>
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
        public bool isOnNavMesh => Mathf.Abs(transform.position.y) < 0.05f;

        public float remainingDistance
        {
            get
            {
                if (!isOnNavMesh) return float.PositiveInfinity;
                if (!hasPath) return 0f;
                Vector3 d = _destination - transform.position; d.y = 0f;
                return d.magnitude;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            _destination = new Vector3(target.x, 0f, target.z);
            hasPath = true;
            return true;
        }

        public void ResetPath() { hasPath = false; }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = new Vector3(newPosition.x, 0f, newPosition.z);
            hasPath = false;
            velocity = Vector3.zero;
            _currentSpeed = 0f;
            return true;
        }

        internal void Step(float dt)
        {
            if (dt <= 0f) return;
            float remaining = remainingDistance;
            if (!hasPath || !isOnNavMesh || remaining <= stoppingDistance)
            {
                _currentSpeed = Mathf.MoveTowards(_currentSpeed, 0f, acceleration * dt);
                velocity = Vector3.zero;
                return;
            }
            _currentSpeed = Mathf.MoveTowards(_currentSpeed, speed, acceleration * dt);
            Vector3 dir = (_destination - transform.position); dir.y = 0f; dir = dir.normalized;
            float step = Mathf.Min(_currentSpeed * dt, remaining);
            transform.position += dir * step;
            velocity = dir * (step / dt);
            if (updateRotation && dir.sqrMagnitude > 0f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir), Mathf.Clamp01(angularSpeed * dt / 180f));
        }
    }
}
