using MelonLoader;
using UnityEngine;

namespace WeaponSling;

// =======================================================================
//  The player's torso. Where the carrier sits, which way the chest faces and how big he is.
//
//  The shoulders and the hanging spots come from the avatar's skeleton when it has a usable one,
//  and from the rig's chest and head when it does not.
// =======================================================================
internal class Body
{
    /// <summary>
    /// Shoulder offsets from the chest in metres for a body of Scale 1. Every offset below is
    /// multiplied by Scale.
    /// </summary>
    private const float ShoulderUp = 0.17f;
    private const float ShoulderSide = 0.11f;

    // On the back rather than the chest.
    private const float BackDown = 0.1f;
    private const float BackSide = 0.15f;
    private const float BackBehind = 0.12f;

    // A bigger player wears everything bigger, measured against these.
    private const float ReferenceShoulderWidth = 0.33f;
    private const float ReferenceHeight = 1.76f;

    private Il2CppSLZ.VRMK.Avatar _avatar;
    private Transform _neck, _upperArmL, _upperArmR, _chestBone;
    private bool _hasForward;                 // whether Forward has been set since the last calibration
    /// <summary>
    /// Unscaled time at which Refresh next calls TryCalibrate. Zero forces a calibration on the
    /// next Refresh.
    /// </summary>
    private float _nextCalibrate;
    private float _torsoRadius = 0.15f;

    public bool Valid { get; private set; }

    public Vector3 Chest { get; private set; }

    public Vector3 Forward { get; private set; } = Vector3.forward;
    public Vector3 Up { get; private set; } = Vector3.up;
    public Vector3 Right { get; private set; } = Vector3.right;
    public float Scale { get; private set; } = 1f;
    public Rigidbody ChestRb { get; private set; }

    // Whether the avatar's neck, upper arms and chest bone were all found.
    public bool UsingSkeleton =>
        _upperArmL != null && _upperArmR != null && _neck != null && _chestBone != null;

    public void Reset()
    {
        Valid = false;
        ChestRb = null;
        _hasForward = false; _avatar = null;
        _neck = _upperArmL = _upperArmR = null; _chestBone = null;
        _nextCalibrate = 0f;   // force a calibration on the next refresh
    }

    /// <summary>
    /// Must run each frame before Chest, Forward or Right are read. Valid stays false when BoneLib
    /// has no chest or head, and then nothing else changes.
    /// </summary>
    public void Refresh(float dt)
    {
        Valid = false;
        Transform chest = null, head = null;
        try { chest = BoneLib.Player.Chest; head = BoneLib.Player.Head; } catch { }
        if (chest == null || head == null) return;

        // Calibrate before the bones are read, so a new avatar's bones are used in the same frame.
        if (Time.unscaledTime >= _nextCalibrate) TryCalibrate(false);
        if (ChestRb == null) ChestRb = FindChestRigidbody(chest);

        // Always up. Nothing reads the avatar's spine, because that spine is tilted by his crouch
        // and by any lean of the body.
        Up = Vector3.up;
        bool used = false;

        try
        {
            used = UsingSkeleton;
            if (used)
            {
                // Forward comes from the two upper arms: the line across them, crossed with up, is
                // his front.
                Vector3 across = Vector3.ProjectOnPlane(_upperArmR.position - _upperArmL.position, Vector3.up);
                // 0.0025 is 5 cm squared. Upper arms closer than that on the ground plane give no
                // reliable facing, so Forward keeps its last value.
                if (across.sqrMagnitude > 0.0025f)
                {
                    // Eased in over about a twentieth of a second.
                    Vector3 target = Vector3.Cross(across.normalized, Vector3.up).normalized;
                    // 1 - exp(-dt / 0.05) does not depend on frame rate. At 90 fps it moves about
                    // 20% of the way each frame.
                    Forward = _hasForward && dt > 0f
                        ? Vector3.Slerp(Forward, target, 1f - Mathf.Exp(-dt / 0.05f)).normalized
                        : target;
                    _hasForward = true;
                }
                Chest = _chestBone.position;
            }
        }
        catch
        {
            // Clearing one upper arm makes UsingSkeleton false. This frame then takes the fallback
            // path, and TryCalibrate treats the skeleton as changed in half a second.
            used = false;
            _upperArmL = null;
            _nextCalibrate = Time.unscaledTime + 0.5f;
        }

        if (!used)
        {
            // Without a usable skeleton, ride the rig's chest and take his front from his head's,
            // eased in more slowly.
            Chest = chest.position;
            Vector3 h = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            // A head looking straight up or down projects to almost nothing. The top of a head
            // looking down, or its down direction when it looks up, stands in only until a first
            // facing exists.
            if (!_hasForward && h.sqrMagnitude < 0.0001f)
                h = Vector3.ProjectOnPlane(head.forward.y < 0f ? head.up : -head.up, Vector3.up);
            // 0.04 is 0.2 squared. Once Forward is set, a head pitched more than about 78 degrees
            // from level leaves it alone.
            if (h.sqrMagnitude > 0.04f || (!_hasForward && h.sqrMagnitude > 0.0001f))
            {
                h.Normalize();
                if (!_hasForward) Forward = h;
                else if (dt > 0f) Forward = Vector3.Slerp(Forward, h, 1f - Mathf.Exp(-dt / 0.25f)).normalized;
                _hasForward = true;
            }
        }

        // Up and Forward are both on or across the ground plane, so Right lies level.
        Right = Vector3.Cross(Up, Forward).normalized;
        Valid = true;
    }

