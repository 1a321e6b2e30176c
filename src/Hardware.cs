using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeaponSling;

// =======================================================================
//  The swivel loop and the stud, which are not a strap but are the place a
//  strap ties to. The loop is an oval ring at the strap's end point that
//  turns towards where the strap goes.
// =======================================================================
internal class Hardware
{
    private const float StudGap = 0.003f;
    private const float LoopHalfHeight = 0.008f;
    private const float Tube = 0.0018f;            // the tube of the ring

    /// <summary>
    /// Ring meshes are cached by strap width to the millimetre and shared by every Hardware.
    /// DontUnloadUnusedAsset keeps them through asset unloads.
    /// </summary>
    private static readonly Dictionary<int, Mesh> LoopMeshes = new();

    private readonly Transform _gunT;
    private readonly Vector3 _anchorLocal, _sideLocal, _downLocal;
    private readonly int _layer;
    private readonly Renderer _reference;
    private GameObject _stud, _loop;
    private MeshFilter _loopFilter;
    private Vector3 _dir;
    private bool _hasDir;

    public Hardware(Transform gunT, Vector3 anchorLocal, Vector3 sideLocal, Vector3 downLocal,
                    int layer, Renderer reference, float strapWidth)
    {
        _gunT = gunT; _anchorLocal = anchorLocal; _sideLocal = sideLocal; _downLocal = downLocal;
        _layer = layer; _reference = reference;
        Build(strapWidth);
    }

