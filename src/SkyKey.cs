/*
 * Holds one sampled sky keyframe result, filled in by Astro.Sample.
 */
namespace WeatherControl;

using UnityEngine;

internal sealed class SkyKey { public Vector3 zen, hor, filter; public float ev, stars; }
