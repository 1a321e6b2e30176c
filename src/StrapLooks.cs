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
}