    private void Build(float strapWidth)
    {
        Material metal = StrapLooks.Metal(_reference);
        // Local sizes are divided by the gun's scale so stud and loop keep their world size in
        // metres.
        float scale = ParentScale();

        // The stud: a small cylinder just under the anchor point, standing along the gun's down
        // direction, without a collider.
        try
        {
            _stud = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            _stud.name = "WeaponSling Stud";
            var col = _stud.GetComponent<Collider>();
            // Removed at once, so the stud never adds a collider to the gun.
            if (col != null) Object.DestroyImmediate(col);
            _stud.layer = _layer;
            var t = _stud.transform;
            t.SetParent(_gunT, false);
            Vector3 down = Down();
            // The stud is sunk 1.5 mm into the surface.
            t.position = Anchor() - down * 0.0015f;
            t.rotation = Quaternion.FromToRotation(Vector3.up, down);
            // Unity's cylinder is 1 unit across and 2 tall, so the stud is 8 mm across and 7 mm
            // tall.
            t.localScale = new Vector3(0.008f, 0.0035f, 0.008f) / scale;
            var r = _stud.GetComponent<MeshRenderer>();
            if (r != null)
            {
                if (metal != null) r.sharedMaterial = metal;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
        }
        catch (System.Exception ex) { Main.Log.Warning("Could not add sling stud: " + ex.Message); }

        // The swivel loop, sized to the strap's width.
        try
        {
            _loop = new GameObject("WeaponSling Swivel Loop");
            _loop.layer = _layer;
            var t = _loop.transform;
            t.SetParent(_gunT, false);
            t.localScale = Vector3.one / scale;
            _loopFilter = _loop.AddComponent<MeshFilter>();
            _loopFilter.sharedMesh = LoopMesh(strapWidth);
            var r = _loop.AddComponent<MeshRenderer>();
            if (metal != null) r.sharedMaterial = metal;
            r.shadowCastingMode = ShadowCastingMode.Off;
            // Aimed straight down, so the loop hangs below its point until a strap pulls on it.
            StrapEnd(Anchor() + Down());          // seat it on the point before the strap is first fitted
        }
        catch (System.Exception ex) { Main.Log.Warning("Could not add sling swivel: " + ex.Message); }
    }

    public void Resize(float strapWidth)
    {
        if (_loopFilter != null) _loopFilter.sharedMesh = LoopMesh(strapWidth);
    }

    // The point the strap ends at. The loop turns towards where the strap goes, eased half way
    // each call.
    public Vector3 StrapEnd(Vector3 toward)
    {
        Vector3 anchor = Anchor();
        Vector3 down = Down();
        Vector3 side = _gunT.TransformDirection(_sideLocal).normalized;

        Vector3 dir = toward - anchor;
        if (dir.sqrMagnitude < 1e-6f) dir = down;
        dir.Normalize();
        // An end that points back into the gun is tipped out along its down direction.
        float into = Vector3.Dot(dir, down);
        // A direction with less than 0.2 along down gets down added until it is about 0.2. A
        // direction lying along the surface tips out about 11 degrees.
        if (into < 0.2f) dir = (dir + down * (0.2f - into)).normalized;
        // Half way per call, so how fast it turns depends on how often it is called.
        _dir = _hasDir ? Vector3.Slerp(_dir, dir, 0.5f).normalized : dir;
        _hasDir = true;

        // The gun's side is made square to the strap. When side runs along the strap, world axes
        // stand in.
        Vector3 across = side - _dir * Vector3.Dot(side, _dir);
        if (across.sqrMagnitude < 1e-6f) across = Vector3.Cross(_dir, Vector3.up);
        if (across.sqrMagnitude < 1e-6f) across = Vector3.right;
        across.Normalize();
        var normal = Vector3.Cross(across, _dir).normalized;

        if (_loop != null)
        {
            var t = _loop.transform;
            // The ring centre sits half the ring's height plus 3 mm out from the anchor.
            t.position = anchor + _dir * (LoopHalfHeight + StudGap);
            // The ring's height runs along the strap and its width across it.
            t.rotation = Quaternion.LookRotation(normal, -_dir);
        }
        // Centre at 11 mm, plus 8 mm half height, less the 1.8 mm tube, puts the end on the inside
        // of the ring's far edge at 17.2 mm.
        return anchor + _dir * 0.0172f;
    }

    public void Dispose()
    {
        // Destroy takes effect at the end of the frame.
        try { if (_stud != null) Object.Destroy(_stud); } catch { }
        try { if (_loop != null) Object.Destroy(_loop); } catch { }
        _stud = null; _loop = null;
    }

    private Vector3 Anchor() => _gunT.TransformPoint(_anchorLocal);

    private Vector3 Down() => _gunT.TransformDirection(_downLocal).normalized;

    // A zero scale must not spray NaNs through the math, and a negative one counts as positive.
    private float ParentScale()
    {
        Vector3 s = _gunT.lossyScale;
        return Mathf.Max((Mathf.Abs(s.x) + Mathf.Abs(s.y) + Mathf.Abs(s.z)) / 3f, 0.0001f);
    }

    // An oval ring in the local XY plane with its axis along Z: the strap passes through the ring.
    private static Mesh LoopMesh(float strapWidth)
    {
        // Width in millimetres, so 0.0254 m and 0.0249 m share key 25.
        int key = Mathf.RoundToInt(strapWidth * 1000f);
        if (LoopMeshes.TryGetValue(key, out var cached) && cached != null) return cached;

        // Half the strap's width plus 4 mm across, the loop's half height up and down.
        float halfWidth = strapWidth * 0.5f + 0.004f;
        float halfHeight = LoopHalfHeight;
        const int majorSegments = 18, minorSegments = 6;

        var vertices = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(majorSegments * minorSegments);
        var normals = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(majorSegments * minorSegments);
        for (int i = 0; i < majorSegments; i++)
        {
            float a = i * Mathf.PI * 2f / majorSegments;
            var centre = new Vector3(halfWidth * Mathf.Cos(a), halfHeight * Mathf.Sin(a), 0);
            // The ellipse's normal at angle a, found from its gradient.
            var radial = (new Vector3(Mathf.Cos(a) / halfWidth, Mathf.Sin(a) / halfHeight, 0)).normalized;
            for (int j = 0; j < minorSegments; j++)
            {
                float b = j * Mathf.PI * 2f / minorSegments;
                var n = radial * Mathf.Cos(b) + Vector3.forward * Mathf.Sin(b);
                vertices[i * minorSegments + j] = centre + n * Tube;
                normals[i * minorSegments + j] = n;
            }
        }
        // Two triangles per quad. The modulo wraps both loops, closing 108 vertices into 648
        // indices.
        var triangles = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(majorSegments * minorSegments * 6);
        int k = 0;
        for (int i = 0; i < majorSegments; i++)
        {
            int ni = (i + 1) % majorSegments;
            for (int j = 0; j < minorSegments; j++)
            {
                int nj = (j + 1) % minorSegments;
                int v0 = i * minorSegments + j, v1 = ni * minorSegments + j;
                int v2 = i * minorSegments + nj, v3 = ni * minorSegments + nj;
                triangles[k++] = v0; triangles[k++] = v1; triangles[k++] = v2;
                triangles[k++] = v1; triangles[k++] = v3; triangles[k++] = v2;
            }
        }
        var mesh = new Mesh();
        mesh.name = "WeaponSling Loop";
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        mesh.vertices = vertices; mesh.normals = normals; mesh.triangles = triangles; mesh.RecalculateBounds();
        LoopMeshes[key] = mesh;
        return mesh;
    }
}
