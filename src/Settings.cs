/*
 * Keeps the mod's parameters in MelonPreferences and builds the BoneMenu pages that edit them.
 * Init must run before everything else. It creates one float entry per Params.Defs item, clamps
 * the stored values into Params.V, adds six preset string entries and subscribes OnParamChanged to
 * Params.Changed. Menu callbacks call Params.Set; OnParamChanged writes the entry, schedules a
 * save and calls SyncElement, which pushes the value to every element with _suppress set so their
 * callbacks don't call Params.Set again. Tick must be called repeatedly: it runs the delayed save,
 * refreshes the Hour slider while AutoTime is on, and updates the clock label.
 */
using System;
using System.Collections.Generic;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace WeatherControl;

internal static class Settings
{
    /// <summary>
    /// Number of user preset slots; it sizes _slotEnt and _slotStatus and gives the entry names
    /// "Preset1" through "Preset6".
    /// </summary>
    private const int Slots = 6;

    private static MelonPreferences_Category? _cat;
    private static MelonPreferences_Entry<bool>? _enEntry;
    /// <summary>
    /// Indexed by (int)P in the same order as Params.Defs; null until Init runs.
    /// </summary>
    private static MelonPreferences_Entry<float>[]? _ent;
    private static MelonPreferences_Entry<string>[]? _slotEnt;
    /// <summary>
    /// _dirty means a save is pending; _suppress is true while code writes element values, so
    /// element callbacks ignore those writes.
    /// </summary>
    private static bool _dirty, _suppress;
    /// <summary>
    /// Realtime after which Tick performs the pending save.
    /// </summary>
    private static float _saveAt;

    public static bool Enabled = true;

    public static void Init()
    {
        _cat = MelonPreferences.CreateCategory("WeatherControl");
        _enEntry = _cat.CreateEntry("Enabled", true);
        Enabled = _enEntry.Value;

        int count = Params.Defs.Length;
        _ent = new MelonPreferences_Entry<float>[count];
        for (int i = 0; i < count; i++)
        {
            PDef def = Params.Defs[i];
            _ent[i] = _cat.CreateEntry("P_" + def.Key, def.Def);
            // A stored value outside [Min, Max] is clamped before it is applied, but the entry
            // itself keeps the stored value.
            Params.V[i] = Mathf.Clamp(_ent[i].Value, def.Min, def.Max);
        }
        _slotEnt = new MelonPreferences_Entry<string>[Slots];
        for (int i = 0; i < Slots; i++)
            _slotEnt[i] = _cat.CreateEntry("Preset" + (i + 1), "");

        Params.Changed += OnParamChanged;
    }

    private static void MarkDirty()
    {
        _dirty = true;
        // Each call pushes the deadline back, so a burst of changes such as dragging a slider
        // leads to a single save 1.5 s after the last change.
        _saveAt = Time.realtimeSinceStartup + 1.5f;
    }

    private static void OnParamChanged(P id)
    {
        // If Init has not run, _ent is null and the exception is swallowed, but SyncElement still
        // runs.
        try { _ent![(int)id].Value = Params.Get(id); MarkDirty(); } catch (Exception) { }
        SyncElement(id);
    }

    private static void SetEnabled(bool v)
    {
        Enabled = v;
        _enEntry!.Value = v;
        MarkDirty();
    }

    /// <summary>Flushes deferred prefs writes.</summary>
    public static void Tick()
    {
        // Only Tick checks the deadline, so without regular Tick calls pending changes are never
        // written to disk.
        if (_dirty && Time.realtimeSinceStartup >= _saveAt)
        {
            _dirty = false;
            try { MelonPreferences.Save(); }
            catch (Exception e) { U.Warn("save prefs failed: " + e.Message); }
        }

        // While AutoTime is on, the Hour slider is refreshed every 0.5 s and the Hour entry is
        // written every 5 s, instead of on every frame.
        if (Params.Bool(P.AutoTime))
        {
            float now = Time.realtimeSinceStartup;

            if (now >= _nextHourSync)
            {
                _nextHourSync = now + 0.5f;
                SyncElement(P.Hour);
            }
            if (now >= _nextHourSave)
            {
                _nextHourSave = now + 5f;
                try { _ent![(int)P.Hour].Value = Params.Get(P.Hour); MarkDirty(); }
                catch (Exception) { }
            }
        }

        if (_clock != null && Time.realtimeSinceStartup >= _nextClock)
        {
            _nextClock = Time.realtimeSinceStartup + 0.5f;
            string txt = "Clock: " + FmtHour(Env.CurHour);
            // The label is assigned only when the text differs, so it is rewritten at most once
            // per displayed minute.
            if (txt != _lastClock)
            {
                _lastClock = txt;
                try { _clock.ElementName = txt; } catch (Exception) { }
            }
        }
    }

