using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeaponSling
{
    /// <summary>
    /// The look variants picked in the menu.
    /// </summary>
    internal enum StrapStyle
    {
        /// <summary>
        /// Saved in the preferences by member name, so renaming a member changes what is stored.
        /// </summary>
        Matte,
        Glossy,
        Metal,
    }

    /// <summary>
    /// One resolved look: the material and the strap's size.
    /// </summary>
    internal sealed class StrapLook
    {
        public StrapStyle Style;
        public Material Material;
        public float Width;
        public float Thickness;
        public float TextureLength;
    }

    /// <summary>
    /// Turns a style into its look. Materials take the gun's own shader so a strap draws as the gun
    /// does, and are cached by style and shader, so restyling every strap makes one material.
    /// </summary>
    internal static class StrapLooks
    {
        // Where there is no gun renderer to take a shader from.
        private const string FallbackShader = "SLZ/LitMAS/LitMAS Opaque";

        private static readonly Dictionary<(StrapStyle, int), StrapLook> Looks = new();
        private static readonly Dictionary<int, Material> Metals = new();

        /// <summary>
        /// The saved member name, case aside. Anything else, such as the default "Black", is Matte.
        /// </summary>
        public static StrapStyle Parse(string name) =>
            Enum.TryParse(name, true, out StrapStyle style) && Enum.IsDefined(style) ? style : StrapStyle.Matte;

        public static StrapLook Get(StrapStyle style, Renderer reference)
        {
            Shader shader = ShaderOf(reference);
            var key = (style, shader != null ? shader.GetInstanceID() : 0);
            if (Looks.TryGetValue(key, out var cached) && (shader == null || cached.Material != null)) return cached;
            Color color = style switch
            {
                StrapStyle.Glossy => new Color(0.16f, 0.1f, 0.06f),
                StrapStyle.Metal => new Color(0.42f, 0.43f, 0.45f),
                _ => new Color(0.08f, 0.08f, 0.07f),
            };
            var look = new StrapLook
            {
                Style = style, Material = Make(shader, "WeaponSling Strap " + style, color),
                Width = 0.030f, Thickness = 0.0022f, TextureLength = 0.15f,
            };
            Looks[key] = look;
            return look;
        }

        /// <summary>The metal of the studs, loops and buckle.</summary>
        public static Material Metal(Renderer reference)
        {
            Shader shader = ShaderOf(reference);
            int key = shader != null ? shader.GetInstanceID() : 0;
            if (Metals.TryGetValue(key, out var cached) && cached != null) return cached;
            var metal = Make(shader, "WeaponSling Metal", new Color(0.3f, 0.3f, 0.32f));
            Metals[key] = metal;
            return metal;
        }

        private static Shader ShaderOf(Renderer reference)
        {
            Material mat = reference != null ? reference.sharedMaterial : null;
            return mat != null && mat.shader != null ? mat.shader : Shader.Find(FallbackShader);
        }

        // No shader, no material: the strap then draws with none rather than failing.
        private static Material Make(Shader shader, string name, Color color)
        {
            if (shader == null) return null;
            return new Material(shader) { name = name, color = color, hideFlags = HideFlags.DontUnloadUnusedAsset };
        }
    }
}
