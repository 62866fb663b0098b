/*
 * Overlays weather and time of day on the loaded level. Main hooks level load and unload and calls
 * Env.Tick on each late update. Env waits for a ready delay and a head camera, then fades a blend
 * weight toward the enabled setting. On the first applied frame it captures the map's
 * RenderSettings and sun. Each tick it computes a target Look from the parameters, eases the
 * current Look toward it, and pushes the result to the sky dome, weather effects, post-processing
 * and RenderSettings, all scaled by the blend weight; once the weight is back to zero with the
 * feature off, or on ResetEnvironment, the captured map values are written back.
 */
using System;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Il2CppSLZ.Marrow;

[assembly: MelonInfo(typeof(WeatherControl.Main), "WeatherControl", "1.0.0", "WeatherControl")]

namespace WeatherControl
{
    #region Params

    /// <summary>Parameter ids, in the order Params defines them: each is an index into Params.Defs and Params.V.</summary>
    public enum P
    {
        /// <summary>
        /// Adding or reordering names shifts every later index, so this order must match the
        /// definitions in Params.
        /// </summary>
        Hour, AutoTime, DayLength, TimeIntensity, SunIntensity, AmbientBrightness, TransitionSpeed,
        Clouds, Rain, Fog, Wind, Snow, Thunder, WeatherIntensity, IndoorDetect, Sounds, SoundVolume,
        CloudStyle, CloudSize, CloudSpeed, CloudOpacity, CloudHigh, CloudSoft,
        SkyStyle, SkyBrightness, SkyExposure, SkyRotation, SkyIntensity,
        CustomZR, CustomZG, CustomZB, CustomHR, CustomHG, CustomHB,
        SunManual, SunR, SunG, SunB, AmbManual, AmbR, AmbG, AmbB, FogManual, FogR, FogG, FogB,
        Exposure, Contrast, Saturation, BloomManual, Bloom
    }

    /// <summary>A parameter's kind: Bool and Enum values are rounded to whole numbers.</summary>
    public enum PK { Float, Bool, Enum }

    /// <summary>One per cloud recipe in SkyDome.MakeRecipe.</summary>
    public enum CloudStyle { StormDeck, Cirrus, AltoCumulus, Stratocumulus, FairWeather, CumulusDeck, Wall }

    /// <summary>Clock follows the hour; Morning to Night pin the dome's hour; Custom uses the custom colours.</summary>
    public enum SkyStyle { Clock, Morning, Noon, Sunset, Night, Overcast, Storm, Custom }

    /// <summary>
    /// Holds one parameter's definition: its id, key and label, its numeric range, step and
    /// default, its kind, and a Global flag.
    /// </summary>
    public sealed class PDef
    {
        public P Id; public string Key, Label;
        public float Min, Max, Step, Def;
        public PK Kind;
        public bool Global;
    }

    #endregion

    #region Env

    /// <summary>
    /// Static per-level environment state, driven only by Tick and the level hooks below.
    /// </summary>
    internal static class Env
    {
        /// <summary>
        /// Eased hour used for map lighting; it follows P.Hour through MoveHour, or equals it
        /// directly while AutoTime runs.
        /// </summary>
        public static float CurHour => _curHour;

        /// <summary>
        /// Tick will not mark a level ready until 6 s after start (here) or 1.5 s after a level
        /// load (below), and never before a head camera exists.
        /// </summary>
        public static void Init() { _readyAt = Time.realtimeSinceStartup + 6f; }
        public static void OnLevelLoaded() { _readyAt = Time.realtimeSinceStartup + 1.5f; }
        /// <summary>
        /// Clears the captured-state flags and cached sun and camera without calling Restore, so
        /// the next ready level captures its own lighting; _curInit and _cur are kept, so the eased
        /// look carries over between levels.
        /// </summary>
        public static void OnLevelUnloaded()
        {
            _levelReady = false; _applied = false; _fogOurs = false; _sun = null; _blend = 0f; _boundCam = null;
            HideAll();
        }

        /// <summary>
        /// With _blend at zero, a still-enabled Tick fades back in from nothing over 1.5 s, and
        /// recaptures because Restore clears _applied.
        /// </summary>
        public static void ResetEnvironment()
        {
            _blend = 0f;
            HideAll();
            if (_applied) Restore();
        }

