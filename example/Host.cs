// The loader's and the game's part for WeatherControl, which the game itself can't play here: loads
// the mod as MelonLoader does, makes a level, runs frames, drives the BoneMenu as a player picks its
// elements, and tells what a player would see.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

public static class Host
{
    /// <summary>
    /// One frame at 72 frames a second; Wait turns seconds into a whole count of these.
    /// </summary>
    public const float Step = 1f / 72f;

    /// <summary>
    /// Created by Load; Wait calls its OnLateUpdate, so Load must run before the first Wait.
    /// </summary>
    private static MelonMod _mod;
    /// <summary>
    /// Every object made through Add for the current level, the roof included; UnloadLevel destroys
    /// just these.
    /// </summary>
    private static readonly List<GameObject> _level = new List<GameObject>();
    /// <summary>
    /// Levels loaded so far; taken modulo the Levels table, successive loads alternate Sun, Moon,
    /// Sun.
    /// </summary>
    private static int _levels;
    private static GameObject _roof;

    public static Camera Camera { get; private set; }
    public static Light Sun { get; private set; }

    // Each level's own lighting; loaded levels take these in turn.
    private static readonly (string sun, Color sunCol, float sunInt, float sunX, float sunY, AmbientMode amb, Color sky, Color eq, Color gnd, bool fog, Color fogCol, float fogDen, Vector3 head)[] Levels =
    {
        ("Sun", new Color(1f, 0.95f, 0.85f), 1.3f, 50f, -30f, AmbientMode.Flat, new Color(0.5f, 0.55f, 0.6f), new Color(0.4f, 0.4f, 0.4f), new Color(0.2f, 0.18f, 0.15f), false, new Color(0.5f, 0.5f, 0.5f), 0.01f, new Vector3(0f, 1.7f, 0f)),
        ("Moon", new Color(0.6f, 0.7f, 1f), 0.4f, 25f, 140f, AmbientMode.Skybox, new Color(0.1f, 0.12f, 0.2f), new Color(0.08f, 0.08f, 0.1f), new Color(0.05f, 0.05f, 0.05f), true, new Color(0.2f, 0.22f, 0.3f), 0.02f, new Vector3(40f, 3.2f, -12f)),
    };

    /// <summary>Finds the mod through its assembly's MelonInfo, creates it and initialises it.</summary>
    public static void Load()
    {
        // Without a MelonInfo attribute on the WeatherControl assembly, info is null and the next
        // line throws; SystemType is created with its parameterless constructor.
        var info = Assembly.Load(new AssemblyName("WeatherControl")).GetCustomAttribute<MelonInfoAttribute>();
        _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        _mod.OnInitializeMelon();
    }

    private static GameObject Add(string name)
    {
        var go = new GameObject(name);
        _level.Add(go);
        return go;
    }

    /// <summary>Makes the next level: a player rig holding the "Headset" camera, a directional sun and the level's ambient and fog.</summary>
    public static void LoadLevel()
    {
        // The first load picks entry 0, the second 1, and the third 2 % 2 = 0, which is the Sun
        // lighting again.
        var l = Levels[_levels++ % Levels.Length];
        var rig = Add("PlayerRig");
        Player.RigManager = rig.AddComponent<RigManager>();
        var head = Add("Headset");
        head.transform.SetParent(rig.transform, false);
        head.transform.position = l.head;
        Camera = head.AddComponent<Camera>();
        head.AddComponent<UniversalAdditionalCameraData>().renderPostProcessing = false;
        var sun = Add(l.sun);
        // Pitch tilts the light's forward axis down, so the Sun level's 50 shows as an elevation
        // of 50 deg in Show; the yaw leaves the elevation unchanged.
        sun.transform.rotation = Quaternion.Euler(l.sunX, l.sunY, 0f);
        Sun = sun.AddComponent<Light>();
        Sun.type = LightType.Directional; Sun.color = l.sunCol; Sun.intensity = l.sunInt;
        RenderSettings.sun = Sun;
        RenderSettings.ambientMode = l.amb;
        RenderSettings.ambientSkyColor = l.sky; RenderSettings.ambientEquatorColor = l.eq; RenderSettings.ambientGroundColor = l.gnd;
        RenderSettings.fog = l.fog; RenderSettings.fogMode = FogMode.Exponential;
        RenderSettings.fogColor = l.fogCol; RenderSettings.fogDensity = l.fogDen;
        // Raised last, so a handler finds the rig, camera, sun and render settings already in
        // place.
        Hooking.OnLevelLoaded?.Invoke(new LevelInfo());
    }

