using UnityEngine;

namespace CinematicOverhaul
{
    // Textures for the blood decals, particle dots and flashes, the wound and grime atlases
    // and the flesh of stump caps. The designed art is not here: each stands in as a blank
    // texture of its size, name and wrap, ready to be handed to a material.
    internal static class Tex
    {
        static Texture2D Blank(int w, int h, string name, bool clamp)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.name = name;
            t.wrapMode = clamp ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.Apply(true, false);
            return t;
        }

        // ---- blood decals (white with an alpha shape; the vertex colour gives the tone) ----
        public static Texture2D Splat(int seed, bool radial) { return Blank(128, 128, "CO_Splat" + seed, true); }
        public static Texture2D Directional(int seed) { return Blank(64, 128, "CO_Directional" + seed, true); }
        public static Texture2D Dots(int seed) { return Blank(128, 128, "CO_Dots" + seed, true); }
        public static Texture2D Crown(int seed) { return Blank(128, 128, "CO_Crown" + seed, true); }
        public static Texture2D DripRun(int seed) { return Blank(32, 128, "CO_DripRun" + seed, true); }
        public static Texture2D Smear(int seed) { return Blank(128, 128, "CO_Smear" + seed, true); }
        public static Texture2D Pool(int seed) { return Blank(128, 128, "CO_Pool" + seed, true); }
        public static Texture2D Spatter(int seed) { return Blank(64, 128, "CO_Spatter" + seed, true); }
        public static Texture2D Spray(int seed) { return Blank(64, 128, "CO_Spray" + seed, true); }
        public static Texture2D Handprint(int seed, bool left) { return Blank(128, 128, "CO_Hand" + seed + (left ? "L" : "R"), true); }

        // ---- particles ----
        public static Texture2D SoftDot(int size, float falloff) { return Blank(size, size, "CO_SoftDot" + size, true); }
        public static Texture2D SmearStrip(int seed) { return Blank(128, 32, "CO_SmearStrip" + seed, false); }
        public static Texture2D Puff(int size) { return Blank(size, size, "CO_Puff" + size, true); }
        public static Texture2D Star(int size) { return Blank(size, size, "CO_Star" + size, true); }
        public static Texture2D RingTex(int size) { return Blank(size, size, "CO_Ring" + size, true); }

        // ---- flesh, wounds and grime (the atlases are 4x4 cells) ----
        public static Texture2D Flesh(int seed) { return Blank(128, 128, "CO_Flesh" + seed, false); }
        public static Texture2D Bone(int seed) { return Blank(64, 64, "CO_Bone" + seed, false); }
        public static Texture2D WoundAtlas(int seed) { return Blank(256, 256, "CO_WoundAtlas" + seed, true); }
        public static Texture2D GrimeAtlas(int seed) { return Blank(256, 256, "CO_GrimeAtlas" + seed, true); }
    }
}