        /// <summary>
        /// Starts at MaxValue so Tick stays idle until Init sets a real time.
        /// </summary>
        private static float _readyAt = float.MaxValue;
        private static float _curHour = 12.5f;
        /// <summary>
        /// Hour the dome is drawn at; it differs from _curHour when a SkyStyle pins it.
        /// </summary>
        private static float _curSkyHour = 12.5f;
        private static bool _levelReady, _applied, _curInit, _covered;
        /// <summary>
        /// _blend is the 0..1 fade weight; _indoor is 1 under open sky and eases toward 0 when
        /// covered; _nextIndoor is when the next roof raycast is due.
        /// </summary>
        private static float _blend, _nextIndoor, _indoor = 1f;
        private static Camera _boundCam;
        private static Light _sun;
        /// <summary>
        /// True while ApplyRender has overridden fog, so it knows to put the map's fog back once
        /// weather fog drops away.
        /// </summary>
        private static bool _fogOurs;

        private static void HideAll()
        {
            try { SkyDome.Hide(); WeatherFx.Hide(); PostFx.Hide(); } catch (Exception e) { U.Warn("hide failed: " + e.Message); }
        }

        /// <summary>
        /// Map values taken by Capture; Restore writes them back and ApplyRender lerps away from
        /// them by the blend weight.
        /// </summary>
        private static AmbientMode oAmbMode;
        private static Color oAmbSky, oAmbEq, oAmbGnd, oAmbLight;
        private static float oAmbInt, oRefl, oFogDen, oFogStart, oFogEnd, oSunInt;
        private static bool oFog;
        private static FogMode oFogMode;
        private static Color oFogCol, oSunCol;
        private static Quaternion oSunRot;

        /// <summary>
        /// When RenderSettings.sun is null, picks the directional light with the highest intensity;
        /// on a tie the first one found wins.
        /// </summary>
        private static void Capture()
        {
            oAmbMode = RenderSettings.ambientMode;
            oAmbSky = RenderSettings.ambientSkyColor;
            oAmbEq = RenderSettings.ambientEquatorColor;
            oAmbGnd = RenderSettings.ambientGroundColor;
            oAmbLight = RenderSettings.ambientLight;
            oAmbInt = RenderSettings.ambientIntensity;
            oRefl = RenderSettings.reflectionIntensity;
            oFog = RenderSettings.fog;
            oFogMode = RenderSettings.fogMode;
            oFogCol = RenderSettings.fogColor;
            oFogDen = RenderSettings.fogDensity;
            oFogStart = RenderSettings.fogStartDistance;
            oFogEnd = RenderSettings.fogEndDistance;

            _sun = RenderSettings.sun;
            if (_sun == null)
            {
                try
                {
                    var lights = UnityEngine.Object.FindObjectsOfType<Light>();
                    float best = -1f;
                    for (int i = 0; i < lights.Length; i++)
                    {
                        var l = lights[i];
                        if (l == null) continue;
                        if (l.type == LightType.Directional && l.intensity > best) { best = l.intensity; _sun = l; }
                    }
                }
                catch (Exception e) { U.Warn("sun search failed: " + e.Message); }
            }
            // With no light found, the sun is skipped here, in Restore and in ApplyRender.
            if (_sun != null)
            {
                oSunCol = _sun.color;
                oSunInt = _sun.intensity;
                oSunRot = _sun.transform.rotation;
            }

            U.Log("Captured map lighting. Sun light: " + (_sun != null ? _sun.name : "none") + ", ambient mode: " + oAmbMode + ", fog: " + oFog);
        }