    public static void UnloadLevel()
    {
        // Raised before anything is destroyed, so handlers still see the level.
        Hooking.OnLevelUnloaded?.Invoke();
        // Only objects made through Add are destroyed; whatever the mod created itself stays.
        foreach (var go in _level) Object.Destroy(go);
        _level.Clear();
        Player.RigManager = null; RenderSettings.sun = null;
    }

    /// <summary>Runs frames at a fixed step for the given seconds.</summary>
    public static void Wait(float seconds)
    {
        // Rounds to whole frames: Wait(0.5) runs 36, and anything under half a step runs none.
        for (int i = Mathf.RoundToInt(seconds / Step); i > 0; i--)
        {
            // Time moves before the mod's update, so its timers and AudioSource.isPlaying see one
            // step pass per frame.
            Time.unscaledDeltaTime = Step;
            Time.realtimeSinceStartup += Step;
            _mod.OnLateUpdate();
        }
    }

    /// <summary>Puts a box collider 3 m over the player's head, or takes it away.</summary>
    public static void Roof(bool on)
    {
        // A repeated Roof(true) or Roof(false) changes nothing; the roof sits where the camera was
        // at the call and doesn't follow it.
        if (on && _roof == null)
        {
            _roof = Add("Roof");
            _roof.transform.position = Camera.transform.position + Vector3.up * 3f;
            _roof.AddComponent<BoxCollider>().size = new Vector3(8f, 0.3f, 8f);
        }
        else if (!on && _roof != null) { Object.Destroy(_roof); _roof = null; }
    }

    /// <summary>A menu page or element by element names joined with '/', from the root page.</summary>
    public static object Find(string path)
    {
        // An empty path, or one of only slashes, returns the root page.
        object at = Page.Root;
        for (string rest = path.Trim('/'); rest.Length > 0; )
        {
            // A name may hold '/' itself ("Hide rain/snow indoors"), so the longest name that starts the rest is taken.
            var e = (at as Page)?.Elements.Where(x => rest == x.ElementName || rest.StartsWith(x.ElementName + "/"))
                .OrderByDescending(x => x.ElementName.Length).FirstOrDefault();
            // Also thrown when the path goes on past an element that isn't a page, since at is
            // then no Page.
            if (e == null) throw new ArgumentException("no menu element '" + path + "'");
            // A link stands for its page: "A/B" moves through link A, then finds B in A's page.
            at = e is PageLinkElement link ? link.LinkedPage : e;
            rest = rest.Substring(e.ElementName.Length).TrimStart('/');
        }
        return at;
    }

    /// <summary>
    /// One line per element in menu order: links end in '/', functions are bracketed, values read
    /// "name = value", floats with at most three decimals (1.23456 gives 1.235), bools lower case,
    /// strings quoted.
    /// </summary>
    public static string Menu(string path)
    {
        if (Find(path) is not Page page) throw new ArgumentException("'" + path + "' is not a page");
        return string.Join("\n", page.Elements.Select(e => e switch
        {
            PageLinkElement => e.ElementName + "/",
            FunctionElement => "[" + e.ElementName + "]",
            FloatElement f => f.ElementName + " = " + f.Value.ToString("0.###", CultureInfo.InvariantCulture),
            BoolElement b => b.ElementName + " = " + b.Value.ToString().ToLowerInvariant(),
            EnumElement en => en.ElementName + " = " + en.Value,
            StringElement s => s.ElementName + " = \"" + s.Value + "\"",
            _ => e.ElementName
        }));
    }

    public static void Press(string path)
    {
        if (Find(path) is not FunctionElement f) throw new ArgumentException("'" + path + "' is not a function");
        f.OnElementSelected();
    }

    /// <summary>
    /// Assigning Value runs the element's callback; floats take '.' whatever the culture, bools
    /// "true" or "false" in any case, enums a member name of the current value's type, case
    /// ignored.
    /// </summary>
    public static void Set(string path, string value)
    {
        switch (Find(path))
        {
            case FloatElement f: f.Value = float.Parse(value, CultureInfo.InvariantCulture); break;
            case BoolElement b: b.Value = bool.Parse(value); break;
            case EnumElement e:
                if (!Enum.TryParse(e.Value.GetType(), value, true, out var v)) throw new ArgumentException("no value '" + value + "' in " + e.ElementName);
                e.Value = (Enum)v; break;
            case StringElement s: s.Value = value; break;
            default: throw new ArgumentException("'" + path + "' has no value to set");
        }
    }

