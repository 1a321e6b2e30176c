using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace WeaponSling;

// =======================================================================
//  Measuring a gun: where its back is, whether it has a stock, and where the two swivels of a
//  strap go.
//
//  Rays are cast along the bore from the fire point against the gun's own colliders.
// =======================================================================
internal static class GunShape
{
    /// <summary>
    /// Each gun name is logged only once until ForgetLogged clears the set.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Logged = new();

    public static void ForgetLogged() => Logged.Clear();

    public static bool Measure(Gun gun, Rigidbody rb, float minLength, out SlingPoints pts, out string reason)
    {
        pts = default;
        reason = null;
        if ((gun.name ?? "").IndexOf("SPAWN_GUN", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            reason = "spawn tool, not a weapon";
            return false;
        }

        Transform muzzle = gun.firePointTransform;
        Grip trigger = gun.triggerGrip;
        if (muzzle == null || trigger == null) { reason = "no fire point or trigger grip"; return false; }

        // Measure against the gun's own body: the enabled solid colliders on its rigidbody, or every
        // enabled solid collider under it if none are.
        var colliders = new System.Collections.Generic.List<Collider>();
        var underGun = new System.Collections.Generic.List<Collider>();
        foreach (var col in gun.GetComponentsInChildren<Collider>(false))
        {
            if (col == null || col.isTrigger || !col.enabled) continue;
            underGun.Add(col);
            // Colliders on the gun's own rigidbody come first, so parts on other bodies under the
            // gun do not count.
            if (col.attachedRigidbody != null && col.attachedRigidbody == rb) colliders.Add(col);
        }
        if (colliders.Count == 0) colliders = underGun;
        if (colliders.Count == 0) { reason = "no colliders to measure"; return false; }

        Vector3 origin = muzzle.position;
        Vector3 fwd = muzzle.forward.normalized;
        Vector3 gripDelta = trigger.transform.position - origin;
        float gripDot = Vector3.Dot(gripDelta, fwd);
        Vector3 gripOff = gripDelta - fwd * gripDot;
        // A grip on the bore line gives no offset, so the muzzle's down direction is used.
        if (gripOff.sqrMagnitude < 0.0001f) gripOff = -muzzle.up;
        gripOff.Normalize();
        Vector3 side = Vector3.Cross(gripOff, fwd).normalized;
        // The grip must be at least 5 cm behind the muzzle. gripDot is negative behind it.
        if (gripDot > -0.05f) { reason = "trigger grip is not behind the muzzle"; return false; }

        // Cast forward along the bore from well behind the grip, on twelve lines two centimetres
        // apart towards the grip side, and keep the hit that lies furthest back.
        float back = float.MaxValue;
        float backOffset = 0f;
        for (int i = -2; i <= 9; i++)
        {
            float sideStep = i * 0.02f;
            // Each line starts 1.8 m behind the grip and is cast 1.82 m, ending 2 cm ahead of the
            // grip. Lines run from 4 cm above to 18 cm below the bore on the grip side.
            Vector3 from = origin + fwd * (gripDot - 1.8f) + gripOff * sideStep;
            if (Cast(colliders, from, fwd, 1.8f + 0.02f, out var hit))
            {
                // Distances behind the muzzle are negative, so the smallest is the furthest back.
                float d = Vector3.Dot(hit.point - origin, fwd);
                if (d < back) { back = d; backOffset = sideStep; }
            }
        }
        if (back == float.MaxValue) { reason = "could not find the back of the gun"; return false; }

        // length runs from the muzzle to the back; stock runs from the grip to the back.
        float length = -back;
        float stock = Mathf.Max(gripDot - back, 0f);
        // 0.1 m is a floor whatever minLength says.
        if (length < Mathf.Max(minLength, 0.1f)) { reason = $"too small ({length:0.00} m)"; return false; }
        if (length > 2.5f) { reason = $"too long ({length:0.00} m)"; return false; }

        bool hasStock = stock >= 0.12f;

        // The rear swivel: a little ahead of the back of the gun (the butt, or the back of the grip
        // where there is no stock), on its underside.
        float ahead = Mathf.Clamp(stock * 0.2f, 0.01f, 0.05f);
        float rearDist = back + ahead;
        Vector3 rearAnchor = origin + fwd * rearDist;
        // The cast starts 25 cm out on the grip side and heads back towards the bore, so it lands
        // on the underside.
        bool backHit = Cast(colliders, rearAnchor + gripOff * 0.25f, -gripOff, 0.3f, out var rearHit);
        // Just off the surface where the cast lands; where nothing is found, an estimate below the bore.
        const float SwivelLift = 0.004f;
        Vector3 rear;
        if (backHit) rear = rearHit.point + gripOff * SwivelLift;
        else rear = rearAnchor + gripOff * (backOffset + 0.02f);

        // The front swivel. Walk back from a point near the muzzle looking for the underside of a
        // forearm, never behind a floor just ahead of the grip. Where there is none, an estimate
        // below the bore stands.
        float frontFloor = gripDot + Mathf.Max(0.04f, 0.12f * length);
        // 28% of the length back from the muzzle, never behind the floor, and at least 2 cm back.
        // For a 0.9 m gun that is 0.252 m.
        float anchor = Mathf.Min(Mathf.Max(back * 0.28f, frontFloor), -0.02f);
        Vector3 front = origin + fwd * anchor + gripOff * 0.025f;
        float frontDist = anchor;
        bool forearm = false;
        // At most 20 steps of 1.5 cm, about 28.5 cm of walking.
        for (int i = 0; i < 20; i++)
        {
            float d = anchor - i * 0.015f;             // walk back from the muzzle
            if (d < frontFloor) break;                 // stop short of the grip
            Vector3 p = origin + fwd * d;
            // Only a surface from 9 cm below the bore to 3 cm above it counts.
            if (Cast(colliders, p + gripOff * 0.09f, -gripOff, 0.12f, out var hit))
            {
                front = hit.point + gripOff * SwivelLift;
                frontDist = d;
                forearm = true;
                break;
            }
        }
        if (frontDist - rearDist < 0.06f) { reason = "swivels would be too close together"; return false; }

        // The biggest renderer that draws, by the volume of its bounds; one on a LitMAS shader
        // counts ten times.
        MeshRenderer biggest = null;
        float bestScore = -1f;
        foreach (var r in gun.GetComponentsInChildren<MeshRenderer>(false))
        {
            if (r == null || !r.enabled) continue;
            var mat = r.sharedMaterial;
            if (mat == null || mat.shader == null) continue;
            var size = r.bounds.size;
            float score = size.x * size.y * size.z;
            if (mat.shader.name is not null && mat.shader.name.Contains("LitMAS")) score *= 10f;
            if (score > bestScore) { bestScore = score; biggest = r; }
        }

        pts = new SlingPoints
        {
            Front = front, Rear = rear, Side = side, Down = gripOff,
            Muzzle = origin, Butt = origin + fwd * back + gripOff * backOffset,
            Length = length, Renderer = biggest,
        };

        string name = gun.name;
        if (name != null && Logged.Add(name))
            Main.Log.Msg($"Measured '{name}': {length:0.00} m long, {(hasStock ? $"stock {stock:0.00} m" : "no stock")}. "
                       + $"Rear swivel {(rearDist - back) * 100f:0} cm from the {(hasStock ? "butt" : "back of the grip")}{(backHit ? "" : " (estimated)")}, "
                       + $"front swivel {-frontDist * 100f:0} cm from the muzzle{(forearm ? "" : " (estimated)")}. {colliders.Count} colliders.");
        return true;
    }

    // The closest hit among the given colliders.
    private static bool Cast(System.Collections.Generic.List<Collider> colliders, Vector3 origin, Vector3 dir, float distance, out RaycastHit best)
    {
        best = default;
        bool any = false;
        float nearest = float.MaxValue;
        Ray ray = new(origin, dir);
        foreach (var col in colliders)
        {
            try
            {
                RaycastHit hit;
                if (col.Raycast(ray, out hit, distance) && hit.distance < nearest)
                {
                    nearest = hit.distance;
                    best = hit;
                    any = true;
                }
            }
            catch { }
        }
        return any;
    }
}