        private static void Restore()
        {
            try
            {
                RenderSettings.ambientMode = oAmbMode;
                RenderSettings.ambientSkyColor = oAmbSky;
                RenderSettings.ambientEquatorColor = oAmbEq;
                RenderSettings.ambientGroundColor = oAmbGnd;
                RenderSettings.ambientLight = oAmbLight;
                RenderSettings.ambientIntensity = oAmbInt;
                RenderSettings.reflectionIntensity = oRefl;
                RenderSettings.fog = oFog;
                RenderSettings.fogMode = oFogMode;
                RenderSettings.fogColor = oFogCol;
                RenderSettings.fogDensity = oFogDen;
                RenderSettings.fogStartDistance = oFogStart;
                RenderSettings.fogEndDistance = oFogEnd;
                if (_sun != null)
                {
                    _sun.color = oSunCol;
                    _sun.intensity = oSunInt;
                    _sun.transform.rotation = oSunRot;
                }
            }
            catch (Exception e) { U.Warn("restore failed: " + e.Message); }
            // Cleared even when a write above throws, so the next enabled Tick captures again.
            _applied = false; _fogOurs = false;
            U.Log("Map environment restored.");
        }

        /// <summary>
        /// _tgt is recomputed every tick and _cur eases toward it; _kw is sampled at the map hour,
        /// _ks at the sky hour; _sky is reused as the dome's input each tick.
        /// </summary>
        private static readonly Look _cur = new Look();
        private static readonly Look _tgt = new Look();
        private static readonly SkyKey _kw = new SkyKey();
        private static readonly SkyKey _ks = new SkyKey();
        private static readonly SkyState _sky = new SkyState();

        /// <summary>
        /// Hours become degrees (15 per hour) so DeltaAngle takes the short way round midnight: cur
        /// 23, target 1 gives DeltaAngle(345, 15) = 30°, so d = +2 h, not -22. Each call covers the
        /// fraction 1 - exp(-dt·k) of the gap, wraps into [0, 24), and snaps once within 0.002 h.
        /// </summary>
        private static float MoveHour(float cur, float target, float dt, float k)
        {
            float d = Mathf.DeltaAngle(cur * 15f, target * 15f) / 15f;
            if (Mathf.Abs(d) < 0.002f) return target;
            return Mathf.Repeat(cur + d * (1f - Mathf.Exp(-dt * k)), 24f);
        }

        public static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            // The clamp keeps a long frame from jumping fades and easing by more than 0.1 s worth.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.0005f, 0.1f);

            if (!_levelReady)
            {
                if (now < _readyAt) return;
                if (U.HeadCam() == null) return;
                _levelReady = true;
                U.Log("Level ready.");
            }

            bool target = Settings.Enabled;
            float goal = target ? 1f : 0f;
            // The weight moves 1/1.5 per second, so a full fade takes 1.5 s; a clamped 0.1 s frame
            // moves it about 0.067.
            if (_blend < goal) _blend = Mathf.Min(goal, _blend + dt / 1.5f);
            else if (_blend > goal) _blend = Mathf.Max(goal, _blend - dt / 1.5f);

            // Restores only once, after the fade-out ends, because Restore clears _applied.
            if (_blend <= 0.0001f && !target)
            {
                if (_applied) { HideAll(); Restore(); }
                return;
            }

            var cam = U.HeadCam();
            if (cam == null) return;
            // PostFx is rebound only when the head camera object changes.
            if (cam != _boundCam) { _boundCam = cam; PostFx.Bind(cam); }
            // Capture runs just before the first frame that writes, so the o-fields hold the map's
            // own values.
            if (!_applied) { Capture(); _applied = true; }

            float weight = _blend;
            // TransitionSpeed scales every easing rate below.
            float k = Params.Get(P.TransitionSpeed);

            if (Params.Bool(P.AutoTime))
            {
                // DayLength is minutes per 24 h: DayLength 10 advances 24 / 600 = 0.04 h per
                // second. The hour is written back to the parameter and used unsmoothed.
                float hr = Params.Get(P.Hour) + dt * 24f / (Params.Get(P.DayLength) * 60f);
                if (hr >= 24f) hr -= 24f;
                Params.Set(P.Hour, hr, false);
                _curHour = hr;
            }
            else if (!_curInit) _curHour = Params.Get(P.Hour);
            else _curHour = MoveHour(_curHour, Params.Get(P.Hour), dt, 1.2f * k);