    /// <summary>Each drawn renderer's name with how many of its quads (6 indices each) have an area.</summary>
    public static Dictionary<string, int> Drawn()
    {
        // Keyed by renderer name, so a later renderer of the same name overwrites the earlier
        // count.
        var d = new Dictionary<string, int>();
        foreach (var r in Object.FindObjectsOfType<MeshRenderer>().Where(r => r.enabled))
        {
            var m = r.GetComponent<MeshFilter>().sharedMesh;
            var v = m.vertices; var t = m.triangles;
            int n = 0;
            // A quad counts when either of its two triangles has area, so one collapsed to a point
            // or a line doesn't; fewer than six trailing indices are ignored.
            for (int q = 0; q + 5 < t.Length; q += 6)
                if (Area(v[t[q]], v[t[q + 1]], v[t[q + 2]]) || Area(v[t[q + 3]], v[t[q + 4]], v[t[q + 5]])) n++;
            d[r.name] = n;
        }
        return d;
    }

    /// <summary>
    /// The cross product's length is twice the triangle's area.
    /// </summary>
    private static bool Area(Vector3 a, Vector3 b, Vector3 c) => Vector3.Cross(b - a, c - a).magnitude > 1e-9f;

    /// <summary>Each playing sound's clip name with its volume.</summary>
    public static Dictionary<string, float> Sounds() =>
        Object.FindObjectsOfType<AudioSource>().Where(s => s.enabled && s.isPlaying).ToDictionary(s => s.clip.name, s => s.volume);

    /// <summary>The dome's colours at its zenith and at the horizon.</summary>
    public static (Color32 zenith, Color32 horizon) Sky()
    {
        // Throws without a WC_Dome; Show calls this only once Drawn has found it.
        var m = Object.FindObjectsOfType<MeshFilter>().First(f => f.name == "WC_Dome").sharedMesh;
        int top = 0, hor = 0;
        for (int i = 0; i < m.vertices.Length; i++)
        {
            // The zenith is the highest vertex and the horizon the one with height nearest zero;
            // ties keep the earlier index.
            if (m.vertices[i].y > m.vertices[top].y) top = i;
            if (Mathf.Abs(m.vertices[i].y) < Mathf.Abs(m.vertices[hor].y)) hor = i;
        }
        return (m.colors32[top], m.colors32[hor]);
    }

    /// <summary>
    /// Grading and Bloom take the first component of their type in the first Volume's shared
    /// profile and throw without one; Volume is null when none exists, which Show checks first.
    /// </summary>
    public static ColorAdjustments Grading => Volume.sharedProfile.components.OfType<ColorAdjustments>().First();
    public static Bloom Bloom => Volume.sharedProfile.components.OfType<Bloom>().First();
    public static Volume Volume => Object.FindObjectsOfType<Volume>().FirstOrDefault();

    private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// An unset override is flagged, e.g. "20 (not overridden)" for a contrast of 20.
    /// </summary>
    private static string P<T>(VolumeParameter<T> p) => (p.value is float f ? F(f) : p.value.ToString()) + (p.overrideState ? "" : " (not overridden)");

    /// <summary>What a player would see, one line a part.</summary>
    public static string Show()
    {
        var s = new StringBuilder();
        s.AppendLine($"ambient: {RenderSettings.ambientMode}, sky {RenderSettings.ambientSkyColor}, equator {RenderSettings.ambientEquatorColor}, ground {RenderSettings.ambientGroundColor}");
        // Four decimals, so a density of 0.01 reads 0.0100.
        s.AppendLine($"fog: {(RenderSettings.fog ? "on" : "off")}, density {RenderSettings.fogDensity:0.0000}, colour {RenderSettings.fogColor}");
        // A directional light shines along its forward axis, so the reverse points at the sun and
        // the arcsine of its height is the elevation.
        var toSky = -(Sun.transform.rotation * Vector3.forward);
        s.AppendLine($"sun: elevation {F(Mathf.Asin(toSky.y) * Mathf.Rad2Deg)} deg, colour {Sun.color}, intensity {F(Sun.intensity)}");
        if (Volume != null)
            s.AppendLine($"post: volume {(Volume.enabled ? "on" : "off")}, weight {F(Volume.weight)}, exposure {P(Grading.postExposure)}, filter {P(Grading.colorFilter)}, " +
                         $"contrast {P(Grading.contrast)}, saturation {P(Grading.saturation)}, bloom {P(Bloom.intensity)}");
        s.AppendLine($"camera post-processing: {(Camera.GetComponent<UniversalAdditionalCameraData>().renderPostProcessing ? "on" : "off")}");
        var drawn = Drawn();
        if (drawn.ContainsKey("WC_Dome")) { var sky = Sky(); s.AppendLine($"sky dome: zenith {sky.zenith}, horizon {sky.horizon}"); }
        s.AppendLine("drawn: " + string.Join(", ", drawn.Select(d => d.Key + " " + d.Value + " quads")));
        s.Append("sounds: " + string.Join(", ", Sounds().Select(d => d.Key + " " + F(d.Value))));
        return s.ToString();
    }
}
