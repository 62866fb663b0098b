// Starts the mod once per test run, as the loader does, through the example host: preferences in a
// temporary file that an earlier session left with an out-of-range value, a level, frames.
using System;
using System.IO;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("mod")]
public sealed class ModCollection : ICollectionFixture<Mod> { }

public sealed class Mod : IDisposable
{
    public const string W = "WeatherControl/", Enabled = W + "Enabled", Clock = W + "Time of day/", Weather = W + "Weather/",
        Clouds = W + "Clouds/", Sky = W + "Sky/", Lighting = W + "Lighting/", Presets = W + "Presets/";
    public static readonly string Prefs = Path.Combine(Path.GetTempPath(), "wc-tests-" + Guid.NewGuid().ToString("N") + ".cfg");
    public static float LoadedTransitionSpeed;

    public Mod()
    {
        File.WriteAllText(Prefs, "[WeatherControl]\nP_TransitionSpeed = 50\n");
        MelonPreferences.FilePath = Prefs;
        Host.Load();
        LoadedTransitionSpeed = Value(Clock + "Transition speed");
        Host.LoadLevel();
        Host.Wait(2f);
    }

    public void Dispose() => File.Delete(Prefs);

    /// <summary>Back to a known state: enabled, no roof, the globals as the tests expect, then Default settings.</summary>
    public static void Reset()
    {
        Host.Set(Enabled, "true");
        Host.Roof(false);
        Host.Set(Clock + "Auto time flow", "false");
        Host.Set(Clock + "Transition speed", "5");
        Host.Set(Weather + "Hide rain/snow indoors", "true");
        Host.Set(Weather + "Weather sounds", "true");
        Host.Set(Weather + "Sound volume", "0.6");
        Host.Press(W + "Default settings");
        Host.Wait(2f);
    }

    public static float Value(string path) => ((FloatElement)Host.Find(path)).Value;

    /// <summary>The level's lighting that the mod captures and restores.</summary>
    public static (UnityEngine.Rendering.AmbientMode, Color, Color, Color, bool, float, Color, Color, float, Quaternion) Level() =>
        (RenderSettings.ambientMode, RenderSettings.ambientSkyColor, RenderSettings.ambientEquatorColor, RenderSettings.ambientGroundColor,
         RenderSettings.fog, RenderSettings.fogDensity, RenderSettings.fogColor, Host.Sun.color, Host.Sun.intensity, Host.Sun.transform.rotation);

    /// <summary>Where the sun light points at an hour: away from the sun by day, from the moon's side by night.</summary>
    public static Vector3 SunForward(float hour, float skyRotation = 0f)
    {
        float el = WeatherControl.Astro.Elev(hour);
        var dir = WeatherControl.Astro.Dir(el, WeatherControl.Astro.Az(hour) + skyRotation);
        return el > 0f ? -dir : dir;
    }

    public static void Near(Vector3 want, Vector3 got, float tol = 0.002f) =>
        Assert.True((want - got).magnitude < tol, $"want {want}, got {got}");
}