            // Morning, Noon, Sunset and Night pin the dome to 7.2, 12.5, 18.9 and 23.5; the other
            // styles follow _curHour.
            var skyStyle = (SkyStyle)Mathf.RoundToInt(Params.Get(P.SkyStyle));
            float skyTarget = _curHour;
            if (skyStyle == SkyStyle.Morning) skyTarget = 7.2f;
            else if (skyStyle == SkyStyle.Noon) skyTarget = 12.5f;
            else if (skyStyle == SkyStyle.Sunset) skyTarget = 18.9f;
            else if (skyStyle == SkyStyle.Night) skyTarget = 23.5f;
            _curSkyHour = _curInit ? MoveHour(_curSkyHour, skyTarget, dt, 1.2f * k) : skyTarget;

            Compute(_tgt);
            // The first look is copied outright; later ones ease by 1 - exp(-dt·1.4·k), about
            // 0.022 per frame at k = 1 and dt = 0.016.
            if (!_curInit) { _cur.CopyFrom(_tgt); _curInit = true; }
            else _cur.LerpTo(_tgt, 1f - Mathf.Exp(-dt * 1.4f * k));
            var look = _cur;

            // Wind swings ±30° around 35° on a sine of real time, about 126 s per cycle.
            float wa = (35f + 30f * Mathf.Sin(now * 0.05f)) * Mathf.Deg2Rad;
            var windDir = new Vector3(Mathf.Sin(wa), 0f, Mathf.Cos(wa));

            UpdateIndoor(cam, dt, now);

            // comp per channel is 1 / (2^(ev·weight) · max(0.2, filter blended from 1 by weight));
            // ev 1 with a white filter at full weight gives 0.5. The 0.2 floor limits how far a
            // dark filter channel can boost.
            float expX = look.ev * weight;
            Vector3 compS = Vector3.Lerp(Vector3.one, look.filter, weight);
            float baseMul = Mathf.Pow(2f, expX);
            Vector3 comp = new Vector3(1f / (baseMul * Mathf.Max(0.2f, compS.x)), 1f / (baseMul * Mathf.Max(0.2f, compS.y)), 1f / (baseMul * Mathf.Max(0.2f, compS.z)));

            // The same comp-adjusted fog colour goes to WeatherFx here and to
            // RenderSettings.fogColor in ApplyRender.
            var render = RenderFog(look.fogCol, comp);
            WeatherFx.Tick(look, cam.transform, render, weight, _indoor, dt, windDir);
            // The flash is scaled by the blend and also added to post exposure at 1.1×.
            float flash = WeatherFx.Flash * weight;

            float rot = Params.Get(P.SkyRotation);
            // The dome's sun uses the sky hour plus SkyRotation; the moon is placed exactly
            // opposite.
            float el = Astro.Elev(_curSkyHour);
            float az = Astro.Az(_curSkyHour) + rot;
            Vector3 dir = Astro.Dir(el, az);

            _sky.pos = cam.transform.position;
            // The dome sits at 90% of the far clip plane, kept between 30 and 1500.
            _sky.radius = Mathf.Clamp(cam.farClipPlane * 0.9f, 30f, 1500f);
            _sky.zen = look.zen; _sky.hor = look.hor; _sky.gnd = look.gnd;
            _sky.sunCol = look.sunCol; _sky.glowCol = look.sunCol;
            _sky.sunDir = dir; _sky.moonDir = -dir;
            _sky.sunGlow = look.glowSun; _sky.moonGlow = look.glowMoon;
            _sky.sunAlpha = look.sunVis; _sky.moonAlpha = look.moonVis; _sky.starAlpha = look.stars;
            _sky.cloudAmt = look.cloudAmt; _sky.cloudCol = look.cloudCol;
            _sky.cloudOpacity = 0.92f * Params.Get(P.CloudOpacity);
            _sky.cloudStyle = Mathf.RoundToInt(Params.Get(P.CloudStyle));
            _sky.cloudSize = Params.Get(P.CloudSize);
            _sky.cloudHigh = Params.Get(P.CloudHigh);
            _sky.cloudSoft = Params.Get(P.CloudSoft);
            _sky.fogCol = look.fogCol; _sky.fogAmt = look.fogAmt;
            _sky.alpha = weight * Params.Get(P.SkyIntensity);
            // SkyExposure works in stops: 1 doubles the dome's brightness.
            _sky.skyMul = Params.Get(P.SkyBrightness) * Mathf.Pow(2f, Params.Get(P.SkyExposure));
            _sky.comp = comp; _sky.flash = flash;
            _sky.rotation = rot; _sky.skyHour = _curSkyHour;
            // Drift speed is 0.004 + 0.02·wind, times CloudSpeed, along windDir: wind 1 and speed
            // 1 give 0.024.
            float winSpd = (0.004f + 0.02f * look.wind) * Params.Get(P.CloudSpeed);
            _sky.windX = windDir.x * winSpd; _sky.windZ = windDir.z * winSpd;
            _sky.dt = dt;
            SkyDome.Update(_sky);

