/*
 * Tests Params and Astro directly, without running frames. Set clamps and rounds each parameter,
 * and Serialize and Deserialize round-trip a semicolon-separated Key=value record that leaves out
 * the global settings. Astro's sun arc is pinned at a few hours.
 */
using WeatherControl;
using Xunit;

[Collection("mod")]
public class ParamsTests
{
    [Fact]
    public void SetClampsToTheRangeAndRoundsBoolsAndEnums()
    {
        Params.Set(P.Hour, 30f); Assert.Equal(24f, Params.Get(P.Hour));
        Params.Set(P.Contrast, -80f); Assert.Equal(-50f, Params.Get(P.Contrast));
        Params.Set(P.Hour, 7.3f); Assert.Equal(7.3f, Params.Get(P.Hour));
        // Enum values round to the nearest whole number: 3.6 gives 4, and 2.5 giving 2 fits
        // rounding half to even.
        Params.Set(P.CloudStyle, 2.5f); Assert.Equal(2f, Params.Get(P.CloudStyle));
        Params.Set(P.CloudStyle, 3.6f); Assert.Equal(4f, Params.Get(P.CloudStyle));
        Params.Set(P.BloomManual, 0.7f); Assert.True(Params.Bool(P.BloomManual)); Assert.Equal(1f, Params.Get(P.BloomManual));
    }

    [Fact]
    public void SerializeThenDeserializeGivesTheValuesBackAndLeavesGlobalsOut()
    {
        Params.ResetAll();
        Params.Set(P.Rain, 0.45f); Params.Set(P.Hour, 18.4f); Params.Set(P.SkyStyle, 7f); Params.Set(P.SoundVolume, 0.3f);
        string rec = Params.Serialize();
        Assert.DoesNotContain("SoundVolume", rec);
        Assert.DoesNotContain("TransitionSpeed", rec);

        Params.ResetAll(); Params.Set(P.SoundVolume, 0.9f);
        // Deserialize leaves the global SoundVolume alone, so the 0.9 set after ResetAll survives.
        Params.Deserialize(rec);
        Assert.Equal(0.45f, Params.Get(P.Rain)); Assert.Equal(18.4f, Params.Get(P.Hour)); Assert.Equal(7f, Params.Get(P.SkyStyle));
        Assert.Equal(0.9f, Params.Get(P.SoundVolume));
    }

    [Fact]
    public void ABadRecordLoadsWhatItCanAndDefaultsTheRest()
    {
        Params.Set(P.Snow, 0.8f);
        // Fields that are missing or unreadable fall back to defaults. The unknown key, the empty
        // key and the bare Wind are skipped, Fog=abc gives the default 0, Hour 99 clamps to 24,
        // and Snow, being absent, drops from 0.8 to 0.
        Params.Deserialize("Rain=0.5;Bogus=1;Fog=abc;Hour=99;=3;Wind");
        Assert.Equal(0.5f, Params.Get(P.Rain));
        Assert.Equal(0f, Params.Get(P.Fog));
        Assert.Equal(24f, Params.Get(P.Hour));
        Assert.Equal(0f, Params.Get(P.Snow));
        Assert.Equal(0.15f, Params.Get(P.Wind));
    }

    [Fact]
    public void BuiltinKnowsItsPresetsAndGivesAnUnknownNameNothing()
    {
        foreach (var name in Params.BuiltinNames) Assert.NotEqual("", Params.Builtin(name));
        Assert.StartsWith("Hour=14;", Params.Builtin("Rain"));
        Assert.Equal("", Params.Builtin("Tornado"));
    }
}

public class AstroTests
{
    [Fact]
    public void TheSunRisesAtSixPeaksAtHalfPastTwelveAndSetsAtSeven()
    {
        // From 6 to 12.5 h the sun climbs 65 degrees and swings 100 degrees of azimuth, from 80 to
        // 180. The afternoon mirrors this, reaching 280 at 19 h.
        Assert.Equal(0f, Astro.Elev(6f), 3); Assert.Equal(65f, Astro.Elev(12.5f), 3); Assert.Equal(0f, Astro.Elev(19f), 3);
        Assert.Equal(80f, Astro.Az(6f), 3); Assert.Equal(180f, Astro.Az(12.5f), 3); Assert.Equal(280f, Astro.Az(19f), 3);
    }

    [Fact]
    public void TheNightArcBottomsAtHalfPastMidnightAndRunsOnAcrossMidnight()
    {
        Assert.Equal(-45f, Astro.Elev(0.5f), 3);
        Assert.True(Astro.Elev(22f) < 0f && Astro.Elev(3f) < 0f);
        Assert.Equal(Astro.Elev(0f), Astro.Elev(23.999f), 2);
        Assert.Equal(Astro.Az(0f), Astro.Az(23.999f), 1);
        // Azimuth keeps rising through the night, from 280 at 19 h to 360 at 0.5 h and on toward
        // 440 just before 6 h. It then drops by 360 to 80 at sunrise.
        Assert.Equal(360f, Astro.Az(0.5f), 3);
        Assert.Equal(Astro.Az(6f) + 360f, Astro.Az(5.999f), 1);
    }
}