    private static float _nextHourSync, _nextHourSave, _nextClock;
    private static FunctionElement? _clock;

    private static string FmtHour(float h)
    {
        // Wraps into [0, 24) and truncates to whole minutes: 25.75 becomes 1.75, which is 105
        // minutes and shows "01:45"; -0.5 becomes 23.5 and shows "23:30".
        int mins = (int)(Mathf.Repeat(h, 24f) * 60f);
        return (mins / 60).ToString("00") + ":" + (mins % 60).ToString("00");
    }

    /// <summary>
    /// Floats need a list because one parameter can sit on several pages (Clouds, Fog,
    /// SunIntensity, AmbientBrightness). Bools and enums keep one element per id, so a second Add
    /// for the same id replaces the first.
    /// </summary>
    private static readonly Dictionary<P, List<FloatElement>> _fl = new();
    private static readonly Dictionary<P, BoolElement> _bl = new();
    private static readonly Dictionary<P, EnumElement> _en = new();
    private static readonly Dictionary<P, Type> _enType = new();

    private static void AddFloat(Page pg, P id, Color c)
    {
        PDef d = Params.Defs[(int)id];
        // While _suppress is set, the change comes from SyncElement and is not sent back to
        // Params.
        var e = pg.CreateFloat(d.Label, c, Params.Get(id), d.Step, d.Min, d.Max,
            (float v) => { if (!_suppress) Params.Set(id, v, fireEvent: true); });
        if (!_fl.TryGetValue(id, out var list)) { list = new List<FloatElement>(); _fl[id] = list; }
        list.Add(e);
    }

    private static void AddBool(Page pg, P id, Color c)
    {
        PDef d = Params.Defs[(int)id];
        var e = pg.CreateBool(d.Label, c, Params.Bool(id),
            (bool v) => { if (!_suppress) Params.Set(id, v ? 1f : 0f, fireEvent: true); });
        _bl[id] = e;
    }

    private static void AddEnum(Page pg, P id, Color c, Type enumType)
    {
        PDef d = Params.Defs[(int)id];
        // The enum parameter is stored as a float and truncated to int to pick the enum member.
        Enum cur = (Enum)Enum.ToObject(enumType, (int)Params.Get(id));
        var e = pg.CreateEnum(d.Label, c, cur,
            (Enum v) => { if (!_suppress) Params.Set(id, Convert.ToInt32(v), fireEvent: true); });
        _en[id] = e;
        _enType[id] = enumType;
    }

    private static void SyncElement(P id)
    {
        // The previous flag is restored instead of cleared, so a nested call inside another
        // suppressed section leaves suppression on.
        bool prev = _suppress;
        _suppress = true;
        try
        {
            float v = Params.Get(id);
            if (_fl.TryGetValue(id, out var list))
                for (int i = 0; i < list.Count; i++)
                    if (Mathf.Abs(list[i].Value - v) > 0.0001f) list[i].Value = v;
            if (_bl.TryGetValue(id, out var b))
            {
                // Bool parameters are stored as 0 or 1, and any value above 0.5 counts as on.
                bool bv = v > 0.5f;
                if (b.Value != bv) b.Value = bv;
            }
            if (_en.TryGetValue(id, out var e))
                if (Convert.ToInt32(e.Value) != (int)v)
                    e.Value = (Enum)Enum.ToObject(_enType[id], (int)v);
        }
        catch (Exception e) { U.Warn("menu sync: " + e.Message); }
        finally { _suppress = prev; }
    }