            PostFx.Apply(weight, look.ev + flash * 1.1f, look.filter, look.contrast, look.sat,
                Params.Bool(P.BloomManual), Params.Get(P.Bloom));

            // Runs last, with the same comp and rotation the dome used.
            ApplyRender(look, weight, comp, rot);
        }

        /// <summary>
        /// Greys the colours toward their own luminance by 0.88·overcast (30% of that for Custom),
        /// darkens them by up to half, pulls Storm 60% toward fixed slate tones scaled by daylight,
        /// and lifts zenith and horizon for snow. With overcast 1 and dark 1: ovc 0.88 and fd 0.5.
        /// </summary>
        private static void WeatherTint(ref Vector3 zen, ref Vector3 hor, ref Vector3 gnd, float overcast, float dark, float snow, bool custom, int style, float dayS)
        {
            float ovc = overcast * 0.88f;
            if (custom) ovc *= 0.3f;
            Vector3 gz = Vector3.one * (U.Lum(zen) * Mathf.Lerp(1.0f, 0.75f, overcast) + 0.02f);
            Vector3 gh = Vector3.one * (U.Lum(hor) * Mathf.Lerp(1.1f, 0.85f, overcast) + 0.02f);
            zen = Vector3.Lerp(zen, gz, ovc);
            hor = Vector3.Lerp(hor, gh, ovc);
            gnd = Vector3.Lerp(gnd, gh * 0.5f, ovc);
            float fd = 1f - 0.5f * dark;
            zen = zen * fd; hor = hor * fd; gnd = gnd * fd;
            if (style == (int)SkyStyle.Storm)
            {
                float tod = 0.25f + 0.75f * dayS;
                zen = Vector3.Lerp(zen, new Vector3(0.10f, 0.12f, 0.13f) * tod, 0.6f);
                hor = Vector3.Lerp(hor, new Vector3(0.22f, 0.25f, 0.26f) * tod, 0.6f);
                gnd = Vector3.Lerp(gnd, new Vector3(0.10f, 0.11f, 0.11f) * tod, 0.6f);
            }
            if (snow > 0f)
            {
                Vector3 lift = Vector3.one * (0.06f * snow);
                zen = zen + lift; hor = hor + lift;
            }
        }

