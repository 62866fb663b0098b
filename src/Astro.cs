/*
 * Turns a clock hour into sun elevation, azimuth, direction and tint, and samples parallel
 * keyframe tables into a SkyKey; everything is static and stateless.
 */
namespace WeatherControl;

using UnityEngine;

internal static class Astro
{
    /// <summary>
    /// Day arc from 6 to 19 peaks at 65 degrees at 12.5; night hours count from 19, so the -45
    /// trough falls at 0.5.
    /// </summary>
    public static float Elev(float h) { if (h >= 6f && h <= 19f) return 65f * Mathf.Sin(Mathf.PI * (h - 6f) / 13f); float n = h > 19f ? h - 19f : h + 5f; return -45f * Mathf.Sin(Mathf.PI * n / 11f); }
    /// <summary>
    /// Azimuth keeps rising through the night, reaching 440 just before 6, so it is not wrapped to
    /// 0–360.
    /// </summary>
    public static float Az(float h) { if (h >= 6f && h <= 19f) return Mathf.Lerp(80f, 280f, (h - 6f) / 13f); float n = h > 19f ? h - 19f : h + 5f; return 280f + 160f * (n / 11f); }
    /// <summary>
    /// Unit vector, y up; azimuth 0 points along +z, 90 along +x.
    /// </summary>
    public static Vector3 Dir(float elDeg, float azDeg) { float el = elDeg * Mathf.Deg2Rad, az = azDeg * Mathf.Deg2Rad; return new Vector3(Mathf.Cos(el) * Mathf.Sin(az), Mathf.Sin(el), Mathf.Cos(el) * Mathf.Cos(az)); }
    public static Vector3 SunTint(float el) => Vector3.Lerp(new Vector3(1f, 0.45f, 0.18f), new Vector3(1f, 0.95f, 0.85f), U.Sm(0f, 28f, el));

    /// <summary>
    /// Keyframe hours; each table has one entry per hour, and its last entry repeats its first, so
    /// 24 meets 0 smoothly.
    /// </summary>
    private static readonly float[] H  = { 0f, 4.5f, 5.75f, 6.5f, 8f, 12.5f, 16.5f, 18.2f, 19f, 19.75f, 21f, 24f };
    private static readonly Vector3[] Z  = { new(.02f,.035f,.10f), new(.025f,.045f,.12f), new(.13f,.18f,.36f),  new(.33f,.48f,.76f),
                                             new(.28f,.50f,.88f), new(.15f,.37f,.82f), new(.19f,.39f,.80f), new(.26f,.36f,.66f),
                                             new(.18f,.20f,.45f), new(.06f,.07f,.20f), new(.025f,.04f,.11f), new(.02f,.035f,.10f) };
    private static readonly Vector3[] Hr = { new(.05f,.075f,.16f), new(.07f,.10f,.20f), new(.62f,.40f,.42f), new(1f,.62f,.38f),
                                             new(.76f,.83f,.93f), new(.62f,.78f,.95f), new(.70f,.79f,.90f), new(1f,.58f,.28f),
                                             new(.95f,.36f,.21f), new(.42f,.19f,.26f), new(.075f,.095f,.17f), new(.05f,.075f,.16f) };
    private static readonly float[] Ev = { -1.9f, -1.8f, -1.1f, -.35f, 0f, 0f, 0f, -.30f, -.8f, -1.5f, -1.8f, -1.9f };
    private static readonly Vector3[] F = { new(.62f,.76f,1f), new(.64f,.78f,1f), new(.85f,.82f,.98f), new(1f,.90f,.80f),
                                             new(1f,.98f,.94f), new(1f,1f,1f), new(1f,.98f,.94f), new(1f,.88f,.76f),
                                             new(1f,.76f,.70f), new(.8f,.74f,.95f), new(.64f,.76f,1f), new(.62f,.76f,1f) };
    private static readonly float[] St = { 1f, 1f, .45f, 0f, 0f, 0f, 0f, 0f, .05f, .6f, 1f, 1f };

    public static void Sample(float h, SkyKey o)
    {
        h = Mathf.Repeat(h, 24f);
        // The bound keeps i at most 10 so i+1 is valid; h=13 selects segment 5.
        int i = 0; while (i < H.Length - 2 && h >= H[i + 1]) i++;
        float t = (h - H[i]) / (H[i + 1] - H[i]);
        // Eases so channels have zero slope at keys: h=13 gives t=0.125, eased to about 0.043.
        t = t * t * (3f - 2f * t);
        o.zen = Vector3.Lerp(Z[i], Z[i + 1], t); o.hor = Vector3.Lerp(Hr[i], Hr[i + 1], t); o.filter = Vector3.Lerp(F[i], F[i + 1], t);
        o.ev = Mathf.Lerp(Ev[i], Ev[i + 1], t); o.stars = Mathf.Lerp(St[i], St[i + 1], t);
    }
}
