namespace WeaponSling
{
    /// <summary>
    /// What a sling is doing. Loose comes first, so a new sling starts loose.
    /// </summary>
    internal enum SlingState
    {
        /// <summary>Nobody holds, wears or grabs it: the strap hangs between its swivels.</summary>
        Loose,
        /// <summary>The gun is in a hand.</summary>
        Held,
        /// <summary>Worn and let go: jointed to the chest.</summary>
        Hanging,
        /// <summary>A hand holds the strap and the gun hangs from it.</summary>
        StrapInHand,
    }
}