        /// <summary>
        /// Every weather parameter is multiplied by WeatherIntensity and passed through U.C01
        /// before use.
        /// </summary>
        private static void Compute(Look t)
        {
            var style = (SkyStyle)Mathf.RoundToInt(Params.Get(P.SkyStyle));
            float strength = Params.Get(P.WeatherIntensity);
            float cloudsP = U.C01(Params.Get(P.Clouds) * strength);
            float rainP = U.C01(Params.Get(P.Rain) * strength);
            float fogP = U.C01(Params.Get(P.Fog) * strength);
            float windP = U.C01(Params.Get(P.Wind) * strength);
            float snowP = U.C01(Params.Get(P.Snow) * strength);
            float thunderP = U.C01(Params.Get(P.Thunder) * strength);

            // Each weather source implies some cloud cover, and the strongest one wins. Overcast and
            // Storm skies raise the floor further.
            float clouds = Mathf.Max(Mathf.Max(cloudsP, rainP * 0.8f), Mathf.Max(snowP * 0.6f, thunderP * 0.9f));
            if (style == SkyStyle.Overcast) clouds = Mathf.Max(clouds, 0.75f);
            if (style == SkyStyle.Storm) clouds = 1f;
            // Example: clouds 0.5 with fog 0.4 gives 0.425 + 0.06 = 0.485 before U.C01.
            float overcast = U.C01(clouds * 0.85f + rainP * 0.2f + snowP * 0.1f + fogP * 0.15f);
            // Storm adds 0.55 darkness on its own, before any rain or thunder.
            float darknessP = U.C01(rainP * 0.45f + thunderP * 0.4f + (style == SkyStyle.Storm ? 0.55f : 0f) + clouds * 0.12f);

            // Two samples are taken: map lighting uses the map hour, the dome uses the sky hour.
            Astro.Sample(_curHour, _kw);
            Astro.Sample(_curSkyHour, _ks);
            float skyElev = Astro.Elev(_curSkyHour);
            float dayS = U.Sm(-2f, 14f, skyElev);

            Vector3 zen = _ks.zen, hor = _ks.hor;
            float stars = _ks.stars;
            bool custom = style == SkyStyle.Custom;
            // Custom takes its colours from parameters and drops the stars.
            if (custom)
            {
                zen = new Vector3(Params.Get(P.CustomZR), Params.Get(P.CustomZG), Params.Get(P.CustomZB));
                hor = new Vector3(Params.Get(P.CustomHR), Params.Get(P.CustomHG), Params.Get(P.CustomHB));
                stars = 0f;
            }
            Vector3 gnd = hor * 0.45f;

            WeatherTint(ref zen, ref hor, ref gnd, overcast, darknessP, snowP, custom, (int)style, dayS);
            t.zen = zen; t.hor = hor; t.gnd = gnd;
            t.stars = stars * (1f - U.C01(overcast * 1.1f)) * (1f - 0.6f * fogP);
            t.sunCol = Astro.SunTint(skyElev);
            t.sunVis = U.Sm(-4f, 3f, skyElev) * (1f - 0.85f * overcast) * (1f - 0.5f * fogP);
            // The moon uses negated elevation because it is placed opposite the sun.
            t.moonVis = U.Sm(-4f, 6f, -skyElev) * (1f - 0.9f * overcast) * (1f - 0.6f * fogP);
            t.glowSun = (0.08f + (1f - U.Sm(0f, 25f, skyElev)) * 0.5f) * U.Sm(-14f, 2f, skyElev) * (1f - 0.8f * overcast);
            t.glowMoon = 0.12f * U.Sm(-4f, 6f, -skyElev) * (1f - 0.9f * overcast);

            Vector3 cSun = Vector3.Lerp(t.sunCol, Vector3.one, 0.45f);
            Vector3 cNight = Vector3.Lerp(new Vector3(0.10f, 0.12f, 0.20f), cSun, dayS);
            t.cloudCol = cNight * (1f - 0.5f * darknessP);
            t.cloudAmt = clouds;

            // Sunlight, ambient and exposure follow _curHour, so a pinned SkyStyle changes the
            // dome but not the map's light.
            float mapEl = Astro.Elev(_curHour);
            float mapDay = U.Sm(0f, 10f, mapEl);

            Vector3 mzen = _kw.zen, mhor = _kw.hor;
            Vector3 mgnd = mhor * 0.45f;
            WeatherTint(ref mzen, ref mhor, ref mgnd, overcast, darknessP, snowP, false, -1, mapDay);
            bool sunM = Params.Bool(P.SunManual);
            Vector3 sunC = new Vector3(Params.Get(P.SunR), Params.Get(P.SunG), Params.Get(P.SunB));
            float sunI = Params.Get(P.SunIntensity);
            // Above the horizon the light is tinted by sun elevation. At or below it, the same
            // light is used as a bluish moon at 35%, scaled by U.Sm(-2, -14, mapEl); ApplyRender
            // flips its direction to match.
            if (mapEl > 0f)
            {
                t.lightCol = sunM ? sunC : Astro.SunTint(mapEl);
                t.lightMul = sunI * mapDay * (1f - 0.65f * overcast);
            }
            else
            {
                t.lightCol = sunM ? sunC : new Vector3(0.45f, 0.55f, 0.95f);
                t.lightMul = sunI * 0.35f * U.Sm(-2f, -14f, mapEl) * (1f - 0.5f * overcast);
            }

            float bright = Params.Get(P.AmbientBrightness);
            if (Params.Bool(P.AmbManual))
            {
                Vector3 ambC = new Vector3(Params.Get(P.AmbR), Params.Get(P.AmbG), Params.Get(P.AmbB));
                // Equator gets 85% and ground 60% of the manual colour.
                t.ambSky = ambC * bright; t.ambEq = ambC * (0.85f * bright); t.ambGnd = ambC * (0.6f * bright);
            }
            else
            {
                // Ambient strength runs from 0.45 at night to 1 by day, loses up to 20% to
                // overcast, and the ground keeps a 0.03 floor.
                float ambPow = Mathf.Lerp(0.45f, 1f, mapDay) * (1f - 0.2f * overcast) * bright;
                Vector3 gray = new Vector3(0.5f, 0.5f, 0.5f);
                t.ambSky = Vector3.Lerp(mzen, gray, 0.35f) * ambPow;
                t.ambEq = Vector3.Lerp(mhor, gray, 0.30f) * ambPow;
                t.ambGnd = mgnd * (0.6f * ambPow) + Vector3.one * 0.03f;
            }

            t.fogAmt = fogP;
            // Fog alone at 1 gives density 0.045; rain at 1 adds 0.007, snow at 1 adds 0.012.
            t.fogDen = fogP * 0.045f + rainP * 0.007f + snowP * 0.012f;
            Vector3 fs = Vector3.Lerp(mhor, Vector3.one * U.Lum(mhor), 0.4f);
            if (Params.Bool(P.FogManual)) fs = new Vector3(Params.Get(P.FogR), Params.Get(P.FogG), Params.Get(P.FogB));
            t.fogCol = fs;

            // TimeIntensity counts in stops (2 adds +1) and is floored at 0.05 (about -4.3).
            // Overcast and darkness lower exposure, and the total is held between -6 and 3.
            t.ev = Mathf.Clamp(_kw.ev + Mathf.Log(Mathf.Max(0.05f, Params.Get(P.TimeIntensity)), 2f) + Params.Get(P.Exposure) - 0.35f * overcast - 0.7f * darknessP, -6f, 3f);
            t.filter = _kw.filter;
            // Overcast removes up to 35 saturation and fog up to 20; darkness adds up to 8
            // contrast.
            t.sat = Params.Get(P.Saturation) - 35f * overcast - 20f * fogP;
            t.contrast = Params.Get(P.Contrast) + 8f * darknessP;
            t.refl = Mathf.Lerp(0.5f, 1f, mapDay) * (1f - 0.3f * overcast);
            t.rain = rainP; t.snow = snowP; t.wind = windP; t.thunder = thunderP;
        }