    /// <summary>
    /// Only raises a value and never lowers it: with Clouds at 0.9, AtLeast(Clouds, 0.6) leaves
    /// 0.9, but at 0.3 it sets 0.6.
    /// </summary>
    private static void AtLeast(P id, float v) { if (Params.Get(id) < v) Params.Set(id, v, fireEvent: true); }

    public static void BuildMenu()
    {
        Page root = Page.Root.CreatePage("WeatherControl", Color.cyan);
        // The element is stored so SyncEnabledElement can update it after a reset without firing
        // this callback.
        _enabledEl = root.CreateBool("Enabled", Color.green, Enabled, (bool v) => { if (!_suppress) SetEnabled(v); });
        BuildTime(root.CreatePage("Time of day", Color.yellow));
        BuildWeather(root.CreatePage("Weather", Color.cyan));
        BuildClouds(root.CreatePage("Clouds", Color.white));
        BuildSky(root.CreatePage("Sky", Color.magenta));
        BuildLighting(root.CreatePage("Lighting", Color.white));
        BuildPresets(root.CreatePage("Presets", Color.green));
        root.CreateFunction("Default settings", Color.red, () => { Params.ResetAll(); U.Log("Settings reset to defaults."); });
        // Turns the mod off and updates the toggle to match before restoring the map's own
        // environment.
        root.CreateFunction("Reset environment (restore map)", Color.red, () => { SetEnabled(false); SyncEnabledElement(); Env.ResetEnvironment(); });
    }

    private static BoolElement? _enabledEl;

    private static void SyncEnabledElement()
    {
        bool prev = _suppress;
        _suppress = true;
        try { if (_enabledEl != null && _enabledEl.Value != Enabled) _enabledEl.Value = Enabled; }
        catch (Exception) { }
        finally { _suppress = prev; }
    }

    private static void BuildTime(Page pg)
    {
        pg.CreateFunction("Morning", Color.yellow, () => Params.Set(P.Hour, 7f, fireEvent: true));
        pg.CreateFunction("Day", Color.yellow, () => Params.Set(P.Hour, 12.5f, fireEvent: true));
        pg.CreateFunction("Evening", Color.yellow, () => Params.Set(P.Hour, 18.4f, fireEvent: true));
        pg.CreateFunction("Night", Color.yellow, () => Params.Set(P.Hour, 23f, fireEvent: true));
        // A label-only element with a no-op action; Tick rewrites its name with the current hour.
        _clock = pg.CreateFunction("Clock: --:--", Color.gray, () => { });
        AddFloat(pg, P.Hour, Color.white);
        AddBool(pg, P.AutoTime, Color.white);
        AddFloat(pg, P.DayLength, Color.white);
        AddFloat(pg, P.TimeIntensity, Color.white);
        AddFloat(pg, P.SunIntensity, Color.white);
        AddFloat(pg, P.AmbientBrightness, Color.white);
        AddFloat(pg, P.TransitionSpeed, Color.white);
    }

    private static void BuildWeather(Page pg)
    {
        // Clear sets every weather parameter explicitly, unlike the buttons below, which change
        // only the parameters they name.
        pg.CreateFunction("Clear", Color.yellow, () =>
        {
            Params.Set(P.Clouds, 0.1f, fireEvent: true); Params.Set(P.Rain, 0f, fireEvent: true);
            Params.Set(P.Fog, 0f, fireEvent: true); Params.Set(P.Snow, 0f, fireEvent: true);
            Params.Set(P.Thunder, 0f, fireEvent: true); Params.Set(P.Wind, 0.1f, fireEvent: true);
        });
        pg.CreateFunction("Clouds", Color.yellow, () => Params.Set(P.Clouds, 0.85f, fireEvent: true));
        // Precipitation buttons set their own amount and use AtLeast to make sure clouds (and for
        // heavier weather, wind) are high enough, without reducing stronger settings.
        pg.CreateFunction("Rain", Color.yellow, () => { Params.Set(P.Rain, 0.5f, fireEvent: true); AtLeast(P.Clouds, 0.6f); });
        pg.CreateFunction("Heavy rain", Color.yellow, () => { Params.Set(P.Rain, 1f, fireEvent: true); AtLeast(P.Clouds, 0.85f); AtLeast(P.Wind, 0.35f); });
        pg.CreateFunction("Fog", Color.yellow, () => Params.Set(P.Fog, 0.5f, fireEvent: true));
        pg.CreateFunction("Wind", Color.yellow, () => Params.Set(P.Wind, 0.8f, fireEvent: true));
        pg.CreateFunction("Snow", Color.yellow, () => { Params.Set(P.Snow, 0.7f, fireEvent: true); AtLeast(P.Clouds, 0.6f); });
        pg.CreateFunction("Storm", Color.yellow, () =>
        {
            Params.Set(P.Rain, 0.9f, fireEvent: true); Params.Set(P.Thunder, 0.8f, fireEvent: true);
            Params.Set(P.Clouds, 1f, fireEvent: true); AtLeast(P.Wind, 0.6f);
        });

        AddFloat(pg, P.WeatherIntensity, Color.white);
        AddFloat(pg, P.Clouds, Color.white);
        AddFloat(pg, P.Rain, Color.white);
        AddFloat(pg, P.Fog, Color.white);
        AddFloat(pg, P.Wind, Color.white);
        AddFloat(pg, P.Snow, Color.white);
        AddFloat(pg, P.Thunder, Color.white);
        AddBool(pg, P.IndoorDetect, Color.white);
        AddBool(pg, P.Sounds, Color.white);
        AddFloat(pg, P.SoundVolume, Color.white);
    }

