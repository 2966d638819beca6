using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace TAKSuccessor.Buildings
{
    /// <summary>
    /// A gate in a wall. While it is closed, the wall's own NavMeshObstacle blocks
    /// the way; while it is open, that obstacle is switched off and two post
    /// obstacles at the wall's ends carve instead, so units path through the
    /// middle. Only a finished, living building can be opened; a gate that stops
    /// being usable closes again.
    /// </summary>
    public class Gate : MonoBehaviour
    {
        /// <summary>
        /// Holds only enabled gates; OnEnable and OnDisable keep it current.
        /// </summary>
        public static readonly List<Gate> All = new List<Gate>();

        /// <summary>Whether this building is a gate, by its catalog id.</summary>
        public static bool IsGateId(string id)
        {
            // Matches any id ending in "gate" in any letter case.
            return !string.IsNullOrEmpty(id) && id.ToUpperInvariant().EndsWith("GATE");
        }

        /// <summary>The gate behind a collider or component, wherever it sits.</summary>
        public static Gate Of(Component c)
        {
            return c != null ? c.GetComponent<Gate>() : null;
        }

        private Building building;
        private NavMeshObstacle wall;
        private NavMeshObstacle[] posts;
        /// <summary>Whether the gate is open, i.e. walkable.</summary>
        public bool IsOpen { get; private set; }

        private void Awake()
        {
            building = GetComponent<Building>();
            wall = GetComponent<NavMeshObstacle>();
            // A box-shaped wall obstacle gets two post obstacles built from its own
            // size and centre, so they match the shape the wall already uses for
            // pathing and need no per-prefab setup. They start off and only carve
            // while the gate is open.
            if (wall != null && wall.shape == NavMeshObstacleShape.Box)
            {
                Vector3 size = wall.size, center = wall.center;
                bool alongX = size.x >= size.z;
                float length = alongX ? size.x : size.z;
                // Two posts of 0.3 of the length each leave the middle 0.4 free; for a 10 m wall
                // that is two 3 m posts and a 4 m gap.
                float postLength = length * 0.3f;   // each post's length along the wall
                posts = new NavMeshObstacle[2];
                for (int i = 0; i < 2; i++)
                {
                    GameObject post = new GameObject(i == 0 ? "GatePostA" : "GatePostB");
                    post.transform.SetParent(transform, false);
                    NavMeshObstacle obs = post.AddComponent<NavMeshObstacle>();
                    obs.shape = NavMeshObstacleShape.Box;
                    obs.carving = true;
                    // Carving only while stationary keeps the posts from re-carving the NavMesh
                    // every frame.
                    obs.carveOnlyStationary = true;
                    float offset = (length - postLength) * 0.5f * (i == 0 ? -1f : 1f);
                    obs.center = center + (alongX ? new Vector3(offset, 0, 0) : new Vector3(0, 0, offset));
                    obs.size = alongX ? new Vector3(postLength, size.y, size.z) : new Vector3(size.x, size.y, postLength);
                    obs.enabled = false;
                    posts[i] = obs;
                }
            }
        }

        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        /// <summary>The order; an order to open is ignored while the gate is not usable.</summary>
        public void SetOpen(bool open)
        {
            // Closing is always accepted; only opening needs a finished, living building.
            if (open && !Usable) return;
            IsOpen = open;
            Apply();
        }

        /// <summary>Applied from a server sync: just the state.</summary>
        public void NetSetOpen(bool open)
        {
            // Unlike SetOpen, Usable is not checked here; Apply still keeps an unusable gate
            // blocking.
            if (open == IsOpen) return;
            IsOpen = open;
            Apply();
        }

        public bool Usable => building != null && building.IsComplete && building.IsAlive;

        private void Apply()
        {
            bool open = IsOpen && Usable;
            // The wall obstacle is only switched while the building is alive.
            if (wall != null && building != null && building.IsAlive)
                wall.enabled = !open;   // open: everyone can walk through
            if (posts != null)
                foreach (NavMeshObstacle post in posts) if (post) post.enabled = open;
        }

        private void Update()
        {
            // A gate that is no longer usable closes.
            if (IsOpen && !Usable)
            {
                IsOpen = false;
                Apply();
            }
        }
    }
}