    /// <summary>
    /// Rearms the two-second timer on every call. Without log, bones are looked up again only for a
    /// new avatar or a missing skeleton.
    /// </summary>
    public void TryCalibrate(bool log)
    {
        _nextCalibrate = Time.unscaledTime + 2f;
        Il2CppSLZ.VRMK.Avatar avatar = null;
        try { avatar = BoneLib.Player.Avatar; } catch { }
        if (avatar == null) return;    // losing the avatar over a load is normal

        bool newAvatar = _avatar == null || _avatar != avatar;
        bool changed = newAvatar || !UsingSkeleton;
        if (!changed && !log) return;
        _avatar = avatar;
        string how;
        // Cleared first so bones of the previous avatar never mix with the new one's.
        _neck = _upperArmL = _upperArmR = null; _chestBone = null;

        try
        {
            Animator animator = avatar.animator;
            if (animator != null)
            {
                _neck = animator.GetBoneTransform(HumanBodyBones.Neck);
                // The upper arms, not the shoulder bones.
                _upperArmL = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                _upperArmR = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                _chestBone = animator.GetBoneTransform(HumanBodyBones.Chest);
                if (_chestBone == null) _chestBone = animator.GetBoneTransform(HumanBodyBones.UpperChest);
                if (_chestBone == null) _chestBone = animator.GetBoneTransform(HumanBodyBones.Spine);
            }
        }
        catch
        {
            _neck = _upperArmL = _upperArmR = null; _chestBone = null;
        }

        if (UsingSkeleton)
        {
            float width = Vector3.Distance(_upperArmL.position, _upperArmR.position);
            // Shoulders 0.33 m apart give 1.0 and shoulders 0.5 m apart give about 1.52. The
            // result is clamped to 0.4 to 3.
            Scale = Mathf.Clamp(width / ReferenceShoulderWidth, 0.4f, 3f);
            // With shoulders 0.33 m apart the radius is about 0.149 m. It is clamped to 6 to 50
            // cm.
            _torsoRadius = Mathf.Clamp(width * 0.45f, 0.06f, 0.5f);
            how = $"skeleton, shoulders {width * 100f:0} cm apart";
        }
        else
        {
            float height = 0f;
            try { height = avatar.height; } catch { }
            // A 1.76 m avatar gives 1.0. A height under 0.1 m, or one that cannot be read, gives
            // 1.
            Scale = height > 0.1f ? Mathf.Clamp(height / ReferenceHeight, 0.4f, 3f) : 1f;
            _torsoRadius = 0.15f * Scale;
            how = "no usable skeleton, sized from height";
        }

        // The same avatar still without a skeleton is no new body: its facing keeps easing and
        // nothing is logged again.
        if (!newAvatar && !UsingSkeleton && !log) return;
        // Forward snaps to the new body's facing on the next Refresh instead of easing from the
        // old one.
        _hasForward = false;
        if (changed || log)
            Main.Log.Msg($"Calibrated to avatar '{avatar.name}' ({how}): size x{Scale:0.00}, torso radius {_torsoRadius * 100f:0} cm.");
    }

