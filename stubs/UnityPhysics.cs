// Stand-in for Unity's physics, cloth, animator and particle types: they hold the values set on them.
// Physics.OverlapSphere finds colliders by their position; a Rigidbody sleeps when told to and
// wakes when its velocity is set.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        private bool sleeping;
        private Vector3 velocity, spin;
        public bool isKinematic;
        public Vector3 linearVelocity { get => velocity; set { velocity = value; sleeping = false; } }
        public Vector3 angularVelocity { get => spin; set { spin = value; sleeping = false; } }
        public bool IsSleeping() => sleeping;
        public void Sleep() { sleeping = true; velocity = spin = Vector3.zero; }
        public void WakeUp() => sleeping = false;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public static class Physics
    {
        private static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();

        public static void IgnoreLayerCollision(int a, int b, bool ignore)
        {
            // Stores the pair only in the order given, so ignoring (a, b) and then clearing (b, a)
            // leaves the pair ignored here. Unity's layer matrix is symmetric, so the swapped call
            // would clear it there.
            if (ignore) ignored.Add((a, b)); else ignored.Remove((a, b));
        }

        public static bool GetIgnoreLayerCollision(int a, int b) => ignored.Contains((a, b)) || ignored.Contains((b, a));

        /// <summary>
        /// Tests only each collider's transform position against the sphere. Unity tests the
        /// collider's shape, so here a large collider whose centre lies outside the radius is
        /// missed.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 at, float radius, int mask) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0
                            && (c.transform.position - at).sqrMagnitude <= radius * radius)
                .ToArray();
    }

    public class Cloth : Component
    {
        public bool enabled = true;
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class Animator : Behaviour
    {
        public bool keepAnimatorStateOnDisable;
        public AnimatorCullingMode cullingMode = AnimatorCullingMode.CullUpdateTransforms;
        /// <summary>Seconds of animation played so far.</summary>
        public float playedTime;
        /// <summary>Steps the animation by dt; the engine calls it each frame while enabled.</summary>
        public void Update(float dt) => playedTime += dt;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        private float rate = 10f;
        private bool emitting = true;
        private int maxCount = 1000;
        public bool isPlaying { get; private set; } = true;
        public int particleCount = 0;

        public struct EmissionModule
        {
            internal ParticleSystem ps;
            public float rateOverTimeMultiplier { get => ps.rate; set => ps.rate = value; }
            public bool enabled { get => ps.emitting; set => ps.emitting = value; }
        }

        public struct MainModule
        {
            internal ParticleSystem ps;
            public int maxParticles { get => ps.maxCount; set => ps.maxCount = value; }
        }

        public EmissionModule emission => new EmissionModule { ps = this };
        public MainModule main => new MainModule { ps = this };

        public void Stop(bool withChildren, ParticleSystemStopBehavior how)
        {
            foreach (var ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                ps.isPlaying = false;
                if (how == ParticleSystemStopBehavior.StopEmittingAndClear) ps.particleCount = 0;
            }
        }
    }
}
