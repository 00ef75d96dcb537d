// Stand-in for the Unity engine's physics and navigation (UnityEngine Rigidbody/Physics, UnityEngine.AI), written from the plug-in's calls.
using System;
namespace UnityEngine
{
    public enum SimulationMode { FixedUpdate, Update, Script }

    public static class Physics
    {
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
        /// <summary>Moves every awake non-kinematic body by its velocity for one step (no gravity or contacts in this stand-in).</summary>
        public static void Simulate(float step)
        {
            foreach (var b in Object.FindObjectsOfType<Rigidbody>()) b.Step(step);
        }
        internal static void Frame(float dt) { if (simulationMode != SimulationMode.Script && dt > 0) Simulate(dt); }
    }

    // A body holds mass and velocity; the frame loop moves it by its velocity unless the simulation is scripted.
    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1;
        public float drag { get; set; }
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        bool sleeping;
        internal void Step(float dt)
        {
            if (isKinematic || sleeping || velocity == Vector3.zero) return;
            transform.position += velocity * dt;
            if (drag > 0) velocity *= Mathf.Clamp01(1 - drag * dt);
        }
    }
}

namespace UnityEngine.AI
{
    // An agent walks straight at its destination at its speed each frame unless stopped.
    public sealed class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public bool isStopped { get; set; }
        public bool isOnNavMesh => isActiveAndEnabled;
        public bool hasPath { get; private set; }
        public Vector3 destination { get => dest; set => SetDestination(value); }
        public Vector3 velocity { get; set; }
        Vector3 dest;
        public bool SetDestination(Vector3 target) { if (!isOnNavMesh) return false; dest = target; hasPath = true; return true; }
        public void ResetPath() { hasPath = false; velocity = Vector3.zero; }
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; hasPath = false; velocity = Vector3.zero; return true; }
        void Update()
        {
            if (!hasPath || isStopped) { velocity = Vector3.zero; return; }
            var to = dest - transform.position; float d = to.magnitude;
            if (d <= Math.Max(stoppingDistance, 0.01f)) { velocity = Vector3.zero; if (d <= 0.01f) hasPath = false; return; }
            var step = Math.Min(d, speed * Time.deltaTime);
            velocity = to / d * speed;
            transform.position += to / d * step;
            if (to.x != 0 || to.z != 0) transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0, to.z));
        }
    }
}