    private static void BuildClouds(Page pg)
    {
        AddEnum(pg, P.CloudStyle, Color.yellow, typeof(CloudStyle));
        AddFloat(pg, P.Clouds, Color.white);
        AddFloat(pg, P.CloudSize, Color.white);
        AddFloat(pg, P.CloudSpeed, Color.white);
        AddFloat(pg, P.CloudOpacity, Color.white);
        AddFloat(pg, P.CloudHigh, Color.white);
        AddFloat(pg, P.CloudSoft, Color.white);
    }

    private static void BuildSky(Page pg)
    {
        AddEnum(pg, P.SkyStyle, Color.white, typeof(SkyStyle));
        AddFloat(pg, P.SkyBrightness, Color.white);
        AddFloat(pg, P.SkyExposure, Color.white);
        AddFloat(pg, P.SkyRotation, Color.white);
        AddFloat(pg, P.SkyIntensity, Color.white);
        Page cp = pg.CreatePage("Custom sky colors", Color.magenta);
        AddFloat(cp, P.CustomZR, Color.red); AddFloat(cp, P.CustomZG, Color.green); AddFloat(cp, P.CustomZB, Color.cyan);
        AddFloat(cp, P.CustomHR, Color.red); AddFloat(cp, P.CustomHG, Color.green); AddFloat(cp, P.CustomHB, Color.cyan);
    }

    private static void BuildLighting(Page pg)
    {
        AddFloat(pg, P.SunIntensity, Color.white);
        AddFloat(pg, P.AmbientBrightness, Color.white);
        AddFloat(pg, P.Exposure, Color.white);
        AddFloat(pg, P.Contrast, Color.white);
        AddFloat(pg, P.Saturation, Color.white);
        AddFloat(pg, P.Fog, Color.white);
        AddBool(pg, P.BloomManual, Color.white);
        AddFloat(pg, P.Bloom, Color.white);
        Page sp = pg.CreatePage("Sun color", Color.yellow);
        AddBool(sp, P.SunManual, Color.white);
        AddFloat(sp, P.SunR, Color.red); AddFloat(sp, P.SunG, Color.green); AddFloat(sp, P.SunB, Color.cyan);
        Page ap = pg.CreatePage("Ambient color", Color.cyan);
        AddBool(ap, P.AmbManual, Color.white);
        AddFloat(ap, P.AmbR, Color.red); AddFloat(ap, P.AmbG, Color.green); AddFloat(ap, P.AmbB, Color.cyan);
        Page fp = pg.CreatePage("Fog color", Color.gray);
        AddBool(fp, P.FogManual, Color.white);
        AddFloat(fp, P.FogR, Color.red); AddFloat(fp, P.FogG, Color.green); AddFloat(fp, P.FogB, Color.cyan);
    }

