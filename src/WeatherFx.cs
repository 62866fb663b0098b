using System;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace WeatherControl
{
    /// <summary>
    /// Rain, snow, lightning and weather sounds around the head camera. Like the sky, everything
    /// hangs off one root that survives scene loads and is built on first use: two pooled Swarms
    /// for the particles and three sounds whose noise clips are made in code. No per frame
    /// allocation.
    /// </summary>
    internal static class WeatherFx
    {
        private const int RainN = 1500, SnowN = 900;
        // Particles live in a box around the camera, Half metres to each side and from Below
        // under the head to Above over it.
        private const float Half = 12f, Below = 4f, Above = 12f;
        private const int Rate = 22050;

        private static GameObject _root;
        private static bool _built, _failed;
        private static Swarm _rain, _snow;
        private static int _rainTint, _snowTint;
        private static AudioSource _rainSrc, _windSrc, _thunderSrc;
        private static float _t, _nextStrike, _rumbleAt = -1f, _rumbleVol;
        private static readonly Rng _rng = new Rng(9001);

        /// <summary>The lightning flash, 0..1. Env scales it by the blend weight.</summary>
        public static float Flash { get; private set; }

        private static void Build()
        {
            // Like the sky, a failed build is not retried.
            if (_built || _failed) return;
            try
            {
                _root = new GameObject("WC_Weather");
                _root.layer = 2;
                UnityEngine.Object.DontDestroyOnLoad(_root);
                var clear = new Color32(255, 255, 255, 0);
                // A thin 4x32 blob reads as a streak, a round 16x16 one as a flake. Both draw after
                // the sky (2600..2604).
                _rain = new Swarm(_root.transform, "WC_Rain", RainN, MakeBlobTex(4, 32), 3001, 17, clear);
                _snow = new Swarm(_root.transform, "WC_Snow", SnowN, MakeBlobTex(16, 16), 3002, 29, clear);
                // Rain is bright hiss, wind a deep roar and thunder a decaying rumble: the same
                // noise, low-passed harder for the deeper sounds.
                _rainSrc = MakeSource(MakeClip("WC_RainLoop", 2f, 0.5f, 0f, 3), true);
                _windSrc = MakeSource(MakeClip("WC_WindLoop", 4f, 0.015f, 0f, 5), true);
                _thunderSrc = MakeSource(MakeClip("WC_Thunder", 5f, 0.008f, 0.9f, 7), false);
                _built = true;
                U.Log("Weather built.");
            }
            catch (Exception e)
            {
                _failed = true;
                U.Err("Weather build failed: " + e);
            }
        }

        // A soft elliptical blob filling a w x h texture.
        private static Texture2D MakeBlobTex(int w, int h)
        {
            var px = new Il2CppStructArray<Color32>(w * h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float dx = (x + 0.5f) / w * 2f - 1f, dy = (y + 0.5f) / h * 2f - 1f;
                    float a = 1f - U.Sm(0.2f, 1f, Mathf.Sqrt(dx * dx + dy * dy));
                    px[y * w + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            return U.MakeTex(w, h, px, TextureWrapMode.Clamp);
        }

        // Mono white noise through a one-pole low-pass (smaller smooth is deeper), fading by
        // exp(-decay * t) and scaled to a peak of 0.9.
        private static AudioClip MakeClip(string name, float seconds, float smooth, float decay, int seed)
        {
            int n = (int)(seconds * Rate);
            var data = new Il2CppStructArray<float>(n);
            var rng = new Rng(seed);
            float y = 0f, peak = 0.0001f;
            for (int i = 0; i < n; i++)
            {
                y += (rng.Next() * 2f - 1f - y) * smooth;
                data[i] = y * Mathf.Exp(-decay * i / Rate);
                peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            }
            for (int i = 0; i < n; i++) data[i] = data[i] * (0.9f / peak);
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static AudioSource MakeSource(AudioClip clip, bool loop)
        {
            var s = _root.AddComponent<AudioSource>();
            s.clip = clip; s.loop = loop; s.volume = 0f;
            return s;
        }

        // Hides the particles and silences everything, e.g. while the mod is switched off.
        public static void Hide()
        {
            Flash = 0f; _rumbleAt = -1f; _nextStrike = 0f;
            if (!_built) return;
            _rain.Show(false); _snow.Show(false);
            _rainSrc.Stop(); _windSrc.Stop(); _thunderSrc.Stop();
        }

        public static void Tick(Look look, Transform cam, Vector3 render, float weight, float wIn, float dt, Vector3 windDir)
        {
            if (_failed) return;
            if (!_built) Build();
            if (!_built) return;
            _t += dt;
            Vector3 c = cam.position;
            Vector3 right = cam.rotation * Vector3.right, up = cam.rotation * Vector3.up;

            // Rain falls at 9 m/s and leans downwind by up to 8 m/s, streaking 0.05 s of its path.
            // The streaks take the rendered fog colour, lifted toward white.
            Vector3 rv = windDir * (8f * look.wind) + Vector3.down * 9f;
            Tint(_rain, U.C32(U.ToLin(Vector3.Lerp(render, Vector3.one, 0.3f)), 0.45f), ref _rainTint);
            int n = Count(_rain, look.rain * weight * wIn, c);
            for (int i = 0; i < n; i++)
            {
                var p = Recycle(_rain, _rain.P[i] + rv * dt, c);
                _rain.P[i] = p;
                Vector3 top = p - rv * 0.05f, side = right * 0.012f;
                _rain.Quad(i, p - side, p + side, top + side, top - side);
            }
            Finish(_rain, n, c);

            // Snow falls at 0.6..1.4 m/s, drifts downwind by up to 3 m/s and sways sideways on a
            // rhythm of its own per flake (A and B).
            Tint(_snow, U.C32(U.ToLin(Vector3.Lerp(render, Vector3.one, 0.8f)), 0.9f), ref _snowTint);
            n = Count(_snow, look.snow * weight * wIn, c);
            for (int i = 0; i < n; i++)
            {
                Vector3 v = windDir * (3f * look.wind) + Vector3.down * (0.6f + 0.8f * _snow.A[i]);
                var p = Recycle(_snow, _snow.P[i] + v * dt, c);
                _snow.P[i] = p;
                var q = p + right * (0.35f * Mathf.Sin(_t * (0.8f + _snow.A[i]) + _snow.B[i] * 6.2832f));
                float sz = 0.02f + 0.03f * _snow.B[i];
                Vector3 r = right * sz, u = up * sz;
                _snow.Quad(i, q - r - u, q + r - u, q + r + u, q - r + u);
            }
            Finish(_snow, n, c);

            Lightning(look.thunder, dt);

            // Sound volumes follow the weather, the fade weight and the menu's volume. Weather
            // sounds off silences everything.
            float vol = Params.Bool(P.Sounds) ? Params.Get(P.SoundVolume) * weight : 0f;
            Loop(_rainSrc, look.rain * vol);
            Loop(_windSrc, look.wind * vol);
            if (_rumbleAt >= 0f && _t >= _rumbleAt)
            {
                _rumbleAt = -1f;
                _thunderSrc.volume = U.C01(_rumbleVol * vol);
                if (_thunderSrc.volume > 0.001f) _thunderSrc.Play();
            }
            if (vol <= 0.001f && _thunderSrc.isPlaying) _thunderSrc.Stop();
        }

        // Rewrites the vertex colours only when the packed tint changes.
        private static void Tint(Swarm s, Color32 c, ref int key)
        {
            int k = c.r | c.g << 8 | c.b << 16 | c.a << 24;
            if (k == key) return;
            key = k;
            for (int i = 0; i < s.Cols.Length; i++) s.Cols[i] = c;
            s.CommitColors();
        }

        // How many of the pool to draw for an amount of 0..1. The first time any are drawn the
        // whole pool is scattered through the box.
        private static int Count(Swarm s, float amount, Vector3 c)
        {
            int n = (int)(s.N * U.C01(amount));
            if (n > 0 && s.Fresh)
            {
                s.Fresh = false;
                for (int i = 0; i < s.N; i++)
                    s.P[i] = c + new Vector3((s.R.Next() * 2f - 1f) * Half, s.R.Next() * (Below + Above) - Below, (s.R.Next() * 2f - 1f) * Half);
            }
            return n;
        }

        // Keeps a particle in the box as it falls and the camera moves: one that leaves through
        // the top or bottom comes back at the other end at a new random spot, and one that leaves
        // a side wraps to the opposite side.
        private static Vector3 Recycle(Swarm s, Vector3 p, Vector3 c)
        {
            float y = p.y - (c.y - Below);
            if (y < 0f || y > Below + Above)
            {
                p.y = c.y - Below + Mathf.Repeat(y, Below + Above);
                p.x = c.x + (s.R.Next() * 2f - 1f) * Half;
                p.z = c.z + (s.R.Next() * 2f - 1f) * Half;
            }
            p.x = c.x + Mathf.Repeat(p.x - c.x + Half, 2f * Half) - Half;
            p.z = c.z + Mathf.Repeat(p.z - c.z + Half, 2f * Half) - Half;
            return p;
        }

        // Collapses the slots past n, uploads the batch and shows it only when something is drawn.
        private static void Finish(Swarm s, int n, Vector3 c)
        {
            s.Show(n > 0);
            if (n == 0) return;
            for (int i = n; i < s.N; i++) s.Degenerate(i, c);
            s.Commit(c, 2f * (Above + 1f));
        }

        private static void Lightning(float thunder, float dt)
        {
            // A flash fades out within 0.3 s.
            Flash = Mathf.Max(0f, Flash - dt * 3.5f);
            if (thunder <= 0.01f) { _nextStrike = 0f; return; }
            // The first strike comes within one gap of the storm starting.
            if (_nextStrike <= 0f) { _nextStrike = _t + Gap(thunder) * _rng.Next(); return; }
            if (_t < _nextStrike) return;
            _nextStrike = _t + Gap(thunder);
            Flash = thunder * (0.6f + 0.4f * _rng.Next());
            // Thunder follows its flash by the time sound takes to come from 0.1 to 1 km away.
            _rumbleAt = _t + 0.3f + 2.7f * _rng.Next();
            _rumbleVol = Flash;
        }

        // Strikes come about every 20 s at thunder 0 down to every 4 s at 1, each gap varied from
        // 0.4 to 1.6 times.
        private static float Gap(float thunder) => Mathf.Lerp(20f, 4f, thunder) * (0.4f + 1.2f * _rng.Next());

        private static void Loop(AudioSource s, float v)
        {
            s.volume = U.C01(v);
            if (s.volume > 0.001f) { if (!s.isPlaying) s.Play(); }
            else if (s.isPlaying) s.Stop();
        }
    }
}
