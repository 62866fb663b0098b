/*
 * Shared helpers for the weather renderer: a seeded random generator, a prefixed logger, colour
 * maths with gamma and linear conversion, a cached headset-camera lookup, a lazily built layer
 * mask of overhead cover, and builders for textures, materials, quads and domes. Every texture,
 * mesh and material made here is flagged DontUnloadUnusedAsset so it outlives unused-asset sweeps.
 * Swarm builds on MakeMat to pack many particles into one mesh, four vertices each. Callers edit
 * its vertex and colour arrays in place and then call Commit or CommitColors to upload them.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace WeatherControl;

internal sealed class Rng
{
    /// <summary>
    /// Zero is replaced with 1 because a xorshift state of 0 would stay 0 and return 0 forever.
    /// </summary>
    public Rng(int seed) { _s = (uint)(seed * unchecked((int)0x9E3779B1) + 12345); if (_s == 0) _s = 1; }

    public float Next()
    {
        // One xorshift step with shifts 13, 17 and 5; the state stays nonzero, so the sequence
        // never sticks.
        _s ^= _s << 13; _s ^= _s >> 17; _s ^= _s << 5;
        // The low 24 bits divided by 2^24 give a float in [0, 1), and 1 itself is never returned.
        return (_s & 0xFFFFFF) / 16777216f;
    }

    uint _s;
}

internal static class U
{
    public const string Tag = "[WeatherControl] ";

    public static void Log(string s) => MelonLogger.Msg(Tag + s);
    public static void Warn(string s) => MelonLogger.Warning(Tag + s);
    public static void Err(string s) => MelonLogger.Error(Tag + s);

    public static float C01(float x) => x < 0f ? 0f : (x > 1f ? 1f : x);

    public static float Sm(float a, float b, float x)
    {
        // When both edges are equal there is no ramp, so this falls back to a hard step and avoids
        // dividing by zero.
        if (a == b) return x >= b ? 1f : 0f;
        var t = C01((x - a) / (b - a));
        // Smoothstep curve: with a = 0, b = 2 and x = 1, t = 0.5 and the result is 0.25 * 2 = 0.5.
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Rec. 709 luma weights applied to the channels exactly as given, with no gamma conversion
    /// first.
    /// </summary>
    public static float Lum(Vector3 c) => 0.2126f * c.x + 0.7152f * c.y + 0.0722f * c.z;
    public static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Color Col(Vector3 v) => new Color(v.x, v.y, v.z, 1f);
    public static Vector3 V3(Color c) => new Vector3(c.r, c.g, c.b);

    // Brightness normaliser: keeps hue/saturation but caps the brightest channel at 1
    public static Vector3 NormC(Vector3 c)
    {
        var m = Mathf.Max(c.x, Mathf.Max(c.y, c.z));
        // For example (2, 1, 0.5) becomes (1, 0.5, 0.25), while (0.8, 0.2, 0.1) comes back
        // unchanged.
        return m > 1f ? c / m : c;
    }

    public static bool IsLinear
    {
        get
        {
            // _lin starts at -1 for not yet known, so the quality setting is read and logged only
            // on the first access.
            if (_lin < 0) { _lin = QualitySettings.activeColorSpace == ColorSpace.Linear ? 1 : 0; Log("Color space: " + (_lin == 1 ? "Linear" : "Gamma")); }
            return _lin == 1;
        }
    }

    /// <summary>
    /// Negative channels are clamped to 0 before conversion so the power curves never get a
    /// negative input.
    /// </summary>
    public static Vector3 GToL(Vector3 c) => new Vector3(Mathf.GammaToLinearSpace(Mathf.Max(0, c.x)), Mathf.GammaToLinearSpace(Mathf.Max(0, c.y)), Mathf.GammaToLinearSpace(Mathf.Max(0, c.z)));
    public static Vector3 LToG(Vector3 c) => new Vector3(Mathf.LinearToGammaSpace(Mathf.Max(0, c.x)), Mathf.LinearToGammaSpace(Mathf.Max(0, c.y)), Mathf.LinearToGammaSpace(Mathf.Max(0, c.z)));
    /// <summary>
    /// Turns a gamma-space colour into the space the project renders in; in gamma projects it comes
    /// back unchanged.
    /// </summary>
    public static Vector3 ToLin(Vector3 c) => IsLinear ? GToL(c) : c;

    /// <summary>
    /// Scales to 0..255, rounds, then clamps, so 1.2 becomes 306 and then 255, and -0.1 becomes 0.
    /// </summary>
    static byte B(float x) => (byte)Mathf.Clamp(Mathf.RoundToInt(x * 255f), 0, 255);
    public static Color32 C32(Vector3 c, float a) => new Color32(B(c.x), B(c.y), B(c.z), B(a));

    // ---- camera ----

    // cache with a short miss-cooldown: allCameras scans the scene, so it must not be
    // called every frame, yet a missed late-init camera must still get found
    static Camera _cam;
    static float _camNext;
    public static Camera HeadCam()
    {
        // The cached camera is reused for as long as it stays active in the hierarchy.
        if (_cam != null && _cam.gameObject.activeInHierarchy) return _cam;
        var now = Time.realtimeSinceStartup;
        // During the one-second cooldown after a scan the method returns null instead of scanning
        // again, so callers must handle a missing camera.
        if (now < _camNext) return null;
        _camNext = now + 1f;
        Camera c = null;
        var all = Camera.allCameras;
        // The first choice is a camera named exactly "Headset".
        for (int i = 0; i < all.Length; i++) { var o = all[i]; if (o != null && o.name == "Headset") { c = o; break; } }
        if (c == null)
            for (int i = 0; i < all.Length; i++)
            {
                var o = all[i];
                // The second choice is the first camera that renders to the screen rather than a
                // texture and targets at least one stereo eye.
                if (o == null || o.targetTexture != null || o.stereoTargetEye == StereoTargetEyeMask.None) continue;
                c = o; break;
            }
        if (c == null) c = Camera.main;
        if (c != null && c != _cam)
            Log("Camera: " + c.name + " (far=" + c.farClipPlane + ", fov=" + c.fieldOfView + ")");
        // The result is stored even when it is null, so a lost camera is not returned again from
        // the cache.
        _cam = c;
        return _cam;
    }

    // ---- textures / meshes / materials ----

    static int _lin = -1;

    // ---- roof-aware: every named layer except the blocked ones (triggers, player, UI,
    //      water and the like), i.e. the layers that count as cover overhead.
    static int _roof = int.MinValue;
    public static int RoofMask
    {
        get
        {
            // int.MinValue marks the mask as not yet built, so the 32 layer names are read only
            // once.
            if (_roof == int.MinValue)
            {
                int mask = 0;
                for (int i = 0; i < 32; i++)
                {
                    var n = LayerMask.LayerToName(i);
                    // Unnamed layers are left out, and names are lowercased so the Block check
                    // ignores case.
                    if (!string.IsNullOrEmpty(n) && !Block.Contains(n.ToLowerInvariant())) mask |= 1 << i;
                }
                _roof = mask;
            }
            return _roof;
        }
    }

    static readonly System.Collections.Generic.HashSet<string> Block = new System.Collections.Generic.HashSet<string>
    { "transparentfx", "ignore raycast", "water", "ui", "player", "nocollide", "enemycolliders", "socket", "plug", "playerandnpc", "feetonly", "feet",
      "nofootball", "entitytracker", "beingtracker", "observertracker", "entitytrigger", "beingtrigger", "observertrigger", "background" };

    static Texture2D _white;

    public static Texture2D White()
    {
        if (_white == null)
        {
            var px = new Il2CppStructArray<Color32>(16);
            for (int i = 0; i < 16; i++) px[i] = new Color32(255, 255, 255, 255);
            // A 4x4 all-white texture, created once, stands in whenever a material is given no
            // texture.
            _white = MakeTex(4, 4, px, TextureWrapMode.Clamp);
        }
        return _white;
    }

    public static Texture2D MakeTex(int w, int h, Il2CppStructArray<Color32> px, TextureWrapMode wrap)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = wrap, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontUnloadUnusedAsset };
        // Apply(false, false) uploads the pixels without building mipmaps and keeps the texture
        // readable on the CPU.
        t.SetPixels32(px); t.Apply(false, false);
        return t;
    }

    static Material _baseMat;

    // every renderer copies one known-good base material (pink/black Standard-shader fallback cannot happen)
    public static Material MakeMat(Texture tex, int queue)
    {
        if (_baseMat == null)
        {
            var tmp = new GameObject("WC_tmp");
            // A throwaway SpriteRenderer supplies its default material, and the temporary object
            // is destroyed once that material has been read.
            _baseMat = tmp.AddComponent<SpriteRenderer>().sharedMaterial;
            UnityEngine.Object.Destroy(tmp);
            if (_baseMat == null) { var sh = Shader.Find("Sprites/Default"); if (sh != null) _baseMat = new Material(sh); }
            // Shader.Find is the fallback; if it also fails, the exception stops any renderer from
            // being built without a material.
            if (_baseMat == null) throw new System.Exception("Sprites/Default material is not available");
        }
        // Each call returns a separate copy, so render queue, texture and tint can differ between
        // callers.
        var m = new Material(_baseMat) { hideFlags = HideFlags.DontUnloadUnusedAsset, mainTexture = tex != null ? tex : White() };
        m.renderQueue = queue;
        return m;
    }

    public static Mesh MakeQuad(out Il2CppStructArray<Color32> colors)
    {
        var v = new Il2CppStructArray<Vector3>(4);
        v[0] = new Vector3(-0.5f, -0.5f, 0); v[1] = new Vector3(0.5f, -0.5f, 0); v[2] = new Vector3(0.5f, 0.5f, 0); v[3] = new Vector3(-0.5f, 0.5f, 0);
        var uv = new Il2CppStructArray<Vector2>(4);
        uv[0] = new Vector2(0, 0); uv[1] = new Vector2(1, 0); uv[2] = new Vector2(1, 1); uv[3] = new Vector2(0, 1);
        var t = new Il2CppStructArray<int>(6);
        // The two triangles 0-2-1 and 0-3-2 run clockwise when the quad is seen from its -Z side.
        t[0] = 0; t[1] = 2; t[2] = 1; t[3] = 0; t[4] = 3; t[5] = 2;
        // The colour array is handed back so callers can tint it and assign it to colors32 again.
        colors = new Il2CppStructArray<Color32>(4);
        for (int i = 0; i < 4; i++) colors[i] = new Color32(255, 255, 255, 255);
        var m = new Mesh { hideFlags = HideFlags.DontUnloadUnusedAsset, vertices = v, uv = uv, triangles = t, colors32 = colors };
        m.RecalculateBounds();
        return m;
    }

    // Unit-direction dome of (rings + 1) x (seg + 1) vertices. Ring inclination above the
    // horizon is k = 90 * t^1.6 for the upper half, or 90 * sign(n) * |n|^1.6 with n = 2t - 1
    // for the full sphere, so rings cluster toward the horizon.
    public static Mesh MakeDome(int seg, int rings, bool upperOnly, bool planarUv, float uvScale, float uvBias, float uvRotDeg,
                                out Vector3[] dirs, out Il2CppStructArray<Color32> colors, out Il2CppStructArray<Vector2> uvArr)
    {
        int n = (rings + 1) * (seg + 1);
        dirs = new Vector3[n];
        var v = new Il2CppStructArray<Vector3>(n);
        var uv = new Il2CppStructArray<Vector2>(n);
        colors = new Il2CppStructArray<Color32>(n);
        uvArr = uv;
        for (int i = 0; i <= rings; i++)
        {
            float t = (float)i / rings;
            float k = upperOnly ? 90f * Mathf.Pow(t, 1.6f)
                                : 90f * Mathf.Sign(t * 2f - 1f) * Mathf.Pow(Mathf.Abs(t * 2f - 1f), 1.6f);
            float inc = k * Mathf.Deg2Rad, s = Mathf.Cos(inc), y = Mathf.Sin(inc);
            for (int j = 0; j <= seg; j++)
            {
                // j = seg repeats the j = 0 direction at 360 degrees, which duplicates the seam so
                // U can reach 1.
                float th = (float)j / seg * 360f * Mathf.Deg2Rad;
                var d = new Vector3(s * Mathf.Sin(th), y, s * Mathf.Cos(th));
                int idx = i * (seg + 1) + j;
                dirs[idx] = d; v[idx] = d;
                if (planarUv)
                {
                    // planar chart: project the direction onto a plane (scale / (y + bias)), optionally rotated
                    float w = uvScale / (d.y + uvBias);
                    // The horizontal parts are scaled by uvScale / (y + uvBias); with scale 1 and
                    // bias 0.5 the zenith maps to (0, 0) and a horizon direction along +X maps to
                    // u = 2.
                    float u = d.x * w, q = d.z * w;
                    if (uvRotDeg != 0)
                    {
                        float c = uvRotDeg * Mathf.Deg2Rad, cs = Mathf.Cos(c), sn = Mathf.Sin(c);
                        // tu holds the rotated u so q is rotated using the original value.
                        float tu = u * cs - q * sn; q = u * sn + q * cs; u = tu;
                    }
                    uv[idx] = new Vector2(u, q);
                }
                else uv[idx] = new Vector2((float)j / seg, (k + 90f) / 180f);
                colors[idx] = new Color32(255, 255, 255, 255);
            }
        }
        var t2 = new Il2CppStructArray<int>(rings * seg * 6);
        int p = 0;
        for (int i = 0; i < rings; i++)
        {
            for (int j = 0; j < seg; j++)
            {
                // a and b lie on ring i, and c and dIdx are the same columns on ring i + 1.
                int a = i * (seg + 1) + j, b = a + 1, c = a + seg + 1, dIdx = c + 1;
                t2[p++] = a; t2[p++] = c; t2[p++] = b;
                t2[p++] = b; t2[p++] = c; t2[p++] = dIdx;
            }
        }
        var m = new Mesh { hideFlags = HideFlags.DontUnloadUnusedAsset, vertices = v, uv = uv, triangles = t2, colors32 = colors };
        m.RecalculateBounds();
        return m;
    }
}

// one pooled batch of world-space quads, 4 verts/particle
internal sealed class Swarm
{
    public Swarm(Transform parent, string name, int n, Texture2D tex, int queue, int seed, Color32 col)
    {
        N = n; R = new Rng(seed);
        P = new Vector3[n]; A = new float[n]; B = new float[n];
        // A and B get two seeded values in [0, 1) per particle, so the same seed gives the same
        // per-particle values.
        for (int i = 0; i < n; i++) { A[i] = R.Next(); B[i] = R.Next(); }
        Verts = new Il2CppStructArray<Vector3>(n * 4);
        Cols = new Il2CppStructArray<Color32>(n * 4);
        var uv = new Il2CppStructArray<Vector2>(n * 4);
        var t = new Il2CppStructArray<int>(n * 6);
        for (int i = 0; i < n; i++)
        {
            int v = i * 4;
            uv[v] = new Vector2(0, 0); uv[v + 1] = new Vector2(1, 0); uv[v + 2] = new Vector2(1, 1); uv[v + 3] = new Vector2(0, 1);
            int q = i * 6;
            // Each slot uses the same winding as MakeQuad.
            t[q] = v; t[q + 1] = v + 2; t[q + 2] = v + 1; t[q + 3] = v; t[q + 4] = v + 3; t[q + 5] = v + 2;
            for (int k = 0; k < 4; k++) Cols[v + k] = col;
        }
        M = new Mesh { hideFlags = HideFlags.DontUnloadUnusedAsset, vertices = Verts, uv = uv, triangles = t, colors32 = Cols };
        // Until the first Commit the bounds are a fixed 100-unit cube at the origin.
        M.bounds = new Bounds(Vector3.zero, new Vector3(100, 100, 100));
        // Layer 2 is Unity's built-in Ignore Raycast layer, which RoofMask leaves out.
        var go = new GameObject(name) { layer = 2 }; go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = M;
        MR = go.AddComponent<MeshRenderer>();
        Mat = U.MakeMat(tex, queue); MR.sharedMaterial = Mat;
        MR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; MR.receiveShadows = false;
        // The renderer starts hidden until Show(true) is called.
        MR.enabled = false;
    }

    public void Show(bool on) { if (MR.enabled != on) MR.enabled = on; }
    /// <summary>
    /// Replaces the tint of this Swarm's own material copy, so it fades every particle at once on
    /// top of their vertex colours.
    /// </summary>
    public void SetAlpha(float a) => Mat.color = new Color(1, 1, 1, a);

    // collapse a slot to a zero-area point
    public void Degenerate(int i, Vector3 at)
    {
        // All four corners set to one point give zero area, which hides the slot without changing
        // the vertex or index count.
        int v = i * 4;
        Verts[v] = at; Verts[v + 1] = at; Verts[v + 2] = at; Verts[v + 3] = at;
    }

    // an arbitrary world quad
    public void Quad(int i, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        int v = i * 4;
        // The order a, b, c, d matches the UVs (0,0), (1,0), (1,1), (0,1).
        Verts[v] = a; Verts[v + 1] = b; Verts[v + 2] = c; Verts[v + 3] = d;
    }

    public void Commit(Vector3 center, float size)
    {
        // Edits to Verts reach the mesh only when it is assigned again here, and the bounds are
        // then centred on the caller's region with edge length size.
        M.vertices = Verts;
        M.bounds = new Bounds(center, new Vector3(size, size, size));
    }

    public void CommitColors() => M.colors32 = Cols;

    public readonly int N;
    public readonly Vector3[] P;
    public readonly float[] A, B;
    public readonly Il2CppStructArray<Vector3> Verts;
    public readonly Il2CppStructArray<Color32> Cols;
    public readonly MeshRenderer MR;
    public readonly Material Mat;
    public readonly Mesh M;
    public readonly Rng R;
    public bool Fresh = true;
}