    /// <summary>
    /// Turns null into an empty string and replaces '|', ';' and '=' with spaces, so a name cannot
    /// split the "name|data" slot format.
    /// </summary>
    private static string Clean(string? s)
    {
        if (s == null) return "";
        return s.Replace("|", " ").Replace(";", " ").Replace("=", " ").Trim();
    }

    /// <summary>
    /// Slot strings have the form "name|data" and are split at the first '|'; a string without '|'
    /// is treated as a name only.
    /// </summary>
    private static string SlotName(int i)
    {
        string s = _slotEnt![i].Value;
        if (string.IsNullOrEmpty(s)) return "";
        int bar = s.IndexOf('|');
        return bar >= 0 ? s.Substring(0, bar) : s;
    }

    /// <summary>
    /// Returns the text after the first '|', or empty if there is none, so a named slot with no
    /// data counts as empty.
    /// </summary>
    private static string SlotData(int i)
    {
        string s = _slotEnt![i].Value;
        if (string.IsNullOrEmpty(s)) return "";
        int bar = s.IndexOf('|');
        return bar >= 0 ? s.Substring(bar + 1) : "";
    }

    private static string SlotStatus(int i)
    {
        // Status depends on data, so a slot that has only been renamed still shows empty.
        if (string.IsNullOrEmpty(SlotData(i))) return "Status: empty";
        string name = SlotName(i);
        return "Status: saved" + (name.Length > 0 ? " (" + name + ")" : "");
    }

    /// <summary>
    /// Filled by BuildPresets; entries stay null until then, which RefreshStatus checks.
    /// </summary>
    private static readonly FunctionElement[] _slotStatus = new FunctionElement[Slots];

    private static void RefreshStatus(int i)
    {
        try { if (_slotStatus[i] != null) _slotStatus[i].ElementName = SlotStatus(i); }
        catch (Exception) { }
    }

    private static void BuildPresets(Page pg)
    {
        Page built = pg.CreatePage("Built-in presets", Color.green);
        for (int i = 0; i < Params.BuiltinNames.Length; i++)
        {
            string name = Params.BuiltinNames[i];
            // The name is a new local in each iteration, so each button loads its own preset.
            built.CreateFunction(name, Color.green, () => { Params.Deserialize(Params.Builtin(name)); U.Log("Preset loaded: " + name); });
        }

        Page mine = pg.CreatePage("My presets", Color.cyan);
        for (int i = 0; i < Slots; i++)
        {
            // The loop index is copied so each closure keeps its own slot number instead of the
            // final loop value.
            int slot = i;
            Page s = mine.CreatePage("Slot " + (slot + 1), Color.cyan);
            // Renaming keeps the existing data; on an empty slot it writes "name|", which still
            // counts as empty.
            s.CreateString("Name (rename)", Color.white, SlotName(slot), (string v) =>
            {
                string data = SlotData(slot);
                _slotEnt![slot].Value = Clean(v) + "|" + data;
                MarkDirty();
                RefreshStatus(slot);
            });
            s.CreateFunction("Save current settings", Color.green, () =>
            {
                // Re-cleans the current name and falls back to "Preset N" when it is blank.
                string name = Clean(SlotName(slot));
                if (name.Length == 0) name = "Preset " + (slot + 1);
                _slotEnt![slot].Value = name + "|" + Params.Serialize();
                MarkDirty();
                RefreshStatus(slot);
                U.Log("Saved preset slot " + (slot + 1) + " (" + name + ").");
            });
            s.CreateFunction("Load", Color.yellow, () =>
            {
                string data = SlotData(slot);
                // Loading an empty slot only logs a message and leaves the parameters unchanged.
                if (string.IsNullOrEmpty(data)) { U.Log("Slot " + (slot + 1) + " is empty."); return; }
                Params.Deserialize(data);
                U.Log("Loaded preset slot " + (slot + 1) + ".");
            });
            // Clears both name and data, so the rename field's old text no longer matches the
            // stored value.
            s.CreateFunction("Delete", Color.red, () => { _slotEnt![slot].Value = ""; MarkDirty(); RefreshStatus(slot); });
            _slotStatus[slot] = s.CreateFunction(SlotStatus(slot), Color.gray, () => { });
        }
    }

    /// <summary>
    /// The last clock text written, compared in Tick to skip identical updates.
    /// </summary>
    private static string _lastClock = "";
}
