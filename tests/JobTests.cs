/*
 * Drives the mod end to end through Host. Each test sets or presses menu elements by path,
 * advances time with Host.Wait and then checks RenderSettings, the sun light, the post-processing
 * volume, drawn renderers and the menu's own values. Reset gives every test the same start, and
 * Level returns a tuple of ten scene values that the restore tests compare whole. Most checks wait
 * about two seconds so that a change has finished blending in.
 */
using System.IO;
using BoneLib.BoneMenu;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using WeatherControl;
using Xunit;
using static Mod;

/// <summary>
/// xUnit runs the tests of one collection one after another. These tests need that because the mod,
/// Params, RenderSettings and the stub's object list are static and shared with the other classes
/// in the "mod" collection.
/// </summary>
[Collection("mod")]
public class JobTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so Reset runs before each one and no test
    /// inherits another's settings.
    /// </summary>
    public JobTests() => Reset();

    /// <summary>
    /// With the mod off for two seconds its fade has finished, so Level reads the level's own
    /// values. The mod is then turned back on and given two more seconds, so the test starts from a
    /// fully applied state.
    /// </summary>
    private static (AmbientMode, Color, Color, Color, bool, float, Color, Color, float, Quaternion) LevelOwn()
    {
        Host.Set(Enabled, "false"); Host.Wait(2f);
        var own = Level();
        Host.Set(Enabled, "true"); Host.Wait(2f);
        return own;
    }

    [Fact]
    public void EnabledDrivesTheLevelAndOffFadesBackToItsOwnValues()
    {
        var own = LevelOwn();
        Assert.Equal(AmbientMode.Trilight, RenderSettings.ambientMode);
        Assert.NotEqual(own.Item9, Host.Sun.intensity);
        Assert.True(Host.Volume.enabled); Assert.Equal(1f, Host.Volume.weight);
        Host.Set(Enabled, "false");
        Host.Wait(0.75f);
        Assert.NotEqual(own, Level());
        // A weight near 0.5 at 0.75 s means the fade-out takes about 1.5 s. The further 0.8 s
        // (1.55 s in all) must therefore see the level's values back and the volume disabled.
        Assert.InRange(Host.Volume.weight, 0.4f, 0.6f);
        Host.Wait(0.8f);
        Assert.Equal(own, Level());
        Assert.False(Host.Volume.enabled);
    }

    [Fact]
    public void TimeButtonsAndTheHourSliderEaseTheSunAndSkyAndTheClockShowsTheHour()
    {
        var day = Host.Sky().zenith; float dayLight = Host.Sun.intensity;
        Host.Press(Clock + "Night");
        Host.Wait(Host.Step);
        // One step after Night the hour has left the 12.5 start (the Default settings test's reset
        // hour) but has not reached 23, so the hour eases there instead of jumping.
        Assert.InRange(Env.CurHour, 12.6f, 22.9f);
        Host.Wait(2f);
        Near(SunForward(23f), Host.Sun.transform.rotation * Vector3.forward);
        Assert.True(Host.Sun.intensity < dayLight && Host.Sky().zenith.b < day.b);
        // The clock is a menu element whose path contains the formatted hour, so finding it proves
        // the label reads 23:00.
        Assert.IsType<FunctionElement>(Host.Find(Clock + "Clock: 23:00"));
        foreach (var (button, hour) in new[] { ("Morning", 7f), ("Evening", 18.4f), ("Day", 12.5f) })
        {
            Host.Press(Clock + button); Host.Wait(2f);
            Near(SunForward(hour), Host.Sun.transform.rotation * Vector3.forward);
        }
        // The loop ends on Day at 12.5 h, where Astro.Elev gives 65 degrees, so the sun colour
        // must be the tint for that elevation.
        Near(U.V3(Host.Sun.color), Astro.SunTint(65f));
        Host.Set(Clock + "Hour (0-24)", "15");
        Host.Wait(2f);
        Near(SunForward(15f), Host.Sun.transform.rotation * Vector3.forward);
        Assert.IsType<FunctionElement>(Host.Find(Clock + "Clock: 15:00"));
    }

    [Fact]
    public void AutoTimeFlowAdvancesTheHourAtDayLengthAndTheSliderFollows()
    {
        Host.Set(Clock + "Hour (0-24)", "6");
        Host.Set(Clock + "Day length (min)", "1");
        Host.Set(Clock + "Auto time flow", "true");
        // A one-minute day runs 24 h in 60 s, which is 0.4 h per second. Five seconds from 6:00
        // therefore gives 8:00, and the range leaves a quarter hour of slack below that.
        Host.Wait(5f);
        Assert.InRange(Value(Clock + "Hour (0-24)"), 7.75f, 8.01f);
        Assert.Equal(8f, Env.CurHour, 1);
    }

    [Fact]
    public void WeatherButtonsSetFogSkyAndSaturationAsComputed()
    {
        var fogOff = (RenderSettings.fog, RenderSettings.fogDensity);
        var clearSky = Host.Sky().zenith;
        Host.Press(Weather + "Rain"); Host.Wait(2f);
        Assert.Equal(0.6f, Value(Weather + "Cloud density"));
        Assert.Equal(0.5f * 0.007f, RenderSettings.fogDensity, 5);
        // Clear is pressed before each weather button, so each weather is applied on top of Clear
        // rather than on top of the previous one.
        Host.Press(Weather + "Clear"); Host.Press(Weather + "Fog"); Host.Wait(2f);
        Assert.Equal(0.5f * 0.045f, RenderSettings.fogDensity, 5);
        // Clear leaves clouds at 0.1: overcast 0.1 * 0.85 + 0.5 * 0.15.
        Assert.Equal(-35f * 0.16f - 20f * 0.5f, Host.Grading.saturation.value, 3);
        Host.Press(Weather + "Clear"); Host.Press(Weather + "Snow"); Host.Wait(2f);
        Assert.Equal(0.7f * 0.012f, RenderSettings.fogDensity, 5);
        Host.Press(Weather + "Clear"); Host.Press(Weather + "Storm"); Host.Wait(2f);
        Assert.Equal(0.9f * 0.007f, RenderSettings.fogDensity, 5);
        // Storm must darken the zenith's blue to under half of the clear sky's.
        Assert.True(Host.Sky().zenith.b < clearSky.b / 2);
        Host.Set(Weather + "Weather intensity", "0"); Host.Wait(2f);
        // At intensity 0 the fog flag and density return to the values read before any weather was
        // pressed.
        Assert.Equal(fogOff, (RenderSettings.fog, RenderSettings.fogDensity));
    }

    /// <summary>
    /// Only renderers on active objects are searched, because the stub's FindObjectsOfType skips
    /// inactive ones, and the result is null when no renderer has the name.
    /// </summary>
    private static MeshRenderer Named(string name) => System.Array.Find(Object.FindObjectsOfType<MeshRenderer>(), m => m.name == name);

    /// <summary>
    /// Gives the fraction of cloud texels with any alpha; for example, 0.3 means 30% coverage. The
    /// cast throws if the material's texture is not a Texture2D.
    /// </summary>
    private static float Cover()
    {
        var px = ((Texture2D)Named("WC_Clouds").sharedMaterial.mainTexture).GetPixels32();
        int n = 0;
        for (int i = 0; i < px.Length; i++) if (px[i].a > 0) n++;
        return (float)n / px.Length;
    }

    [Fact]
    public void CloudStyleAndDensityShapeTheLayersAndTheHighLayerNeedsAStyleWithOne()
    {
        Host.Set(Clouds + "Cloud style", "Cirrus"); Host.Set(Clouds + "Cloud density", "0.2"); Host.Wait(1f);
        float thin = Cover();
        Assert.True(Host.Drawn().ContainsKey("WC_Clouds"));
        // Cirrus draws no high layer, while Stratocumulus below does until High cloud layer is set
        // to 0.
        Assert.False(Host.Drawn().ContainsKey("WC_CloudsHigh"));
        Host.Set(Clouds + "Cloud density", "0.8"); Host.Wait(1f);
        Assert.True(Cover() > thin + 0.2f);
        Host.Set(Clouds + "Cloud style", "Stratocumulus"); Host.Wait(1f);
        Assert.True(Host.Drawn().ContainsKey("WC_CloudsHigh"));
        Host.Set(Clouds + "High cloud layer", "0"); Host.Wait(1f);
        Assert.False(Host.Drawn().ContainsKey("WC_CloudsHigh"));
        Host.Set(Clouds + "Cloud density", "0"); Host.Wait(1f);
        Assert.False(Host.Drawn().ContainsKey("WC_Clouds"));
        // In a steady wind the high layer drifts on smoothly while the low layer's offsets wrap.
        Host.Set(Weather + "Wind strength", "1"); Host.Set(Clouds + "Cloud speed", "4");
        Material low = Named("WC_Clouds").sharedMaterial, high = Named("WC_CloudsHigh").sharedMaterial;
        bool wrapped = false;
        // Returns the absolute shortest distance around a unit loop. From 0.98 to 0.01 the
        // difference is -0.97, plus 0.5 is -0.47, Repeat gives 0.53, and minus 0.5 leaves 0.03, so
        // a wrap counts as a small step.
        float Moved(float from, float to) => Mathf.Abs(Mathf.Repeat(to - from + 0.5f, 1f) - 0.5f);
        // Runs until the low layer wraps or 40 * 72 steps pass. On every step the high layer must
        // move less than 0.01, even across its own wrap.
        for (int i = 0; i < 40 * 72 && !wrapped; i++)
        {
            Vector2 l = low.mainTextureOffset, h = high.mainTextureOffset;
            Host.Wait(Host.Step);
            // A drop of more than half the texture in a single step can only be the low layer's
            // offset wrapping back.
            wrapped = low.mainTextureOffset.x < l.x - 0.5f || low.mainTextureOffset.y < l.y - 0.5f;
            Assert.True(Moved(h.x, high.mainTextureOffset.x) < 0.01f && Moved(h.y, high.mainTextureOffset.y) < 0.01f, $"high layer jumped from ({h.x}, {h.y})");
        }
        Assert.True(wrapped);
    }

    [Fact]
    public void AFixedSkyPinsTheDomeWhileTheSunFollowsTheHourAndCustomAndRotationApply()
    {
        var sunQuad = Named("WC_Sun").transform;
        Host.Set(Sky + "Sky", "Sunset"); Host.Set(Clock + "Hour (0-24)", "9"); Host.Wait(2f);
        // The Sunset dome puts the sun quad at the 18.9 h position, at 0.95 of the unit direction,
        // whatever the hour. The sun light checked next still follows 9 h.
        Near(Astro.Dir(Astro.Elev(18.9f), Astro.Az(18.9f)) * 0.95f, sunQuad.localPosition);
        Near(SunForward(9f), Host.Sun.transform.rotation * Vector3.forward);

        Host.Set(Sky + "Sky", "Custom");
        Host.Set(Sky + "Custom sky colors/Zenith red", "1"); Host.Set(Sky + "Custom sky colors/Zenith blue", "0"); Host.Wait(2f);
        var z = Host.Sky().zenith;
        // Red 1 and blue 0 must give a red-dominant zenith, and swapping them must give a blue
        // one; the colour string is shown on failure.
        Assert.True(z.r > 2 * z.b, z.ToString());
        Host.Set(Sky + "Custom sky colors/Zenith red", "0"); Host.Set(Sky + "Custom sky colors/Zenith blue", "1"); Host.Wait(2f);
        z = Host.Sky().zenith;
        Assert.True(z.b > 2 * z.r, z.ToString());

        Host.Set(Sky + "Sky rotation", "90"); Host.Wait(2f);
        // A sky rotation of 90 degrees turns the sun's direction for the same hour.
        Near(SunForward(9f, 90f), Host.Sun.transform.rotation * Vector3.forward);
    }

    [Fact]
    public void ManualColoursReachTheLightsAndGradingReachesThePostVolume()
    {
        Host.Set(Lighting + "Sun color/Manual sun color", "true");
        Host.Set(Lighting + "Sun color/Sun red", "1"); Host.Set(Lighting + "Sun color/Sun green", "0"); Host.Set(Lighting + "Sun color/Sun blue", "0");
        Host.Set(Lighting + "Ambient color/Manual ambient color", "true");
        Host.Set(Lighting + "Ambient color/Ambient red", "0.2"); Host.Set(Lighting + "Ambient color/Ambient green", "0.4"); Host.Set(Lighting + "Ambient color/Ambient blue", "0.6");
        Host.Set(Lighting + "Fog density", "0.5");
        Host.Set(Lighting + "Fog color/Manual fog color", "true");
        Host.Set(Lighting + "Fog color/Fog red", "1"); Host.Set(Lighting + "Fog color/Fog green", "0"); Host.Set(Lighting + "Fog color/Fog blue", "0");
        Host.Set(Weather + "Cloud density", "0");
        Host.Wait(2f);
        Near(new Vector3(1f, 0f, 0f), U.V3(Host.Sun.color));
        var sky = new Vector3(0.2f, 0.4f, 0.6f);
        // The manual ambient colour feeds the trilight sky as given, with the equator at 0.85 and
        // the ground at 0.6 of it: a green of 0.4 gives 0.34 and 0.24.
        Near(sky, U.V3(RenderSettings.ambientSkyColor)); Near(sky * 0.85f, U.V3(RenderSettings.ambientEquatorColor)); Near(sky * 0.6f, U.V3(RenderSettings.ambientGroundColor));
        // Fog colour is checked only as mostly red, not as an exact value.
        Assert.True(RenderSettings.fogColor.r > 0.5f && RenderSettings.fogColor.g < 0.05f && RenderSettings.fogColor.b < 0.05f);

        Host.Set(Lighting + "Fog density", "0"); Host.Wait(2f);
        var g = Host.Grading;
        // Exposure is read first because the slider adds to what the mod already sets, so Exposure
        // 1 must raise the value by exactly 1.
        float ev = g.postExposure.value;
        // Contrast, saturation and bloom start with their overrides off, and setting them must
        // switch the overrides on.
        Assert.False(g.contrast.overrideState || g.saturation.overrideState || Host.Bloom.intensity.overrideState);
        Host.Set(Lighting + "Exposure", "1"); Host.Set(Lighting + "Contrast", "20"); Host.Set(Lighting + "Saturation", "-30");
        Host.Set(Lighting + "Manual bloom", "true"); Host.Set(Lighting + "Bloom intensity", "2");
        Host.Wait(2f);
        Assert.Equal(ev + 1f, g.postExposure.value, 3);
        Assert.True(g.postExposure.overrideState && g.contrast.overrideState && g.saturation.overrideState && Host.Bloom.intensity.overrideState);
        Assert.Equal(20f, g.contrast.value, 3); Assert.Equal(-30f, g.saturation.value, 3); Assert.Equal(2f, Host.Bloom.intensity.value);
    }

    [Fact]
    public void ABuiltInPresetSetsItsValuesAndResetsTheRest()
    {
        Host.Set(Lighting + "Saturation", "50"); Host.Set(Weather + "Snow intensity", "0.4");
        // A preset applies at once, with no Wait. Named values take the preset's numbers, and
        // whatever the preset leaves out, such as Saturation and Snow intensity, returns to its
        // default.
        Host.Press(Presets + "Built-in presets/Storm");
        Assert.Equal(0.9f, Value(Weather + "Rain intensity")); Assert.Equal(0.8f, Value(Weather + "Thunderstorm"));
        Assert.Equal(SkyStyle.Storm, ((EnumElement)Host.Find(Sky + "Sky")).Value);
        Assert.Equal(CloudStyle.Wall, ((EnumElement)Host.Find(Clouds + "Cloud style")).Value);
        Assert.Equal(0f, Value(Lighting + "Saturation")); Assert.Equal(0f, Value(Weather + "Snow intensity"));
    }

    [Fact]
    public void MyPresetSlotsSaveLoadRenameAndDelete()
    {
        const string S = Presets + "My presets/Slot 1/";
        // Renaming an empty slot leaves its status at empty; the name shows up in the status only
        // once something is saved.
        Host.Set(S + "Name (rename)", "Mine");
        Assert.IsType<FunctionElement>(Host.Find(S + "Status: empty"));
        Host.Set(Weather + "Rain intensity", "0.4");
        Host.Press(S + "Save current settings");
        Assert.IsType<FunctionElement>(Host.Find(S + "Status: saved (Mine)"));
        Host.Set(Weather + "Rain intensity", "0.9");
        Host.Press(S + "Load");
        Assert.Equal(0.4f, Value(Weather + "Rain intensity"));
        // Renaming a saved slot updates its status, and Load still returns the saved 0.4.
        Host.Set(S + "Name (rename)", "Wet");
        Assert.IsType<FunctionElement>(Host.Find(S + "Status: saved (Wet)"));
        Host.Set(Weather + "Rain intensity", "0");
        Host.Press(S + "Load");
        Assert.Equal(0.4f, Value(Weather + "Rain intensity"));
        Host.Press(S + "Delete");
        Assert.IsType<FunctionElement>(Host.Find(S + "Status: empty"));
        Host.Set(Weather + "Rain intensity", "0.7");
        // Load on an emptied slot changes nothing, so the 0.7 stays.
        Host.Press(S + "Load");
        Assert.Equal(0.7f, Value(Weather + "Rain intensity"));
    }

    [Fact]
    public void DefaultSettingsKeepsTheGlobalsAndResetsTheRest()
    {
        Host.Set(Clock + "Transition speed", "2"); Host.Set(Weather + "Sound volume", "0.3"); Host.Set(Weather + "Weather sounds", "false");
        Host.Set(Weather + "Rain intensity", "0.5"); Host.Set(Clock + "Hour (0-24)", "20");
        Host.Press(W + "Default settings");
        Assert.Equal(0f, Value(Weather + "Rain intensity")); Assert.Equal(12.5f, Value(Clock + "Hour (0-24)"));
        Assert.Equal(2f, Value(Clock + "Transition speed")); Assert.Equal(0.3f, Value(Weather + "Sound volume"));
        Assert.False(((BoolElement)Host.Find(Weather + "Weather sounds")).Value);
    }

    [Fact]
    public void ResetEnvironmentTurnsEnabledOffAndRestoresTheLevelAtOnce()
    {
        var own = LevelOwn();
        // Unlike switching Enabled off, this restores with no fade: the level's values hold right
        // after the press and again a second later.
        Host.Press(W + "Reset environment (restore map)");
        Assert.False(((BoolElement)Host.Find(Enabled)).Value);
        Assert.Equal(own, Level());
        Host.Wait(1f);
        Assert.Equal(own, Level());
    }

    [Fact]
    public void PreferencesAreWrittenAfterTheLastChangeSettlesAndASavedValueLoadsClamped()
    {
        Assert.Equal(5f, LoadedTransitionSpeed);
        Host.Set(Weather + "Fog density", "0.35"); Host.Wait(1f);
        // If the delay ran from the first change at 0 s, 0.4 would already be on disk by about 1.5
        // s. Finding no 0.4 at 2.4 s but finding it at 2.6 s shows that each change restarts a
        // delay of roughly 1.5 s.
        Host.Set(Weather + "Fog density", "0.4"); Host.Wait(1.4f);
        Assert.DoesNotContain("P_Fog = 0.4", File.ReadAllText(Prefs));
        Host.Wait(0.2f);
        Assert.Contains("P_Fog = 0.4\n", File.ReadAllText(Prefs));
    }

    [Fact]
    public void ANewLevelIsCapturedRestoredAndItsCameraBound()
    {
        Host.UnloadLevel();
        Host.LoadLevel();
        // These values are read before any Wait, so the mod has not yet run on the new level.
        var own = Level();
        // 0b1000 sets only bit 3, so the camera sees volumes on layer 3 only, and the mod must
        // move its volume onto that layer.
        Host.Camera.GetComponent<UniversalAdditionalCameraData>().volumeLayerMask = new LayerMask { value = 0b1000 };
        Host.Wait(3f);
        Assert.Equal(AmbientMode.Trilight, RenderSettings.ambientMode);
        Assert.True(Host.Camera.GetComponent<UniversalAdditionalCameraData>().renderPostProcessing);
        Assert.Equal(3, Host.Volume.gameObject.layer);
        Host.Set(Enabled, "false"); Host.Wait(2f);
        Assert.Equal(own, Level());
    }
}