    // Where the strap rides over each shoulder.
    public Vector3 Shoulder(bool supportLeft)
    {
        if (UsingSkeleton)
        {
            try
            {
                Transform arm = supportLeft ? _upperArmL : _upperArmR;
                // 55% of the way from neck to upper arm, then 5 cm up and 1 cm back, both scaled.
                Vector3 start = Vector3.Lerp(_neck.position, arm.position, 0.55f);
                return start + Up * (0.05f * Scale) - Forward * (0.01f * Scale);
            }
            catch { }
        }
        float side = supportLeft ? -ShoulderSide : ShoulderSide;
        return Chest + (Up * ShoulderUp + Right * side - Forward * 0.01f) * Scale;
    }

    public Vector3 BackPoint(bool supportLeft) =>
        Chest + (-Up * BackDown + Right * (supportLeft ? BackSide : -BackSide) - Forward * BackBehind) * Scale;

    // Where a carry hangs below and beside the chest.
    public Vector3 RearHang(bool supportLeft) =>
        Chest + (-Up * 0.12f + Right * (supportLeft ? 0.17f : -0.17f) + Forward * 0.06f) * Scale;

    // The closest point on the spine to a given point.
    public Vector3 TorsoClosest(Vector3 p)
    {
        Vector3 top = Chest + Up * 0.1f * Scale;
        Vector3 along = -Up * 0.55f * Scale;
        // Projects onto a segment running from 0.1 above the chest to 0.55 below that, scaled, and
        // clamps to its ends.
        float t = Mathf.Clamp01(Vector3.Dot(p - top, along) / along.sqrMagnitude);
        return top + along * t;
    }

    // Spheres that make the torso solid: three down the body and one under each shoulder. Each
    // pushes a point straight out of its own centre.
    public void Collide(ref Vector3 p)
    {
        // Each sphere is applied once, in this order.
        float s = Scale, r = _torsoRadius;
        PushOut(ref p, Chest + (Up * 0.06f + Forward * 0.02f) * s, r);
        PushOut(ref p, Chest + (-Up * 0.18f + Forward * 0.01f) * s, r);
        PushOut(ref p, Chest - Up * 0.38f * s, r * 0.93f);
        PushOut(ref p, Shoulder(true) - Up * 0.075f * s, 0.07f * s);
        PushOut(ref p, Shoulder(false) - Up * 0.075f * s, 0.07f * s);
    }

    public Vector3 Outward(Vector3 p)
    {
        Vector3 top = Chest + Up * Vector3.Dot(p - Chest, Up);
        Vector3 w = p - top;
        // On the spine axis there is no outward direction, so Forward is used.
        return w.sqrMagnitude > 0.0001f ? w.normalized : Forward;
    }

    // How close a point is to the torso, within the height of the chest.
    public float Contact(Vector3 p)
    {
        float along = Vector3.Dot(p - Chest, Up) / Scale;
        if (along > 0.32f || along < -0.55f) return 0f;      // above the shoulder, below the upper abdomen
        Vector3 spine = Chest + Up * Vector3.Dot(p - Chest, Up);
        float d = Vector3.Distance(p, spine);
        // Gives 1 at or inside the torso radius and 0 at 6 cm (scaled) beyond it. For example,
        // radius 0.15 and distance 0.18 give 0.5.
        return 1f - Mathf.Clamp01((d - _torsoRadius) / (0.06f * Scale));
    }

    public bool Near(Vector3 p) => (p - Chest).sqrMagnitude < 0.8f * 0.8f * Scale * Scale;

    private static void PushOut(ref Vector3 p, Vector3 center, float radius)
    {
        Vector3 d = p - center;
        float sq = d.sqrMagnitude;
        // A point at the very centre has no direction to push along and stays put.
        if (sq >= radius * radius || sq < 1e-8f) return;
        p = center + d * (radius / Mathf.Sqrt(sq));
    }

    /// <summary>
    /// Prefers a rigidbody named Chest, then Pelvis, then the one above the rig's chest transform.
    /// Refresh retries while this returns null.
    /// </summary>
    private static Rigidbody FindChestRigidbody(Transform chest)
    {
        try
        {
            var rig = BoneLib.Player.PhysicsRig;
            if (rig != null)
            {
                Rigidbody pelvis = null;
                foreach (var rb in rig.GetComponentsInChildren<Rigidbody>(true))
                {
                    if (rb == null) continue;
                    if (string.Equals(rb.name, "Chest", System.StringComparison.OrdinalIgnoreCase)) return rb;
                    if (string.Equals(rb.name, "Pelvis", System.StringComparison.OrdinalIgnoreCase)) pelvis = rb;
                }
                if (pelvis != null) return pelvis;
            }
        }
        catch { }
        return chest != null ? chest.GetComponentInParent<Rigidbody>() : null;
    }
}
