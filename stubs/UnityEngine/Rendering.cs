// Stand-in for the Unity engine's renderer, light, curve and frame-time types; nothing is drawn.
using System.Linq;

namespace UnityEngine
{
    public sealed class Material : Object
    {
        public Material(string name)
        {
            this.name = name;
        }
    }

    public class Renderer : Component
    {
        /// <summary>
        /// The same Material is handed back here, while Unity's material getter gives a copy made
        /// for this renderer.
        /// </summary>
        public Material material { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class Light : Behaviour
    {
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }

        public float time { get; }
        public float value { get; }
    }

    /// <summary>
    /// Straight lines between the keys.
    /// </summary>
    public sealed class AnimationCurve
    {
        private readonly Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            _keys = keys.OrderBy(key => key.time).ToArray();
        }

        public float Evaluate(float time)
        {
            if (time <= _keys[0].time)
            {
                return _keys[0].value;
            }

            for (int i = 1; i < _keys.Length; i++)
            {
                if (time <= _keys[i].time)
                {
                    Keyframe from = _keys[i - 1];
                    Keyframe to = _keys[i];
                    // Unity's curves blend through each key's tangents instead.
                    return from.value + ((to.value - from.value) * (time - from.time) / (to.time - from.time));
                }
            }

            return _keys[_keys.Length - 1].value;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Set by the host for each frame.
        /// </summary>
        public static float deltaTime { get; set; }
    }
}
