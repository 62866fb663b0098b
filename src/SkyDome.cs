/*
 * Draws a procedural sky from meshes parented to one root that follows the camera: a gradient
 * dome, a rotating star sphere, sun and moon quads, and a low and a high cloud dome. Update is the
 * entry point. It builds everything lazily on the first call, then moves the root, turns the
 * stars, places the sprites and scrolls both cloud textures every frame, and calls Paint at most
 * every 0.05 s to rewrite vertex colours. Cloud textures come from cached per style recipes
 * (normalised noise fields) that RebuildLayer thresholds into alpha. Textures are rebuilt only
 * when the quantised amount, style or softness changes, and at most every 0.12 s. A failed build
 * sets a flag that makes every later Update return at once, and Hide deactivates the root until
 * the next Update.
 */
using System;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace WeatherControl
{
    /// <summary>
    /// Procedural sky. Everything is drawn by our own meshes on a huge dome
    /// that never leaves the camera. Performance is a hard requirement, so
    /// the clouds are computed up front as layered fBm noise baked into a
    /// 192x192 alpha texture, then scrolled cheaply. No per frame allocation, no
    /// per frame texture work, no plane volumes.
    /// </summary>
    internal static class SkyDome
    {
        /// <summary>
        /// Side length of both cloud textures and of every field BuildField and BuildBlobs return.
        /// RebuildLayer reads field[i] for i below CloudRes*CloudRes with rows laid out as
        /// y*CloudRes+x, so every field must have exactly that size.
        /// </summary>
        private const int CloudRes = 192;

        // ---------------- output space ----------------
        private static GameObject _root;
        /// <summary>
        /// Once _built or _failed is set, Build returns at once, and _failed also makes Update stop
        /// drawing for good. _visible mirrors the root's active state, so Hide and Update only call
        /// SetActive when the state actually changes.
        /// </summary>
        private static bool _built, _failed, _visible;

        private static Mesh _domeMesh, _starMesh, _cloudMesh, _sunMesh, _moonMesh;
        /// <summary>
        /// Per vertex directions returned by MakeDome. Paint indexes the matching colour arrays
        /// with the same vertex index, so each direction array and its colour array must line up.
        /// </summary>
        private static Vector3[] _domeDirs, _starDirs, _cloudDirs;
        private static float[] _cloudFade;                 // per cloud vertex fade near horizon
        /// <summary>
        /// Colour buffers are kept between paints and reused, so Paint writes vertex colours into
        /// existing arrays instead of allocating new ones.
        /// </summary>
        private static Il2CppStructArray<Color32> _domeCol, _starCol, _cloudColArr, _sunColArr, _moonColArr;
        private static Material _domeMat, _starMat, _sunMat, _moonMat, _cloudMat;
        private static MeshRenderer _domeMR, _starMR, _sunMR, _moonMR, _cloudMR;
        private static Transform _starT, _sunT, _moonT;
        private static Texture2D _cloudTex;

        // ---------------- cloud styles ----------------
        // Each recipe is a mask field: everything above threshold is drawn.
        // Styles are generated lazily the first time they are selected and
        // cached afterwards.
        private sealed class Recipe
        {
            /// <summary>
            /// F1 feeds the low layer (_cloudTex) and F2 the high layer (_cloudTex2). A null F2
            /// keeps the high dome disabled in Paint.
            /// </summary>
            public float[] F1, F2;
            /// <summary>
            /// ThrA is the threshold at amount 0 and ThrB the threshold at amount 0.85. Edge and
            /// Thick are the alpha and density ramp widths, both scaled by softness. Dark and Op
            /// are per layer darkening and opacity, and L2Base and L2Gain map the cloud amount onto
            /// the high layer's amount.
            /// </summary>
            public float ThrA = 0.95f, ThrB = 0.20f;
            public float Edge = 0.25f, Thick = 0.65f;
            public float Dark1 = 0.42f, Dark2 = 0.15f;
            public float Op1 = 1f, Op2 = 0.5f;
            public float L2Base = 0.05f, L2Gain = 0.75f;
        }
        /// <summary>
        /// One slot per style, filled on first use by GetRecipe, which clamps the style number into
        /// 0..6 before indexing.
        /// </summary>
        private static readonly Recipe[] _recipes = new Recipe[7];

        // blob bank noise (shared by the blob remixes)
        private static float[] _blobNoise;

        // ---------------- cloud motion ----------------
        private static Il2CppStructArray<Vector2> _uv1, _uv2;
        /// <summary>
        /// Untouched copies of the MakeDome uvs. Paint always scales from these, so repeated size
        /// changes never compound.
        /// </summary>
        private static Vector2[] _baseUv1, _baseUv2;
        /// <summary>
        /// Values the current textures and uvs were last built for. The -1 starting values can
        /// never equal a quantised amount, style or softness, so the first Paint with clouds on
        /// always rebuilds. A scale of 1 matches the unscaled base uvs.
        /// </summary>
        private static float _builtScale = 1f, _builtSoft = -1f;
        private static int _builtStyle = -1;
        private static float _builtCloud = -1f;
        private static Mesh _cloudMesh2;
        private static Il2CppStructArray<Color32> _cloudColArr2, _cloudPx2;
        private static Texture2D _cloudTex2;
        private static Material _cloudMat2;
        private static MeshRenderer _cloudMR2;
        private static Il2CppStructArray<Color32> _cloudPx;
        /// <summary>
        /// Real time throttles. Setting _nextPaint to 0 forces Paint to run on the next Update.
        /// </summary>
        private static float _nextCloudBuild;
        private static float _nextPaint;
        /// <summary>
        /// Texture offsets, wrapped into 0..1 with Mathf.Repeat so they never grow without bound.
        /// </summary>
        private static float _scrollX, _scrollY, _scrollX2, _scrollY2;

        // Star sphere spin axis. The sky turns about the celestial pole
        // rather than straight up.
        private static readonly Vector3 PoleAxis = new Vector3(0f, 0.64f, 0.77f);

        // ------------------------------------------------------------------
        // building
        // ------------------------------------------------------------------

        private static GameObject AddMesh(string name, Mesh mesh, Material mat, out MeshRenderer mr)
        {
            // Creates a renderer child under _root, so _root must already exist. SetParent with
            // worldPositionStays false keeps the new object's local identity transform, so the
            // child sits at the root origin and scales with the root radius.
            var go = new GameObject(name);
            go.layer = 2; // Ignore Raycast
            go.transform.SetParent(_root.transform, false);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // Sky meshes neither cast nor receive shadows.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// All creation runs in one try block. On any exception _failed is set and Build is never
        /// attempted again.
        /// </summary>
        private static void Build()
        {
            if (_built || _failed) return;
            try
            {
                float t = Time.realtimeSinceStartup;
                _root = new GameObject("WC_Sky");
                _root.layer = 2;
                // The root survives scene loads, which keeps the single build valid for the whole
                // session.
                UnityEngine.Object.DontDestroyOnLoad(_root);

                var white = U.White();

                _domeMesh = U.MakeDome(64, 40, false, false, 0f, 0f, 0f,
                    out _domeDirs, out _domeCol, out _);
                _domeMat = U.MakeMat(white, 2600);
                AddMesh("WC_Dome", _domeMesh, _domeMat, out _domeMR);

                _starMesh = U.MakeDome(64, 32, false, false, 0f, 0f, 0f,
                    out _starDirs, out _starCol, out _);
                _starMat = U.MakeMat(MakeStarTex(), 2601);
                _starT = AddMesh("WC_Stars", _starMesh, _starMat, out _starMR).transform;

                _sunMesh = U.MakeQuad(out _sunColArr);
                _sunMat = U.MakeMat(MakeSunTex(), 2602);
                _sunT = AddMesh("WC_Sun", _sunMesh, _sunMat, out _sunMR).transform;

                _moonMesh = U.MakeQuad(out _moonColArr);
                _moonMat = U.MakeMat(MakeMoonTex(), 2603);
                _moonT = AddMesh("WC_Moon", _moonMesh, _moonMat, out _moonMR).transform;

                // two cloud domes with differently scaled and off axis uvs so
                // they never align into a grid when the wind is calm
                _cloudMesh = U.MakeDome(64, 24, true, true, 0.8f, 0.1f, 0f,
                    out _cloudDirs, out _cloudColArr, out _uv1);
                // The directions of the second dome are discarded. Both domes use the same 64 by
                // 24 arguments, and Paint colours the high dome by indexing with _cloudDirs and
                // _cloudFade from the low dome.
                _cloudMesh2 = U.MakeDome(64, 24, true, true, 1.1f, 0.3f, 37f,
                    out var _, out _cloudColArr2, out _uv2);
                // The loop runs over _baseUv1.Length for both copies, so it relies on both uv
                // arrays having the same length.
                _baseUv1 = new Vector2[_uv1.Length];
                _baseUv2 = new Vector2[_uv2.Length];
                for (int i = 0; i < _baseUv1.Length; i++)
                {
                    _baseUv1[i] = _uv1[i]; _baseUv2[i] = _uv2[i];
                }

                // Fade weight per low dome vertex, taken from its height _cloudDirs[i].y and
                // multiplied into both cloud layers' alpha in Paint.
                _cloudFade = new float[_cloudDirs.Length];
                for (int i = 0; i < _cloudFade.Length; i++)
                    _cloudFade[i] = U.Sm(0.02f, 0.22f, _cloudDirs[i].y);

                // cloud pixel buffers and textures; filled when a style is first painted
                _cloudPx = new Il2CppStructArray<Color32>(CloudRes * CloudRes);
                _cloudPx2 = new Il2CppStructArray<Color32>(CloudRes * CloudRes);
                // Repeat wrapping lets the scrolled offsets in Update tile the texture endlessly.
                _cloudTex = U.MakeTex(CloudRes, CloudRes, _cloudPx, TextureWrapMode.Repeat);
                _cloudTex2 = U.MakeTex(CloudRes, CloudRes, _cloudPx2, TextureWrapMode.Repeat);
                _cloudMat = U.MakeMat(_cloudTex, 2604);
                _cloudMat2 = U.MakeMat(_cloudTex2, 2603);

                // The high layer object is created before the low one.
                AddMesh("WC_CloudsHigh", _cloudMesh2, _cloudMat2, out _cloudMR2);
                AddMesh("WC_Clouds", _cloudMesh, _cloudMat, out _cloudMR);
                _built = true; _visible = true;
                U.Log("Sky built in " + ((Time.realtimeSinceStartup - t) * 1000f).ToString("0") + " ms.");
            }
            catch (Exception e)
            {
                // Stays set, so Update returns immediately from now on.
                _failed = true;
                U.Err("Sky build failed: " + e);
            }
        }

        // ---------------- texture factories ----------------

        // Star sphere texture: stars scattered uniformly over the sphere
        // (uniform in sine latitude) on an equirectangular map. Each star's
        // horizontal splash is widened by 1/cos(latitude) so it stays round
        // once the map is wrapped onto the dome.
        private static Texture2D MakeStarTex()
        {
            // The map is twice as wide as tall, matching 360 degrees of longitude against 180 of
            // latitude.
            const int w = 1024, h = 512;
            var A = new byte[w * h]; var R = new byte[w * h];
            var G = new byte[w * h]; var B = new byte[w * h];
            var rng = new Rng(4242);
            // 2300 stars are drawn from a generator with the fixed seed 4242.
            for (int i = 0; i < 2300; i++)
            {
                float lat = rng.Next() * 2f - 1f;      // uniform in sine latitude
                float lon = rng.Next();
                float latRad = Mathf.Asin(lat);
                // Latitude maps linearly onto rows, with the south pole at row 0 and the north
                // pole at row h. For example, a sine of 0.5 gives latRad 0.524 and py (0.167 +
                // 0.5) * 512 = 341.
                float px = lon * w, py = (latRad / Mathf.PI + 0.5f) * h;
                float m = Mathf.Pow(rng.Next(), 3f);   // most stars are dim
                float core = 0.35f + 0.65f * m;
                float ry = 0.7f + 1.5f * m;            // light splash radius
                // horizontal radius compensates the map stretch along the parallel
                float cl = Mathf.Max(0.15f, Mathf.Cos(latRad));
                float rx = Mathf.Min(40f, ry / cl);
                float tint = rng.Next();
                byte r0 = 255, g0 = 255, b0 = 255;
                if (tint < 0.25f) { r0 = 190; g0 = 210; b0 = 255; }
                else if (tint > 0.85f) { r0 = 255; g0 = 225; b0 = 190; }
                // The loop reaches one pixel beyond each radius so the whole ellipse is covered.
                int rr = (int)Mathf.Ceil(rx) + 1, rc = (int)Mathf.Ceil(ry) + 1;
                for (int oy = -rc; oy <= rc; oy++)
                {
                    // Rows outside the map are dropped, while columns wrap around on the next
                    // lines, because only longitude is periodic.
                    int y = (int)py + oy; if (y < 0 || y >= h) continue;
                    for (int ox = -rr; ox <= rr; ox++)
                    {
                        float fx = ox / rx, fy = oy / ry;
                        float rr2 = fx * fx + fy * fy;
                        // Pixels beyond 1.4 in the normalised ellipse are skipped. At that edge
                        // the falloff is already exp(-3.08) ≈ 0.046 of the core.
                        if (rr2 > 1.4f) continue;
                        float a = Mathf.Exp(-rr2 * 2.2f) * core;
                        int x = ((int)px + ox) % w; if (x < 0) x += w;
                        int ix = y * w + x;
                        byte av = (byte)Mathf.Clamp(Mathf.RoundToInt(a * 255f), 0, 255);
                        // Overlapping stars keep the brighter pixel together with its tint,
                        // instead of adding up.
                        if (av > A[ix]) { A[ix] = av; R[ix] = r0; G[ix] = g0; B[ix] = b0; }
                    }
                }
            }
            var px2 = new Il2CppStructArray<Color32>(w * h);
            for (int i = 0; i < w * h; i++) px2[i] = new Color32(R[i], G[i], B[i], A[i]);
            return U.MakeTex(w, h, px2, TextureWrapMode.Repeat);
        }

        // One bright sun disc with a broad soft corona and a halo.
        private static Texture2D MakeSunTex()
        {
            const int s = 128;
            var px = new Il2CppStructArray<Color32>(s * s);
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Pixel centres map onto -1..1, so r is the distance from the sprite centre in
                    // half widths.
                    float dx = (x + 0.5f) / s * 2f - 1f, dy = (y + 0.5f) / s * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float disc = 1f - U.Sm(0.085f, 0.11f, r);
                    // Two exponential tails make the corona. At r 0.3 it is 0.75*exp(-2.1) +
                    // 0.25*exp(-0.75) ≈ 0.21.
                    float corona = Mathf.Exp(-r * 7f) * 0.75f + Mathf.Exp(-r * 2.5f) * 0.25f;
                    float halo = corona * (1f - U.Sm(0.6f, 1f, r));
                    // The halo is scaled by 0.55 before it competes with the disc, so only the
                    // disc reaches full alpha.
                    float a = Mathf.Clamp01(Mathf.Max(disc, halo * 0.55f));
                    float rch = 1f;
                    float gch = Mathf.Lerp(0.9f, 0.98f, disc);
                    float bch = Mathf.Lerp(0.72f, 0.92f, disc);
                    // The corona is red 1, green 0.9, blue 0.72, and the disc is red 1, green
                    // 0.98, blue 0.92.
                    px[y * s + x] = new Color32(
                        (byte)Mathf.RoundToInt(rch * 255f),
                        (byte)Mathf.RoundToInt(gch * 255f),
                        (byte)Mathf.RoundToInt(bch * 255f),
                        (byte)Mathf.RoundToInt(a * 255f));
                }
            // Clamp wrapping keeps the transparent border from bleeding across the quad edges.
            return U.MakeTex(s, s, px, TextureWrapMode.Clamp);
        }

        // Moon sprite: a bright disc in the middle of the quad with darker
        // spots and a faint halo; the rest of the quad is transparent.
        private static Texture2D MakeMoonTex()
        {
            // Fourteen spots from a generator with the fixed seed 777.
            var rng = new Rng(777);
            var cx = new float[14]; var cy = new float[14]; var cr = new float[14];
            for (int i = 0; i < 14; i++)
            {
                // Spot centres lie within 0.27 times the square root of a draw from the centre,
                // and their radii are 0.03 plus up to 0.07 times a draw, which keeps them mostly
                // inside the disc edge at 0.34.
                float a = rng.Next() * 6.2832f, rr = Mathf.Sqrt(rng.Next()) * 0.27f;
                cx[i] = Mathf.Cos(a) * rr; cy[i] = Mathf.Sin(a) * rr;
                cr[i] = 0.03f + rng.Next() * 0.07f;
            }
            const int s = 128;
            var px = new Il2CppStructArray<Color32>(s * s);
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float nx = (x + 0.5f) / s * 2f - 1f, ny = (y + 0.5f) / s * 2f - 1f; // -1..1
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    float disc = 1f - U.Sm(0.34f, 0.37f, r);
                    float spot = 0f;
                    for (int i = 0; i < 14; i++)
                    {
                        float ddx = nx - cx[i], ddy = ny - cy[i];
                        float rr = Mathf.Sqrt(ddx * ddx + ddy * ddy) / cr[i];
                        spot = Mathf.Max(spot, 1f - U.Sm(0.6f, 1f, rr));
                    }
                    // Outside the disc the halo decays with the distance past 0.34. At r 0.5,
                    // exp(-1.44)*0.22 ≈ 0.052 before the outer fade. Inside the disc it is pinned
                    // to 0.22 on the next line, since the exponential would exceed that there.
                    float halo = Mathf.Exp(-(r - 0.34f) * 9f) * 0.22f * (1f - U.Sm(0.5f, 1f, r));
                    if (r < 0.34f) halo = 0.22f;
                    float a = Mathf.Clamp01(Mathf.Max(disc, halo));
                    float m = 1f - spot * 0.28f;
                    float rch = Mathf.Lerp(0.75f, 0.93f, disc) * m;
                    float gch = Mathf.Lerp(0.8f, 0.94f, disc) * m;
                    // Blue does not depend on the disc value, so it stays near full off the disc
                    // and only the spots lower it.
                    float bch = Mathf.Lerp(1f, m, 0.5f);
                    // Spots darken red and green by up to 28% but blue by only 14%.
                    px[y * s + x] = new Color32(
                        (byte)Mathf.RoundToInt(rch * 255f),
                        (byte)Mathf.RoundToInt(gch * 255f),
                        (byte)Mathf.RoundToInt(bch * 255f),
                        (byte)Mathf.RoundToInt(a * 255f));
                }
            return U.MakeTex(s, s, px, TextureWrapMode.Clamp);
        }

        // ------------------------------------------------------------------
        // cloud synthesis  (produces a recipe)
        // ------------------------------------------------------------------

        private static float[] Fbm(int size, int seed, int cellsX, int cellsY, int octaves)
        {
            // Value noise summed over octaves. Each octave doubles the grid cells and halves the
            // weight, and the grid indices wrap, so the field tiles seamlessly. For example,
            // cellsX 4 at octave 2 gives 16 cells, or 12 pixels per cell at size 192.
            var outp = new float[size * size];
            var rng = new Rng(seed);
            float weight = 1f, totalW = 0f;
            for (int o = 0; o < octaves; o++)
            {
                int gx = cellsX << o, gy = cellsY << o;
                var grid = new float[gx * gy];
                for (int i = 0; i < grid.Length; i++) grid[i] = rng.Next();
                for (int y = 0; y < size; y++)
                {
                    float fy = (float)y / size * gy;
                    int y0 = (int)fy; float ty = fy - y0;
                    // Cubic easing of the fractions hides the grid lines that plain bilinear
                    // interpolation would leave.
                    ty = ty * ty * (3f - 2f * ty);
                    // Wrapping the upper neighbour to index 0 joins the last row to the first,
                    // which matches Repeat wrapping on the textures.
                    int y1 = (y0 + 1) % gy;
                    for (int x = 0; x < size; x++)
                    {
                        float fx = (float)x / size * gx;
                        int x0 = (int)fx; float tx = fx - x0;
                        tx = tx * tx * (3f - 2f * tx);
                        int x1 = (x0 + 1) % gx;
                        float a = Mathf.Lerp(grid[y0 * gx + x0], grid[y0 * gx + x1], tx);
                        float b = Mathf.Lerp(grid[y1 * gx + x0], grid[y1 * gx + x1], tx);
                        outp[y * size + x] += Mathf.Lerp(a, b, ty) * weight;
                    }
                }
                // After five octaves totalW is 1 + 0.5 + 0.25 + 0.125 + 0.0625 = 1.9375.
                totalW += weight; weight *= 0.5f;
            }
            // normalise to exactly 0..1 so thresholds are reproducible
            float mn = float.MaxValue, mx = float.MinValue;
            for (int i = 0; i < outp.Length; i++)
            {
                outp[i] /= totalW;
                if (outp[i] < mn) mn = outp[i];
                if (outp[i] > mx) mx = outp[i];
            }
            // The floor prevents a divide by zero when the field is completely flat.
            float range = Mathf.Max(0.0001f, mx - mn);
            for (int i = 0; i < outp.Length; i++) outp[i] = (outp[i] - mn) / range;
            return outp;
        }

        /// <summary>
        /// Bilinear sample at any real coordinate, wrapped into the array. The double modulo also
        /// handles negatives: x -0.5 at size 192 gives x0 191, x1 0 and tx 0.5.
        /// </summary>
        private static float Samp(float[] a, int size, float x, float y)
        {
            int x0 = (int)Mathf.Floor(x);
            int y0 = (int)Mathf.Floor(y);
            float tx = x - x0, ty = y - y0;
            int x1 = ((x0 + 1) % size + size) % size;
            int y1 = ((y0 + 1) % size + size) % size;
            x0 = (x0 % size + size) % size;
            y0 = (y0 % size + size) % size;
            float aa = Mathf.Lerp(a[y0 * size + x0], a[y0 * size + x1], tx);
            float bb = Mathf.Lerp(a[y1 * size + x0], a[y1 * size + x1], tx);
            return Mathf.Lerp(aa, bb, ty);
        }

        // Domain warped field. Warping the coordinate with a second
        // noise makes the edges swirl and round off irregularly instead of
        // following a straight wave.
        private static float[] BuildField(int seed, int cxC, int cyC, int cxF, int cyF, float warp)
        {
            int N = CloudRes;
            // Each call derives five sub seeds from its seed, so for example seed 41 uses 288..292
            // and seed 43 uses 302..306.
            var coarse = Fbm(N, seed * 7 + 1, cxC, cyC, 3);
            var fine = Fbm(N, seed * 7 + 2, cxF, cyF, 4);
            var warpN = Fbm(N, seed * 7 + 3, 2, 2, 2);
            var wx = Fbm(N, seed * 7 + 4, 3, 3, 2);
            var wy = Fbm(N, seed * 7 + 5, 3, 3, 2);
            var f = new float[N * N];
            float mn = float.MaxValue, mx = float.MinValue;
            int half = N / 2;
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    int i = y * N + x;
                    // wx and wy are normalised to 0..1, so each coordinate shifts by exactly
                    // -warp..+warp pixels.
                    float sx = x + (wx[i] - 0.5f) * 2f * warp;
                    float sy = y + (wy[i] - 0.5f) * 2f * warp;
                    float c = Samp(coarse, N, sx, sy);
                    float fi = Samp(fine, N, sx, sy);
                    // Fine detail takes over, at most 85 percent, where the warp noise is high,
                    // and coarse shapes remain elsewhere.
                    float gate = U.Sm(0.25f, 0.75f, warpN[i]);
                    float ns = Mathf.Lerp(c, fi, gate * 0.85f);
                    // large scale amplitude variation from the half-shifted gate noise
                    float scale = warpN[(y + half) % N * N + (x + half) % N];
                    // scale is in 0..1, so the amplitude factor ranges from 0.62 to 1.38.
                    ns *= 0.62f + 0.76f * scale;
                    f[i] = ns;
                    if (ns < mn) mn = ns;
                    if (ns > mx) mx = ns;
                }
            // The field is renormalised to 0..1 so the recipe thresholds mean the same thing for
            // every style.
            float range = Mathf.Max(0.0001f, mx - mn);
            for (int i = 0; i < f.Length; i++) f[i] = (f[i] - mn) / range;
            return f;
        }

        // Big soft towers. Many elongated blobs with low-detail noise
        // modulation so the mass reads as cumulus towers and anvils with
        // light and dark variation WITHIN it, not a bunch of uniform disks.
        private static float[] BuildBlobs(int seed, int blobs,
            float minSz, float maxSz, float minAsp, float maxAsp,
            float baseAng, float angSpread, int shiftX, int shiftY)
        {
            int N = CloudRes;
            // The shared modulation noise is computed once with the same arguments as the Cirrus
            // field.
            if (_blobNoise == null) _blobNoise = Fbm(N, 1337, 4, 4, 5);
            var outp = new float[N * N];
            var rng = new Rng(seed);
            for (int b = 0; b < blobs; b++)
            {
                float cx = rng.Next() * N, cy = rng.Next() * N;
                // A negative baseAng picks a random orientation, and otherwise the angle is
                // baseAng plus or minus angSpread.
                float ang = baseAng < 0 ? rng.Next() * Mathf.PI
                                        : baseAng + (rng.Next() * 2f - 1f) * angSpread;
                float asp = Mathf.Lerp(minAsp, maxAsp, rng.Next());
                float len = Mathf.Lerp(minSz, maxSz, rng.Next()) * N;
                // In the distance formula below, height is the radius along the rotated x axis and
                // len along y. For example, minSz 0.025 and maxSz 0.11 give len between 4.8 and 21
                // pixels.
                float height = len * asp;
                // varied per blob weights so deposits differ and nothing
                // reads as identical uniform discs
                float weight = 0.45f + 0.55f * rng.Next();
                float cosA = Mathf.Cos(ang), sinA = Mathf.Sin(ang);
                // The reach is capped at half the texture, and wrapped indices let a blob cross
                // the edges.
                int reach = (int)Mathf.Min(N * 0.5f,
                                   Mathf.Max(height, len) * 1.7f);
                for (int oy = -reach; oy <= reach; oy++)
                {
                    int yy = ((int)cy + oy) % N; if (yy < 0) yy += N;
                    for (int ox = -reach; ox <= reach; ox++)
                    {
                        float rx = ox * cosA + oy * sinA;
                        float ry = -ox * sinA + oy * cosA;
                        float d = rx * rx / (height * height) + ry * ry / (len * len);
                        // Points past d 3 are skipped, where exp(-4.8) ≈ 0.008 of the weight is
                        // left.
                        if (d > 3f) continue;
                        int xx = ((int)cx + ox) % N; if (xx < 0) xx += N;
                        // Contributions add, so neighbouring blobs merge into larger masses.
                        outp[yy * N + xx] += Mathf.Exp(-d * 1.6f) * weight;
                    }
                }
            }
            // Low frequency noise so the same blob has different light and
            // dark regions inside it.
            float mx = 0.0001f;
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Different shifts let two layers read different parts of the one shared
                    // noise.
                    int ni = ((y + shiftY) % N) * N + ((x + shiftX) % N);
                    // The modulation factor runs from 0.5 to 1.5, since the noise is normalised.
                    float v = outp[y * N + x] * (0.5f + _blobNoise[ni]);
                    outp[y * N + x] = v;
                    if (v > mx) mx = v;
                }
            for (int i = 0; i < outp.Length; i++) outp[i] /= mx;
            return outp;
        }

        /// <summary>
        /// Fills a Recipe for one style. Any parameter a case does not set keeps its Recipe
        /// default, and any style matched by no case gets the default fields.
        /// </summary>
        private static Recipe MakeRecipe(int style)
        {
            float t = Time.realtimeSinceStartup;
            var r = new Recipe();
            switch (style)
            {
                case (int)CloudStyle.Cirrus: // wispy cirrus streaks: fBm is already thin and elongated
                    r.F1 = Fbm(CloudRes, 1337, 4, 4, 5);
                    r.F2 = null;
                    break;
                case (int)CloudStyle.AltoCumulus: // alto cumulus lenticularis, no shading
                    r.F1 = BuildBlobs(11, 70, 0.025f, 0.11f, 1f, 3.2f, -1f, 0f, 0, 0);
                    // The second bank uses thin blobs, with aspect 3 to 7, oriented around 0.65
                    // radians.
                    r.F2 = BuildBlobs(23, 90, 0.012f, 0.04f, 3f, 7f,
                                      0.65f, 0.6f, 71, 33);
                    r.ThrA = 0.85f; r.ThrB = 0.05f; r.Edge = 0.22f; r.Thick = 0.5f; r.Dark2 = 0.2f; r.Op2 = 0.6f;
                    r.L2Base = 0.1f; r.L2Gain = 0.8f;
                    break;
                case (int)CloudStyle.Stratocumulus: // stratocumulus
                    r.F1 = BuildBlobs(31, 45, 0.04f, 0.10f, 1f, 1.6f, -1f, 0f, 13, 5);
                    r.F2 = BuildBlobs(37, 110, 0.012f, 0.03f, 1f, 1.5f, -1f, 0f,
                                      40, 90);
                    r.ThrA = 0.85f; r.ThrB = 0.1f; r.Edge = 0.16f; r.Thick = 0.5f; r.Dark1 = 0.5f; r.Dark2 = 0.2f; r.L2Base = 0.08f; r.L2Gain = 0.6f;
                    break;
                case (int)CloudStyle.FairWeather: // heavy fair weather with the tops left in light
                    r.F1 = BuildField(41, 2, 7, 3, 10, 18f);
                    r.F2 = BuildField(43, 2, 5, 4, 12, 22f);
                    r.ThrA = 0.9f; r.ThrB = 0.35f;
                    r.Edge = 0.30f; r.Thick = 0.70f;
                    r.Dark1 = 0.12f; r.Dark2 = 0.08f;
                    r.Op1 = 0.8f; r.Op2 = 0.6f;
                    r.L2Base = 0.1f; r.L2Gain = 0.8f;
                    break;
                case (int)CloudStyle.CumulusDeck: // large single cumulus deck
                    r.F1 = BuildField(51, 2, 2, 4, 4, 10f);
                    r.F2 = null;
                    // A negative ThrB drops the threshold below the field's minimum of 0 well
                    // before full amount.
                    r.ThrA = 0.65f; r.ThrB = -0.15f;
                    r.Edge = 0.35f; r.Thick = 0.80f;
                    r.Dark1 = 0.55f;
                    break;
                case (int)CloudStyle.Wall: // heavy dense and dark... wall cumulus
                    r.F1 = BuildField(61, 4, 4, 7, 7, 40f);
                    r.F2 = BuildField(63, 3, 3, 6, 6, 30f);
                    r.ThrA = 0.65f; r.ThrB = -0.20f;
                    r.Edge = 0.22f; r.Thick = 0.70f;
                    r.Dark1 = 0.60f; r.Dark2 = 0.40f;
                    r.Op2 = 0.6f;
                    break;
                default:    // original storm deck
                    r.F1 = BuildField(11, 3, 3, 8, 8, 26f);
                    r.F2 = BuildField(23, 2, 6, 3, 9, 30f);
                    break;
            }
            U.Log("Cloud style " + style + " generated in " +
                  ((Time.realtimeSinceStartup - t) * 1000f).ToString("0") + " ms.");
            return r;
        }

        private static Recipe GetRecipe(int style)
        {
            // Out of range styles are clamped to the first or last slot instead of throwing.
            if (style < 0) style = 0;
            if (style >= _recipes.Length) style = _recipes.Length - 1;
            // Generated on the calling thread the first time a style is used,
            // then cached.
            var rc = _recipes[style];
            if (rc == null)
            {
                rc = MakeRecipe(style);
                _recipes[style] = rc;
            }
            return rc;
        }

        // Threshold one field into its layer texture for the given amount.
        private static void RebuildLayer(float[] field, Il2CppStructArray<Color32> px, Texture2D tex,
            float amt, Recipe rc, float soft, float darkness)
        {
            // Piecewise threshold: amount 0 gives ThrA, 0.85 gives ThrB, and 1 gives -0.3. With
            // the defaults, amount 0.5 gives lerp(0.95, 0.20, 0.588) ≈ 0.51, and amount 0.925
            // gives lerp(0.20, -0.3, 0.5) = -0.05.
            float thresh = amt < 0.85f
                ? Mathf.Lerp(rc.ThrA, rc.ThrB, amt / 0.85f)
                : Mathf.Lerp(rc.ThrB, -0.3f, (amt - 0.85f) / 0.15f);
            // Softness widens or narrows both ramps together.
            float edgeW = rc.Edge * soft;
            float thick = rc.Thick * soft;
            int n = CloudRes * CloudRes;
            for (int i = 0; i < n; i++)
            {
                float v = field[i];
                float alpha = U.Sm(thresh, thresh + edgeW, v);
                float dens = U.Sm(thresh, thresh + thick, v);
                // Density darkens the grey. With Dark1 0.42 at full density, 255 * 0.58 rounds to
                // 148.
                byte bg = (byte)Mathf.Clamp(
                    Mathf.RoundToInt(255f * (1f - darkness * dens)), 0, 255);
                px[i] = new Color32(bg, bg, bg,
                    (byte)Mathf.Clamp(Mathf.RoundToInt(alpha * 255f), 0, 255));
            }
            // The whole buffer is uploaded each time, so this is the costly step that the
            // throttling in Paint protects.
            tex.SetPixels32(px);
            tex.Apply(false, false); // no mipmaps, keep readable
        }

        private static void RebuildClouds(Recipe rc, float amt, float soft)
        {
            // The high layer's amount is derived from the low one. With the defaults, amount 0.5
            // gives 0.05 + 0.5 * 0.75 = 0.425.
            RebuildLayer(rc.F1, _cloudPx, _cloudTex, amt, rc, soft, rc.Dark1);
            if (rc.F2 != null)
                RebuildLayer(rc.F2, _cloudPx2, _cloudTex2,
                             Mathf.Clamp01(rc.L2Base + amt * rc.L2Gain), rc, soft, rc.Dark2);
        }

        // ------------------------------------------------------------------
        // per frame
        // ------------------------------------------------------------------

        // Hides the sky, e.g. while the mod is switched off.
        public static void Hide()
        {
            // Does nothing unless the sky was built and is showing.
            if (_built && _visible && _root != null) { _root.SetActive(false); _visible = false; }
        }

        public static void Update(SkyState s)
        {
            // Fails fast after a failed build, builds lazily on the first call, and zeroes
            // _nextPaint when re-shown so colours are refreshed on the same frame.
            if (_failed) return;
            if (!_built) Build();
            if (!_built) return;
            if (!_visible) { _root.SetActive(true); _visible = true; _nextPaint = 0f; }

            // Children use local positions within radius 1, so scaling the root by s.radius sizes
            // the whole sky at once.
            _root.transform.position = s.pos;
            _root.transform.localScale = Vector3.one * s.radius;

            // the star sphere turns about the celestial pole axis by the sky
            // hour (15 degrees per hour), after the overall yaw rotation
            _starT.localRotation =
                Quaternion.Euler(0f, s.rotation, 0f) *
                Quaternion.AngleAxis(s.skyHour * 15f, PoleAxis);

            // celestial sprites are on the dome
            const float celR = 0.95f;
            // Sprites sit at 0.95 of the radius, inside the dome surface, and their sizes are in
            // units of that radius.
            PlaceQuad(_sunT, s.sunDir, celR, 0.474f);
            PlaceQuad(_moonT, s.moonDir, celR, 0.30f);

            // Scrolling runs every frame, not on the paint throttle. For example, windX 0.01 at dt
            // 0.02 moves the offset by 0.0002.
            _scrollX = Mathf.Repeat(_scrollX + s.windX * s.dt, 1f);
            _scrollY = Mathf.Repeat(_scrollY + s.windZ * s.dt, 1f);
            _cloudMat.mainTextureOffset = new Vector2(_scrollX, _scrollY);
            // The high layer moves at 0.55 of the wind speed for parallax, with its own offsets so
            // it does not jump when the low layer's offsets wrap, and the 0.3 shift keeps the two
            // layers from starting aligned.
            _scrollX2 = Mathf.Repeat(_scrollX2 + s.windX * 0.55f * s.dt, 1f);
            _scrollY2 = Mathf.Repeat(_scrollY2 + s.windZ * 0.55f * s.dt, 1f);
            _cloudMat2.mainTextureOffset = new Vector2(Mathf.Repeat(_scrollX2 + 0.3f, 1f), _scrollY2);

            float now = Time.realtimeSinceStartup;
            if (now >= _nextPaint)
            {
                // The next time is set before painting, so painting runs at most 20 times per
                // second regardless of frame rate.
                _nextPaint = now + 0.05f;
                Paint(s, now);
            }
        }

        private static void PlaceQuad(Transform t, Vector3 dir, float radius, float size)
        {
            t.localPosition = dir * radius;
            // The quad faces back toward the dome centre, where the camera is.
            t.localRotation = Quaternion.LookRotation(-dir);
            t.localScale = new Vector3(size, size, 1f);
        }

        private static void FillQuad(Il2CppStructArray<Color32> arr, Mesh m, Color32 c)
        {
            // Only the four quad vertices are written before the array is assigned back to the
            // mesh.
            for (int i = 0; i < 4; i++) arr[i] = c;
            m.colors32 = arr;
        }

        private static void Paint(SkyState s, float now)
        {
            // When the linear flag is set, colours pass through GToL before the skyMul and comp
            // multiply.
            bool lin = U.IsLinear;
            float m = s.skyMul;
            var comp = s.comp;

            // sky dome: gradient, then additive glows and flash
            for (int i = 0; i < _domeDirs.Length; i++)
            {
                var d = _domeDirs[i];
                float up = d.y;
                Vector3 col;
                if (up >= 0f)
                {
                    // The 0.45 power pulls the zenith colour down toward the horizon. For example,
                    // up 0.25 already gives t 0.536.
                    float t = Mathf.Pow(up, 0.45f);
                    col = Vector3.Lerp(s.hor, s.zen, t);
                }
                else
                {
                    col = Vector3.Lerp(s.hor, s.gnd, U.Sm(0f, 0.4f, -up));
                }
                if (s.sunGlow > 0.001f)
                {
                    // The glow narrows with the power: 30 degrees off the sun gives 0.866^6 ≈
                    // 0.42, and the moon's power 10 gives 0.24.
                    float g = Vector3.Dot(d, s.sunDir);
                    if (g > 0f) col += s.glowCol * (Mathf.Pow(g, 6f) * s.sunGlow);
                }
                if (s.moonGlow > 0.001f)
                {
                    float g = Vector3.Dot(d, s.moonDir);
                    if (g > 0f) col += s.moonGlowCol * (Mathf.Pow(g, 10f) * s.moonGlow);
                }
                // the whole sky picks up a pale haze when there is fog
                if (s.fogAmt > 0.01f)
                {
                    // strongest at the horizon; the fogged band reaches higher
                    // toward the zenith as the fog thickens, and heavy fog
                    // tints the whole sky
                    float fa = U.C01(s.fogAmt * 1.3f
                        * (1f - U.Sm(-0.05f, 0.25f + 0.6f * s.fogAmt, up))
                        + s.fogAmt * s.fogAmt * 0.35f);
                    col = Vector3.Lerp(col, s.fogCol, fa);
                }
                if (s.flash > 0.01f)
                {
                    // The flash is weighted 0.45 at and below the horizon, rising to 1 at the
                    // zenith.
                    col += s.flashCol *
                           (s.flash * (0.45f + 0.55f * Mathf.Max(0f, up)));
                }
                // Order matters: gradient, glows, fog and flash are combined first, then
                // converted, multiplied by skyMul and comp, and normalised.
                if (lin) col = U.GToL(col);
                col = U.Mul(col * m, comp);
                col = U.NormC(col);
                _domeCol[i] = U.C32(col, s.alpha);
            }
            _domeMesh.colors32 = _domeCol;

            // stars
            float starA = s.alpha * s.starAlpha;
            // Below 0.004 combined alpha the star renderer is disabled and its vertex writes are
            // skipped.
            bool starOn = starA > 0.004f;
            _starMR.enabled = starOn;
            if (starOn)
            {
                for (int i = 0; i < _starDirs.Length; i++)
                {
                    // Each star vertex fades by its mesh local height.
                    float visible = starA *
                        U.Sm(-0.02f, 0.14f, _starDirs[i].y);
                    _starCol[i] =
                        U.C32(Vector3.one, visible);
                }
                _starMesh.colors32 = _starCol;
            }

            // sun disc
            float sunA = s.sunAlpha * s.alpha;
            _sunMR.enabled = sunA > 0.004f;
            if (_sunMR.enabled)
            {
                // The sun colour comes from s.sunCol, while the moon uses a fixed pale blue white.
                FillQuad(_sunColArr, _sunMesh,
                    U.C32(U.ToLin(s.sunCol), sunA));
            }

            // moon disc
            float moonA = s.moonAlpha * s.alpha;
            _moonMR.enabled = moonA > 0.004f;
            if (_moonMR.enabled)
            {
                FillQuad(_moonColArr, _moonMesh,
                    U.C32(U.ToLin(new Vector3(0.9f, 0.93f, 1f)), moonA));
            }

            // clouds
            bool cloudsOn = s.cloudAmt > 0.03f && s.alpha > 0.004f;
            // The recipe is fetched only when clouds are on, so rc is null otherwise and is only
            // used inside the cloudsOn branch. The high layer also needs a second field, cloudHigh
            // above 0.02 and amount above 0.1.
            var rc = cloudsOn ? GetRecipe(s.cloudStyle) : null;
            bool highOn = cloudsOn && rc.F2 != null &&
                          s.cloudHigh > 0.02f && s.cloudAmt > 0.1f;
            _cloudMR.enabled = cloudsOn;
            _cloudMR2.enabled = highOn;
            if (cloudsOn)
            {
                // uv tiling from size
                float scale = 1f / Mathf.Max(0.2f, s.cloudSize);
                // Uvs are rewritten only when the scale moves by more than 0.004, and always from
                // the base copies.
                if (Mathf.Abs(scale - _builtScale) > 0.004f)
                {
                    for (int i = 0; i < _baseUv1.Length; i++)
                    {
                        _uv1[i] = _baseUv1[i] * scale;
                        _uv2[i] = _baseUv2[i] * scale;
                    }
                    _cloudMesh.uv = _uv1;
                    _cloudMesh2.uv = _uv2;
                    _builtScale = scale;
                }
                // amount is selected by the threshold. Quantised so texture
                // work stays rare.
                float amt = Mathf.Round(s.cloudAmt * 40f) / 40f;
                // softness is quantised to tenths
                float soft = Mathf.Round(s.cloudSoft * 10f) / 10f;
                if (Mathf.Abs(amt - _builtCloud) > 0.001f || s.cloudStyle != _builtStyle || Mathf.Abs(soft - _builtSoft) > 0.001f)
                {
                    // A change seen during the throttle window stays pending, because the _built
                    // values are unchanged, and it is rebuilt on a later paint.
                    if (now >= _nextCloudBuild)
                    {
                        RebuildClouds(rc, amt, soft);
                        _builtCloud = amt; _builtStyle = s.cloudStyle; _builtSoft = soft;
                        _nextCloudBuild = now + 0.12f;
                    }
                }
                var cc = s.cloudCol;
                if (s.flash > 0.01f) cc += s.flashCol * (s.flash * 0.8f);
                if (lin) cc = U.GToL(cc);
                cc = U.NormC(U.Mul(cc * m, comp));
                // The high layer is 12 percent brighter, then normalised.
                var cc2 = U.NormC(cc * 1.12f); // sun lit top deck, NOT whiteout
                float amp = s.cloudOpacity * s.alpha * rc.Op1;
                // cloudHigh is doubled, so cloudHigh 0.5 gives the high layer its full recipe
                // opacity.
                float amp2 = s.cloudOpacity * s.alpha * rc.Op2 * (s.cloudHigh * 2f);
                for (int i = 0; i < _cloudDirs.Length; i++)
				{
					_cloudColArr[i] = U.C32(cc, amp * _cloudFade[i]);
					_cloudColArr2[i] = U.C32(cc2, amp2 * _cloudFade[i]);
				}
                _cloudMesh.colors32 = _cloudColArr;
                // High layer colours are only uploaded while that layer is enabled.
                if (highOn) _cloudMesh2.colors32 = _cloudColArr2;
            }
        }
    }
}
