// Stand-in for UnityEngine's assets: Mesh, Texture2D, Material, Shader, AudioClip and AudioSource.
// Nothing is drawn or played; each holds what is assigned. As in Unity, a mesh or texture keeps a
// copy of the data it is given, so later edits to the caller's array reach it only when assigned again.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public sealed class Mesh : Object
    {
        private Il2CppStructArray<Vector3> _vertices = new Il2CppStructArray<Vector3>(0);
        private Il2CppStructArray<Vector2> _uv = new Il2CppStructArray<Vector2>(0);
        private Il2CppStructArray<int> _triangles = new Il2CppStructArray<int>(0);
        private Il2CppStructArray<Color32> _colors32 = new Il2CppStructArray<Color32>(0);

        /// <summary>
        /// These getters return the mesh's own array, so writes into it change the mesh; Unity's
        /// getters hand back a fresh copy on each call.
        /// </summary>
        public Il2CppStructArray<Vector3> vertices { get => _vertices; set => _vertices = value.Copy(); }
        public Il2CppStructArray<Vector2> uv { get => _uv; set => _uv = value.Copy(); }
        /// <summary>
        /// No range check here; Unity rejects triangles whose indices pass the vertex count.
        /// </summary>
        public Il2CppStructArray<int> triangles { get => _triangles; set => _triangles = value.Copy(); }
        public Il2CppStructArray<Color32> colors32 { get => _colors32; set => _colors32 = value.Copy(); }
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = _vertices[0], hi = _vertices[0];
            for (int i = 1; i < _vertices.Length; i++)
            {
                var v = _vertices[i];
                lo = new Vector3(Mathf.Min(lo.x, v.x), Mathf.Min(lo.y, v.y), Mathf.Min(lo.z, v.z));
                hi = new Vector3(Mathf.Max(hi.x, v.x), Mathf.Max(hi.y, v.y), Mathf.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Il2CppStructArray<Color32> _px;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { _px = new Il2CppStructArray<Color32>(width * height); }

        public void SetPixels32(Il2CppStructArray<Color32> colors) { _px = colors.Copy(); }
        public Il2CppStructArray<Color32> GetPixels32() => _px.Copy();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a shader here; Unity's Shader.Find returns null for a shader it can't
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; color = source.color; mainTexture = source.mainTexture;
            mainTextureOffset = source.mainTextureOffset; renderQueue = source.renderQueue;
        }

        public Shader shader { get; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureOffset { get; set; }
        public int renderQueue { get; set; } = 3000;
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, _data = new float[lengthSamples * channels], length = (float)lengthSamples / frequency };

        public float length { get; private set; }

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            for (int i = 0; i < data.Length && offsetSamples + i < _data.Length; i++) _data[offsetSamples + i] = data[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        private float _end = float.MinValue;

        // A clip that doesn't loop stops by itself once its length has played.
        public bool isPlaying => clip != null && (loop || Time.realtimeSinceStartup < _end) && _end != float.MinValue;
        public void Play() { _end = Time.realtimeSinceStartup + (clip != null ? clip.length : 0f); }
        public void Stop() { _end = float.MinValue; }
    }
}
