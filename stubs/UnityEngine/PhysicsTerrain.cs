// Stand-in for the game engine (UnityEngine): a flat terrain (Terrain, TerrainData) that TerrainCollider collides by.
namespace UnityEngine
{
    /// <summary>Terrain data: a flat height field of the given size (heights are all zero here).</summary>
    public class TerrainData : Object
    {
        public Vector3 size = new Vector3(1000f, 600f, 1000f);
        internal float MaxHeightInternal() => 0f;
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData;
        /// <summary>The first terrain on an active object (looked up again only when the world changed).</summary>
        public static Terrain activeTerrain
        {
            get
            {
                if (activeVersion != WorldVersion)
                { active = FindObjectOfType<Terrain>(); activeVersion = WorldVersion; }
                return active;
            }
        }
        private static Terrain active;
        private static int activeVersion = -1;
        /// <summary>Height of the terrain surface at the world position, relative to the terrain's own position.</summary>
        public float SampleHeight(Vector3 worldPosition) => 0f;
    }
}
