/*
 * Holds one full set of sky, lighting, fog, weather and glow values; CopyFrom snapshots another
 * set, and LerpTo moves this one part of the way toward a target, so repeated calls blend between
 * weather looks.
 */
namespace WeatherControl;

using UnityEngine;

internal sealed class Look
{
    public Vector3 zen;
    public Vector3 hor, gnd;
    public Vector3 sunCol;
    public float ev;
    public float contrast;
    public float sat;
    public float stars;
    public Vector3 filter;
    public Vector3 ambSky, ambEq, ambGnd;
    public Vector3 fogCol;
    public float fogDen;
    public Vector3 lightCol;
    public float lightMul;
    public float cloudAmt, rain, snow, wind, fogAmt, thunder;
    public Vector3 cloudCol;
    public float glowSun, glowMoon;
    public float sunVis, moonVis;
    public float refl;

    /// <summary>
    /// Unclamped, unlike Vector3.Lerp, so k outside 0 to 1 extrapolates the float fields while
    /// vector fields stop at the target.
    /// </summary>
    private static float L(float a, float b, float k) => a + (b - a) * k;

    /// <summary>
    /// Copies each field that LerpTo blends; a new field must be added to both methods or it will
    /// not follow a target.
    /// </summary>
    public void CopyFrom(Look o)
    {
        zen = o.zen; hor = o.hor; gnd = o.gnd; sunCol = o.sunCol; filter = o.filter; ambSky = o.ambSky; ambEq = o.ambEq; ambGnd = o.ambGnd;
        fogCol = o.fogCol; lightCol = o.lightCol; cloudCol = o.cloudCol;
        ev = o.ev; contrast = o.contrast; sat = o.sat; stars = o.stars; lightMul = o.lightMul;
        fogDen = o.fogDen; cloudAmt = o.cloudAmt; rain = o.rain; snow = o.snow; wind = o.wind;
        fogAmt = o.fogAmt; thunder = o.thunder;
        glowSun = o.glowSun; glowMoon = o.glowMoon; sunVis = o.sunVis; moonVis = o.moonVis; refl = o.refl;
    }
    /// <summary>
    /// Closes fraction k of each remaining gap, so calling it every frame with a fixed k approaches
    /// the target geometrically: with k=0.1 a gap of 1 shrinks to 0.9, then 0.81.
    /// </summary>
    public void LerpTo(Look t, float k)
    {
        zen = Vector3.Lerp(zen, t.zen, k); hor = Vector3.Lerp(hor, t.hor, k); gnd = Vector3.Lerp(gnd, t.gnd, k);
        sunCol = Vector3.Lerp(sunCol, t.sunCol, k); filter = Vector3.Lerp(filter, t.filter, k);
        ambSky = Vector3.Lerp(ambSky, t.ambSky, k); ambEq = Vector3.Lerp(ambEq, t.ambEq, k); ambGnd = Vector3.Lerp(ambGnd, t.ambGnd, k);
        fogCol = Vector3.Lerp(fogCol, t.fogCol, k); lightCol = Vector3.Lerp(lightCol, t.lightCol, k); cloudCol = Vector3.Lerp(cloudCol, t.cloudCol, k);
        ev = L(ev, t.ev, k); contrast = L(contrast, t.contrast, k); sat = L(sat, t.sat, k); stars = L(stars, t.stars, k);
        lightMul = L(lightMul, t.lightMul, k); fogDen = L(fogDen, t.fogDen, k);
        cloudAmt = L(cloudAmt, t.cloudAmt, k); rain = L(rain, t.rain, k);
        snow = L(snow, t.snow, k); wind = L(wind, t.wind, k); fogAmt = L(fogAmt, t.fogAmt, k); thunder = L(thunder, t.thunder, k);
        glowSun = L(glowSun, t.glowSun, k); glowMoon = L(glowMoon, t.glowMoon, k);
        sunVis = L(sunVis, t.sunVis, k); moonVis = L(moonVis, t.moonVis, k); refl = L(refl, t.refl, k);
    }
}
