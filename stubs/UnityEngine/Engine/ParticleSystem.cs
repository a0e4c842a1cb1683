// Stand-in for Unity's ParticleSystem: whether it plays; nothing is emitted or drawn.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;

        /// <summary>Unity's overload beside Play(); a lookup by name alone finds both.</summary>
        public void Play(bool withChildren) => isPlaying = true;
    }
}
