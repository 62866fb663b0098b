/*
 * Holds sky, sun and moon, cloud, fog, wind and lightning-flash values as public mutable fields
 * with defaults, and has no logic of its own.
 */
using UnityEngine;

namespace WeatherControl;

internal sealed class SkyState
{
    public Vector3 pos, zen, hor, gnd;
    public float sunGlow, moonGlow, sunAlpha, moonAlpha, starAlpha;
    /// <summary>
    /// Colors are stored as Vector3 RGB triples; glow defaults are warm for the sun and cool for
    /// the moon.
    /// </summary>
    public Vector3 sunCol = Vector3.one, glowCol = new Vector3(1f, 0.8f, 0.55f), moonGlowCol = new Vector3(0.45f, 0.55f, 0.9f);
    public float cloudAmt, fogAmt;
    public float cloudOpacity = 0.92f, cloudSize = 1f, cloudHigh = 0.5f, cloudSoft = 1f;
    public Vector3 cloudCol = Vector3.one;
    public Vector3 fogCol = new Vector3(0.6f, 0.65f, 0.7f);
    public int cloudStyle;
    public Vector3 sunDir = Vector3.up, moonDir = Vector3.down;
    public float flash;
    public Vector3 flashCol = new Vector3(0.75f, 0.8f, 1f);
    public float rotation;
    public float radius = 500f;
    public float alpha = 1f, skyHour, skyMul = 1f;
    public float windX, windZ;
    public float dt;
    public Vector3 comp = Vector3.one;
}
