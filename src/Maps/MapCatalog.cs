using System.Collections.Generic;
using UnityEngine;

namespace TAKSuccessor.Maps
{
    /// <summary>
    /// What a map can be made of: the kinds of things that stand on it (NatureMeshes builds
    /// their shapes) and the ground textures it can be painted with.
    /// </summary>
    public static class MapCatalog
    {
        public enum Category { Tree, Bush, Rock, Cliff }

        /// <summary>A kind of tree, bush or rock. Sizes are in metres at scale 1.</summary>
        public class Kind
        {
            public readonly string id, name;
            public readonly Category category;

            /// <summary>The range a scattered piece's scale is drawn from.</summary>
            public readonly float minScale, maxScale;

            /// <summary>How far a scattered piece keeps from its neighbours, times its scale.</summary>
            public readonly float spacing;

            /// <summary>The blocking capsule: the trunk or the rock's footprint, and its height.</summary>
            public readonly float radius, height;

            public Kind(string id, string name, Category category, float minScale, float maxScale,
                        float spacing, float radius, float height)
            {
                this.id = id; this.name = name; this.category = category;
                this.minScale = minScale; this.maxScale = maxScale;
                this.spacing = spacing; this.radius = radius; this.height = height;
            }
        }

        /// <summary>A ground texture; color stands in for it on the minimap and in previews,
        /// and on the terrain when no texture is found under Resources/MapTextures.</summary>
        public class Layer
        {
            public readonly string id, name;
            public readonly Color color;

            public Layer(string id, string name, Color color)
            {
                this.id = id; this.name = name; this.color = color;
            }
        }

        static readonly Kind[] kinds =
        {
            new Kind("pine", "Pine", Category.Tree, 0.8f, 1.3f, 3.5f, 0.25f, 7f),
            new Kind("oak", "Oak", Category.Tree, 0.8f, 1.25f, 4.5f, 0.35f, 4.5f),
            new Kind("birch", "Birch", Category.Tree, 0.8f, 1.2f, 3f, 0.2f, 6.5f),
            new Kind("deadTree", "Dead tree", Category.Tree, 0.75f, 1.15f, 3f, 0.25f, 3.5f),
            new Kind("bush", "Bush", Category.Bush, 0.7f, 1.3f, 1.5f, 0.5f, 1f),
            new Kind("rockSmall", "Small rock", Category.Rock, 0.7f, 1.3f, 1.5f, 0.6f, 0.6f),
            new Kind("boulder", "Boulder", Category.Rock, 0.8f, 1.3f, 3f, 1.3f, 1.7f),
            new Kind("rockCluster", "Rock cluster", Category.Rock, 0.8f, 1.3f, 4f, 2f, 1.4f),
            new Kind("cliffRock", "Cliff rock", Category.Cliff, 0.8f, 1.5f, 4.5f, 1.9f, 4f),
            new Kind("rockSpire", "Rock spire", Category.Cliff, 0.8f, 1.4f, 5f, 1.6f, 8f),
        };

        static readonly Dictionary<string, Kind> byId = new Dictionary<string, Kind>();

        static MapCatalog()
        {
            foreach (var k in kinds) byId[k.id] = k;
        }

        /// <summary>Every kind, trees and bushes first, then rocks and cliffs.</summary>
        public static IEnumerable<Kind> Kinds => kinds;

        /// <summary>
        /// The ground textures, in the order MapGenerator.AutoPaint weighs them. A map uses up
        /// to eight of them; its own order is MapData.layers.
        /// </summary>
        public static readonly Layer[] Layers =
        {
            new Layer("grass", "Grass", new Color(0.33f, 0.47f, 0.2f)),
            new Layer("grass_dry", "Dry grass", new Color(0.55f, 0.53f, 0.29f)),
            new Layer("dirt", "Dirt", new Color(0.45f, 0.35f, 0.24f)),
            new Layer("forest_floor", "Forest floor", new Color(0.26f, 0.3f, 0.16f)),
            new Layer("sand", "Sand", new Color(0.76f, 0.7f, 0.5f)),
            new Layer("rock", "Rock", new Color(0.47f, 0.45f, 0.42f)),
            new Layer("cliff", "Cliff", new Color(0.36f, 0.34f, 0.32f)),
            new Layer("snow", "Snow", new Color(0.92f, 0.93f, 0.96f)),
        };

        /// <summary>The kind with this id, or null when there is none (so also for
        /// "manaWell", which is no catalog piece).</summary>
        public static Kind GetKind(string id)
        {
            return id != null && byId.TryGetValue(id, out var k) ? k : null;
        }
    }
}
