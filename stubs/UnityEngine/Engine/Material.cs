// Stand-in for Unity's Material and Shader: a material holds the float properties set on it.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats;

        public Material(Shader shader)
        {
            _floats = new Dictionary<string, float>();
        }

        public Material(Material source)
        {
            name = source.name;
            _floats = new Dictionary<string, float>(source._floats);
        }

        /// <summary>True once the property has a value (in Unity: when the shader declares it).</summary>
        public bool HasProperty(string name) => _floats.ContainsKey(name);

        public float GetFloat(string name) => _floats.TryGetValue(name, out float value) ? value : 0f;

        public void SetFloat(string name, float value) => _floats[name] = value;
    }

    public class Shader : Object
    {
        private Shader() { }

        public static Shader Find(string name) => new Shader { name = name };
    }
}
