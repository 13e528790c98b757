using UnityEngine;

namespace Alranix.REPO.SuperHotArena
{
    /// <summary>
    /// The arena's shared materials, built once and given to every box of BuildArena. The colours
    /// follow the arena's lights: dark blue surfaces, cyan trims and grid, pink signage.
    /// </summary>
    internal static class ArenaMaterials
    {
        public static Material FloorMaterial { get; private set; }
        public static Material CeilingMaterial { get; private set; }
        public static Material WallMaterial { get; private set; }
        public static Material TrimMaterial { get; private set; }
        public static Material TrimSecondaryMaterial { get; private set; }
        public static Material GridMaterial { get; private set; }
        public static Material PillarMaterial { get; private set; }
        public static Material SignageMaterial { get; private set; }
        public static Material SignageGlowMaterial { get; private set; }

        public static void EnsureCreated()
        {
            // Only the floor material is checked as the marker for the whole set, as in
            // ArenaEnemy.EnsureMaterials.
            if (FloorMaterial != null)
            {
                return;
            }

            Shader standard = Shader.Find("Standard");
            FloorMaterial = Create(standard, new Color(0.03f, 0.05f, 0.08f), 0f);
            CeilingMaterial = Create(standard, new Color(0.02f, 0.03f, 0.05f), 0f);
            WallMaterial = Create(standard, new Color(0.05f, 0.08f, 0.12f), 0f);
            PillarMaterial = Create(standard, new Color(0.08f, 0.1f, 0.14f), 0f);
            SignageMaterial = Create(standard, new Color(0.04f, 0.05f, 0.08f), 0f);
            // Trims, grid and signage glow, in the cyan of the point lights and the pink of the
            // accent light.
            TrimMaterial = Create(standard, new Color(0.32f, 0.78f, 1f), 2.5f);
            TrimSecondaryMaterial = Create(standard, new Color(1f, 0.4f, 0.65f), 2.5f);
            GridMaterial = Create(standard, new Color(0.32f, 0.78f, 1f), 1.2f);
            SignageGlowMaterial = Create(standard, new Color(1f, 0.4f, 0.65f), 3.2f);
        }

        /// <summary>
        /// An emission of 0 leaves the material unlit by itself.
        /// </summary>
        private static Material Create(Shader shader, Color color, float emission)
        {
            var material = new Material(shader);
            material.color = color;
            if (emission > 0f && material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", color * emission);
            }

            return material;
        }
    }
}