        private static Vector3 RenderFog(Vector3 fogS, Vector3 comp) => U.LToG(U.NormC(U.Mul(U.GToL(fogS), comp)));

        /// <summary>
        /// Each channel is clamped to 0..2, so colours may exceed 1; alpha is 1.
        /// </summary>
        private static Color Cl(Vector3 v) => new Color(Mathf.Clamp(v.x, 0f, 2f), Mathf.Clamp(v.y, 0f, 2f), Mathf.Clamp(v.z, 0f, 2f), 1f);

        /// <summary>
        /// Every value lerps from the captured map value by b, so b = 0 reproduces the map. The
        /// ambient mode is set to Trilight outright, and Restore puts the captured mode back.
        /// </summary>
        private static void ApplyRender(Look l, float b, Vector3 comp, float rot)
        {
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = Color.Lerp(oAmbSky, Cl(l.ambSky), b);
            RenderSettings.ambientEquatorColor = Color.Lerp(oAmbEq, Cl(l.ambEq), b);
            RenderSettings.ambientGroundColor = Color.Lerp(oAmbGnd, Cl(l.ambGnd), b);
            RenderSettings.reflectionIntensity = Mathf.Lerp(oRefl, oRefl * l.refl, b);

            // Below 0.0004 density the map's own fog is left alone. Fog fades in from density 0
            // when the map had fog off.
            if (l.fogDen > 0.0004f)
            {
                _fogOurs = true;
                RenderSettings.fog = true;
                RenderSettings.fogMode = FogMode.ExponentialSquared;
                RenderSettings.fogColor = Color.Lerp(oFogCol, Cl(RenderFog(l.fogCol, comp)), b);
                RenderSettings.fogDensity = Mathf.Lerp(oFog ? oFogDen : 0f, l.fogDen, b);
            }
            else if (_fogOurs)
            {
                _fogOurs = false;
                RenderSettings.fog = oFog; RenderSettings.fogMode = oFogMode; RenderSettings.fogColor = oFogCol;
                RenderSettings.fogDensity = oFogDen; RenderSettings.fogStartDistance = oFogStart; RenderSettings.fogEndDistance = oFogEnd;
            }

            if (_sun != null)
            {
                float el = Astro.Elev(_curHour);
                var dir = Astro.Dir(el, Astro.Az(_curHour) + rot);
                // At or below the horizon the direction is flipped, so the light comes from the
                // moon's side. LookRotation(-dir) aims the light from that direction toward the
                // scene.
                if (el <= 0f) dir = -dir;
                _sun.transform.rotation = Quaternion.Slerp(oSunRot, Quaternion.LookRotation(-dir), b);
                _sun.color = Color.Lerp(oSunCol, Cl(l.lightCol), b);
                // lightMul multiplies the map's own intensity rather than setting an absolute
                // value.
                _sun.intensity = Mathf.Lerp(oSunInt, oSunInt * l.lightMul, b);
            }
        }

