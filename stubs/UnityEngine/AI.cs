// Stand-in for Unity's navigation (UnityEngine.AI): a NavMesh of flat walkable rectangles and agents that walk straight across them.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners { get; internal set; } = new Vector3[0];
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Walkable rectangle: x/z ranges at height y.
        internal struct Rect
        {
            public float minX, maxX, minZ, maxZ, y;
            public Vector3 Clamp(Vector3 p) => new Vector3(Mathf.Clamp(p.x, minX, maxX), y, Mathf.Clamp(p.z, minZ, maxZ));
        }
        internal static readonly List<Rect> Rects = new List<Rect>();

        /// <summary>Host: adds a walkable axis-aligned rectangle at height center.y.</summary>
        public static void AddRectangle(Vector3 center, float sizeX, float sizeZ) =>
            Rects.Add(new Rect { minX = center.x - sizeX / 2f, maxX = center.x + sizeX / 2f, minZ = center.z - sizeZ / 2f, maxZ = center.z + sizeZ / 2f, y = center.y });
        internal static void Clear() => Rects.Clear();

        /// <summary>Index of the rectangle with the nearest point to p (-1 when none), that point and its distance.</summary>
        internal static int Nearest(Vector3 p, out Vector3 point, out float distance)
        {
            int best = -1; point = default; distance = float.PositiveInfinity;
            for (int i = 0; i < Rects.Count; i++)
            {
                Vector3 q = Rects[i].Clamp(p);
                float d = Vector3.Distance(p, q);
                if (d < distance) { best = i; point = q; distance = d; }
            }
            return best;
        }

        /// <summary>Index of the rectangle p stands over, within tolerance of its height (-1 when none).</summary>
        internal static int Over(Vector3 p, float tolerance)
        {
            int best = -1; float bestDy = float.PositiveInfinity;
            for (int i = 0; i < Rects.Count; i++)
            {
                Rect r = Rects[i];
                float dy = Math.Abs(p.y - r.y);
                if (p.x >= r.minX && p.x <= r.maxX && p.z >= r.minZ && p.z <= r.maxZ && dy <= tolerance && dy < bestDy) { best = i; bestDy = dy; }
            }
            return best;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            // areaMask is ignored here, while Unity only samples areas in the mask.
            if (Nearest(sourcePosition, out Vector3 q, out float d) < 0 || d > maxDistance) return false;
            hit = new NavMeshHit { position = q, distance = d, hit = true, normal = Vector3.up };
            return true;
        }

        /// <summary>Nearest border point of the nearest rectangle; distance measured from the point clamped into it.</summary>
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = default;
            int i = Nearest(sourcePosition, out Vector3 q, out _);
            if (i < 0) return false;
            Rect r = Rects[i];
            float left = q.x - r.minX, right = r.maxX - q.x, back = q.z - r.minZ, front = r.maxZ - q.z;
            float d = Math.Min(Math.Min(left, right), Math.Min(back, front));
            // Edge point and the normal pointing from the edge into the rectangle.
            Vector3 e = q, n;
            if (d == left) { e.x = r.minX; n = Vector3.right; }
            else if (d == right) { e.x = r.maxX; n = -Vector3.right; }
            else if (d == back) { e.z = r.minZ; n = Vector3.forward; }
            else { e.z = r.maxZ; n = -Vector3.forward; }
            hit = new NavMeshHit { position = e, distance = d, hit = true, normal = n };
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        static readonly List<NavMeshAgent> All = new List<NavMeshAgent>();
        internal NavMeshAgent() { All.Add(this); }

        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool updateRotation { get; set; } = true;
        [field: NonSerialized] public bool isStopped { get; set; }
        [field: NonSerialized] public bool hasPath { get; private set; }
        /// <summary>
        /// Always false here; in Unity it can stay true for some frames after SetDestination while
        /// the path is computed.
        /// </summary>
        public bool pathPending => false;
        [field: NonSerialized] public float remainingDistance { get; private set; }
        [field: NonSerialized] public Vector3 destination { get; private set; }
        [field: NonSerialized] public Vector3 velocity { get; set; }

        int RectIndex => isActiveAndEnabled ? NavMesh.Over(transform.position, 0.6f) : -1;
        public bool isOnNavMesh => RectIndex >= 0;

        static float Flat(Vector3 a, Vector3 b) => new Vector3(b.x - a.x, 0f, b.z - a.z).magnitude;

        public bool Warp(Vector3 newPosition)
        {
            if (NavMesh.Nearest(newPosition, out Vector3 q, out float d) < 0 || d > 1f) return false;
            transform.position = q;
            ResetPath();
            return true;
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh || NavMesh.Nearest(target, out Vector3 q, out float d) < 0 || d > 2f) return false;
            destination = q;
            hasPath = true;
            remainingDistance = Flat(transform.position, q);
            return true;
        }

        public void ResetPath() { hasPath = false; remainingDistance = 0f; velocity = Vector3.zero; }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            int own = RectIndex, target = NavMesh.Nearest(targetPosition, out Vector3 q, out float d);
            if (own < 0 || target < 0 || d > 2f)
            {
                path.status = NavMeshPathStatus.PathInvalid; path.corners = new Vector3[0];
                return false;
            }
            Vector3 from = transform.position;
            path.status = target == own ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            // The path is one straight segment that cannot cross into another rectangle. A partial
            // path ends at the target clamped into the agent's own rectangle. Unity's corners
            // follow the mesh around obstacles.
            path.corners = new[] { from, target == own ? q : NavMesh.Rects[own].Clamp(q) };
            return true;
        }

        /// <summary>Host: walks every live agent with a path straight toward its destination, on its own rectangle.</summary>
        internal static void MoveAll(float deltaTime)
        {
            All.RemoveAll(a => a == null);
            foreach (NavMeshAgent a in All.ToArray())
            {
                if (a == null || !a.enabled || a.gameObject == null || !a.gameObject.activeInHierarchy) continue;
                int r = a.RectIndex;
                if (r < 0 || !a.hasPath) { a.velocity = Vector3.zero; continue; }
                Vector3 pos = a.transform.position, target = NavMesh.Rects[r].Clamp(a.destination);
                float dist = Flat(pos, target);
                a.remainingDistance = dist;
                if (a.isStopped || dist <= a.stoppingDistance || dist < 1e-4f)
                {
                    a.velocity = Vector3.zero;
                    if (dist < 1e-4f && target == a.destination) a.hasPath = false;
                    continue;
                }
                Vector3 dir = new Vector3(target.x - pos.x, 0f, target.z - pos.z) / dist;
                // The agent moves at full speed from its first frame and snaps to face its
                // direction, ignoring acceleration and angularSpeed, which Unity uses to ramp
                // speed and turning.
                float step = Math.Min(a.speed * deltaTime, dist);
                a.transform.position = NavMesh.Rects[r].Clamp(pos + dir * step);
                a.remainingDistance = dist - step;
                a.velocity = deltaTime > 0f ? dir * (step / deltaTime) : Vector3.zero;
                if (a.updateRotation) a.transform.rotation = Quaternion.LookRotation(dir);
            }
        }
    }
}
