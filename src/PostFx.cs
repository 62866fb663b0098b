/*
 * Drives color grading and bloom through one global URP Volume that Ensure creates lazily on first
 * use from Bind or Apply. Bind makes a camera render post-processing and moves the volume onto a
 * layer that the camera's volume mask includes. Apply sets the volume weight and writes exposure,
 * color filter, contrast, saturation and bloom into the profile's two components. Each write looks
 * up the component parameter by reflection, caches it, and sets its value and overrideState;
 * failures are logged once and otherwise ignored. If creation fails once, every later call returns
 * without doing anything.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace WeatherControl
{
    // Color filter / exposure / contrast / saturation / bloom through a global Volume. If the volume can't be created,
    // this just does nothing. Profile parameters are looked up by name through reflection (cached) and set with value+overrideState,
    // which is what the Inspector does.
    internal static class PostFx
    {
        /// <summary>
        /// Keyed by "ComponentType.member"; null results are cached too, so a missing parameter is
        /// looked up only once.
        /// </summary>
        private static readonly Dictionary<string, PRef> _cache = new Dictionary<string, PRef>();
        /// <summary>
        /// Keys already warned about, so each problem is logged a single time.
        /// </summary>
        private static readonly HashSet<string> _warned = new HashSet<string>();
        /// <summary>
        /// Public and non-public instance members, inherited ones included.
        /// </summary>
        private const BindingFlags BF = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

        private sealed class PRef
        {
            public object Param;
            public PropertyInfo Val;
            public PropertyInfo Ov;
        }

        private static GameObject _go;
        private static Volume _vol;
        private static VolumeProfile _prof;
        private static VolumeComponent _ca, _bloom; // ColorAdjustments, Bloom
        private static bool _failed;

        private static void Ensure()
        {
            // Runs at most one successful creation; after a failure nothing is retried.
            if (_vol != null || _failed) return;
            try
            {
                _go = new GameObject("WC_Volume");
                UnityEngine.Object.DontDestroyOnLoad(_go);
                _vol = _go.AddComponent<Volume>();
                _vol.isGlobal = true;
                // A high priority lets these overrides take precedence over global volumes with
                // lower priority.
                _vol.priority = 300;
                _vol.weight = 0; // starts switched off until Apply sets a weight.
                _prof = ScriptableObject.CreateInstance<VolumeProfile>();
                // Keeps the runtime-created profile from being unloaded as an unused asset, since
                // no scene asset references it.
                _prof.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // Passing false adds the component with every parameter's override switched off,
                // so nothing changes the image until Set turns one on.
                _ca = _prof.Add<ColorAdjustments>(false);
                _bloom = _prof.Add<Bloom>(false);
                _vol.sharedProfile = _prof;
                U.Log("Post-processing volume created.");
            }
            catch (Exception e)
            {
                // Latches the failure so Bind and Apply become no-ops.
                _failed = true;
                U.Err("Could not create post-processing volume: " + e);
            }
        }

        /// <summary>Called every time a camera is bound: makes sure that camera renders post-processing and puts the volume
        /// on a layer the camera's volume mask accepts.</summary>
        public static void Bind(Camera cam)
        {
            Ensure();
            if (_failed || cam == null) return;
            try
            {
                UniversalAdditionalCameraData ua = cam.GetComponent<UniversalAdditionalCameraData>();
                if (ua == null)
                {
                    U.Warn("Camera '" + cam.name + "' has no UniversalAdditionalCameraData - color grading may not apply.");
                    return;
                }
                // Kept only for the log line, to report whether post-processing had to be switched
                // on.
                bool wasOn = ua.renderPostProcessing;
                if (!wasOn)
                {
                    ua.renderPostProcessing = true;
                    U.Log("Post-processing was OFF on camera '" + cam.name + "' - turned it on.");
                }
                int mask = ua.volumeLayerMask.value;
                int lay = 0;
                // Bit 0 is layer 0, where the volume object sits by default; only when the mask
                // excludes it is another layer searched, e.g. mask 4 gives layer 2.
                if ((mask & 1) == 0)
                {
                    // volumes outside its mask do nothing at all -> pick the first layer the camera's volume mask accepts.
                    lay = -1;
                    for (int b = 0; b < 32; b++)
                        if ((mask & (1 << b)) != 0) { lay = b; break; }
                    // An empty mask matches no layer, so the volume falls back to layer 0.
                    if (lay < 0) lay = 0;
                }
                _go.layer = lay;
                U.Log("Volume bound to camera '" + cam.name + "' (post-processing=" + wasOn + ", volume layer=" + lay + ", mask=" + mask + ").");
            }
            catch (Exception e) { U.Warn("Bind camera failed: " + e.Message); }
        }

        /// <summary>Switches the color grading off.</summary>
        public static void Hide()
        {
            if (_vol == null) return;
            _vol.weight = 0;
            // Apply re-enables the volume on its next call with a weight above 0.001.
            _vol.enabled = false;
        }

        public static void Apply(float weight, float ev, Vector3 filter, float contrast, float sat, bool bloomOn, float bloom)
        {
            Ensure();
            if (_failed) return;
            // Switched off entirely while the weight is negligible.
            _vol.enabled = weight > 0.001f;
            // Weight is clamped to 0..1, so 1.4 blends at full strength.
            _vol.weight = Mathf.Clamp01(weight);
            // Filter channels are clamped to 0..1; contrast and saturation only override when not zero.
            Set(_ca, "postExposure", ev, true);
            // Alpha is fixed at 1, so only the RGB channels tint the image.
            Set(_ca, "colorFilter", new Color(Mathf.Clamp01(filter.x), Mathf.Clamp01(filter.y), Mathf.Clamp01(filter.z), 1f), true);
            // A contrast of 0.03 counts as zero, switching the override off instead of writing a
            // near-zero value.
            Set(_ca, "contrast", Mathf.Clamp(contrast, -100f, 100f), Mathf.Abs(contrast) > 0.05f);
            Set(_ca, "saturation", Mathf.Clamp(sat, -100f, 100f), Mathf.Abs(sat) > 0.05f);
            // Negative bloom is raised to 0; with bloomOn false only the override is cleared and
            // the intensity is left untouched.
            Set(_bloom, "intensity", Mathf.Max(0f, bloom), bloomOn);
        }

        private static PropertyInfo FindProp(Type t, string name)
        {
            PropertyInfo[] ps = t.GetProperties(BF);
            for (int i = 0; i < ps.Length; i++)
                if (ps[i].Name == name && ps[i].GetIndexParameters().Length == 0) return ps[i];
            return null;
        }

        private static PRef Get(VolumeComponent comp, string name)
        {
            // The key uses the type name only, so the cached parameter object is the one from the
            // first component of that type seen here.
            string k = comp.GetType().Name + "." + name;
            PRef r;
            if (_cache.TryGetValue(k, out r)) return r;
            r = null;
            try
            {
                Type t = comp.GetType();
                object param = null;
                PropertyInfo pp = FindProp(t, name);
                // The parameter is looked up as a property first, then as a field of the same
                // name.
                if (pp != null) param = pp.GetValue(comp, null);
                else
                {
                    FieldInfo f = t.GetField(name, BF);
                    if (f != null) param = f.GetValue(comp);
                }
                if (param != null)
                {
                    Type pt = param.GetType();
                    PropertyInfo vp = FindProp(pt, "value");
                    PropertyInfo ov = FindProp(pt, "overrideState");
                    // A parameter without a value property gives no entry; overrideState may be
                    // missing, and Set then only writes the value.
                    if (vp != null) r = new PRef { Param = param, Val = vp, Ov = ov };
                }
            }
            catch (Exception e) { U.Warn("Param lookup failed for " + k + ": " + e.Message); }
            if (r == null && _warned.Add(k)) U.Warn("Volume parameter not found: " + k);
            // Stores null as well, so later calls return it straight from the cache without
            // another lookup or warning.
            _cache[k] = r;
            return r;
        }

        /// <summary>Value when it's overridden; just override off when it isn't, so the profile's own value applies again.</summary>
        private static void Set(VolumeComponent comp, string name, object value, bool over)
        {
            if (comp == null) return;
            PRef pr = Get(comp, name);
            if (pr == null) return;
            try
            {
                if (over)
                {
                    // The value is written before the override flag is raised.
                    pr.Val.SetValue(pr.Param, value, null);
                    if (pr.Ov != null) pr.Ov.SetValue(pr.Param, true, null);
                }
                else if (pr.Ov != null)
                {
                    pr.Ov.SetValue(pr.Param, false, null);
                }
            }
            catch (Exception e)
            {
                // The trailing '!' keeps set failures apart from lookup failures in _warned, so
                // each kind is warned about once.
                string w = comp.GetType().Name + "." + name + "!";
                if (_warned.Add(w)) U.Warn("Could not set " + name + ": " + e.Message);
            }
        }
    }
}
