/*
 * Checks the weather effects through the per-name counts in Host.Drawn and the per-name volumes in
 * Host.Sounds after presets and settings change. It covers rain and snow counts, roofs from
 * colliders above the camera, lightning flashes and the ambient sound loops.
 */
using UnityEngine;
using WeatherControl;
using Xunit;
using static Mod;

[Collection("mod")]
public class WeatherFxTests
{
    public WeatherFxTests() => Reset();

    [Fact]
    public void RainDrawsStreaksAndNoRainDrawsNone()
    {
        Assert.False(Host.Drawn().ContainsKey("WC_Rain"));
        Host.Press(Weather + "Rain");
        Host.Wait(1f);
        Assert.InRange(Host.Drawn()["WC_Rain"], 700, 750);
        Host.Press(Weather + "Clear");
        Host.Wait(2f);
        Assert.False(Host.Drawn().ContainsKey("WC_Rain"));
    }

    [Fact]
    public void SnowDrawsFlakes()
    {
        Host.Press(Weather + "Snow");
        Host.Wait(1f);
        Assert.InRange(Host.Drawn()["WC_Snow"], 600, 630);
    }

    [Fact]
    public void ARoofHidesRainOnlyWhileHideIndoorsIsOn()
    {
        Host.Press(Weather + "Heavy rain");
        Host.Roof(true);
        Host.Wait(6f);
        Assert.False(Host.Drawn().ContainsKey("WC_Rain"));
        Host.Set(Weather + "Hide rain/snow indoors", "false");
        Host.Wait(2f);
        // With the setting off, Heavy rain under the roof must draw over 1000 streaks, more than
        // plain Rain's 700 to 750.
        Assert.True(Host.Drawn()["WC_Rain"] > 1000);
    }

    [Fact]
    public void NeitherTheRigItselfNorAnIgnoreRaycastLayerIsARoof()
    {
        Host.Set(Weather + "Snow intensity", "1");
        var hat = new GameObject("Hat");
        hat.transform.SetParent(Host.Camera.transform, false);
        hat.transform.position = Host.Camera.transform.position + Vector3.up * 1f;
        hat.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
        // Both boxes sit above the camera where a roof would be. The hat is parented to the
        // camera, so it belongs to the rig, and layer 2 is Ignore Raycast.
        var trigger = new GameObject("Trigger") { layer = 2 };
        trigger.transform.position = Host.Camera.transform.position + Vector3.up * 5f;
        trigger.AddComponent<BoxCollider>();
        Host.Wait(6f);
        // Both are destroyed before the assert so they do not stay in the shared scene for later
        // tests.
        Object.Destroy(hat); Object.Destroy(trigger);
        Assert.True(Host.Drawn()["WC_Snow"] > 850);
    }

    [Fact]
    public void ThunderFlashesThenRumblesAndNoThunderNeverFlashes()
    {
        // Before any storm the flash must stay at 0 on every step.
        for (int i = 0; i < 10 * 72; i++) { Host.Wait(Host.Step); Assert.Equal(0f, WeatherFx.Flash); }
        Host.Press(Weather + "Storm");
        int frames = 0;
        while (WeatherFx.Flash == 0f && frames++ < 30 * 72) Host.Wait(Host.Step);
        Assert.InRange(WeatherFx.Flash, 0.4f, 0.8f);
        Host.Wait(0.3f);
        Assert.Equal(0f, WeatherFx.Flash);
        // The thunder sound must start within about three seconds of the flash.
        Host.Wait(2.8f);
        Assert.True(Host.Sounds().ContainsKey("WC_Thunder"));
    }

    [Fact]
    public void SoundsFollowRainAndVolumeAndStopWithWeatherSoundsOff()
    {
        Host.Press(Weather + "Rain");
        Host.Wait(1f);
        // 0.5 × 0.6 = 0.3: the rain loop's level is scaled by the 0.6 sound volume, which Sound
        // volume 1 then replaces. The wind loop scales the default wind of 0.15 the same way.
        Assert.Equal(0.5f * 0.6f, Host.Sounds()["WC_RainLoop"], 3);
        Assert.Equal(0.15f * 0.6f, Host.Sounds()["WC_WindLoop"], 3);
        Host.Set(Weather + "Sound volume", "1");
        Host.Wait(Host.Step);
        Assert.Equal(0.5f, Host.Sounds()["WC_RainLoop"], 3);
        Host.Set(Weather + "Weather sounds", "false");
        Host.Wait(Host.Step);
        // With weather sounds off, no loop remains after a single step.
        Assert.Empty(Host.Sounds());
    }
}
