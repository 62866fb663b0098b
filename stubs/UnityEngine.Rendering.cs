// Stand-in for UnityEngine.Rendering (Core RP) and UnityEngine.Rendering.Universal (URP): the
// global Volume with its profile and the post-processing components the mod drives. Parameters
// hold a value and an override state; nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates the Core RP and URP volume types: Add builds a component and sets the override
    /// state of its parameter fields, and each parameter just holds what is assigned.
    /// </summary>
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3 }
    public enum ShadowCastingMode { Off = 0, On = 1 }

    public sealed class Volume : Behaviour
    {
        public bool isGlobal { get; set; }
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// A component type the profile already holds is appended again here, whereas Unity throws
        /// InvalidOperationException.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var c = new T();
            foreach (var f in typeof(T).GetFields())
                if (f.GetValue(c) is VolumeParameter p) p.overrideState = overrides;
            components.Add(c);
            return c;
        }
    }

    public class VolumeComponent : ScriptableObject { }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public VolumeParameter(T value) { this.value = value; }
        public T value { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class ColorAdjustments : VolumeComponent
    {
        public readonly VolumeParameter<float> postExposure = new VolumeParameter<float>(0f);
        public readonly VolumeParameter<Color> colorFilter = new VolumeParameter<Color>(Color.white);
        public readonly VolumeParameter<float> contrast = new VolumeParameter<float>(0f);
        public readonly VolumeParameter<float> saturation = new VolumeParameter<float>(0f);
    }

    public sealed class Bloom : VolumeComponent
    {
        public readonly VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
    }

    public sealed class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing { get; set; }
        public LayerMask volumeLayerMask { get; set; } = new LayerMask { value = 1 };
    }
}
