using UnityEngine;

namespace WeaponSling;

/// <summary>
/// What GunShape.Measure finds on a gun, in world space: the two swivels, the gun's side and down
/// directions, its muzzle and butt, its length and the renderer a strap takes its shader from.
/// </summary>
internal struct SlingPoints
{
    public Vector3 Front, Rear, Side, Down, Muzzle, Butt;
    public float Length;
    public Renderer Renderer;
}