        private static void UpdateIndoor(Camera cam, float dt, float now)
        {
            // With detection off, _indoor eases back to 1 at 3 per second.
            if (!Params.Bool(P.IndoorDetect)) { _indoor += (1f - _indoor) * Mathf.Min(1f, dt * 3f); return; }
            // Raycasts at most every 0.3 s; between them _indoor keeps easing toward the cached
            // result at 2.5 per second.
            if (now >= _nextIndoor)
            {
                _nextIndoor = now + 0.30f;
                _covered = IsCovered(cam.transform.position);
            }
            float t = _covered ? 0f : 1f;
            _indoor += (t - _indoor) * Mathf.Min(1f, dt * 2.5f);
        }

        /// <summary>
        /// Casts up to 25 m straight up from 0.35 above the head. Hits on the player's own rig
        /// restart the cast 0.05 m above the hit point, up to four casts. Any other hit counts as a
        /// roof. No hit, or four rig hits, counts as open sky. If reading the rig throws, player
        /// stays null and any hit counts.
        /// </summary>
        private static bool IsCovered(Vector3 head)
        {
            Vector3 origin = head + Vector3.up * 0.35f;
            Transform player = null;
            try { var rm = Player.RigManager; if (rm != null) player = rm.transform; } catch { }
            for (int i = 0; i < 4; i++)
            {
                if (!Physics.Raycast(origin, Vector3.up, out RaycastHit hit, 25f, U.RoofMask, QueryTriggerInteraction.Ignore)) return false;
                var tr = hit.collider.transform;
                if (player != null && tr.IsChildOf(player)) { origin = hit.point + Vector3.up * 0.05f; continue; }
                return true;
            }
            return false;
        }
    }

    #endregion

    #region Main

    public class Main : MelonMod
    {
        private float _nextErrorLog;

        /// <summary>
        /// Settings init and menu building each have their own try, so one failing leaves the level
        /// hooks and the other step in place. The level-load argument is ignored.
        /// </summary>
        public override void OnInitializeMelon()
        {
            try { Settings.Init(); }
            catch (Exception e) { MelonLogger.Error("[WeatherControl] settings init error: " + e); }
            Env.Init();
            Hooking.OnLevelLoaded += _ => Env.OnLevelLoaded();
            Hooking.OnLevelUnloaded += Env.OnLevelUnloaded;
            try { Settings.BuildMenu(); }
            catch (Exception e) { MelonLogger.Error("[WeatherControl] menu error: " + e); }
            MelonLogger.Msg("WeatherControl loaded.");
        }

        public override void OnLateUpdate()
        {
            // Settings.Tick shares this try, so it is skipped on a frame where Env.Tick throws.
            // Errors are logged at most once every 5 s.
            try { Env.Tick(); Settings.Tick(); }
            catch (Exception e)
            {
                if (Time.realtimeSinceStartup > _nextErrorLog)
                {
                    _nextErrorLog = Time.realtimeSinceStartup + 5f;
                    MelonLogger.Error("[WeatherControl] tick error: " + e);
                }
            }
        }
    }

    #endregion
}
