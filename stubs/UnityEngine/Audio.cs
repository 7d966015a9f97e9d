// Stand-in for the Unity engine's audio (AudioSource, AudioClip, AudioListener) and animation
// (Animator, RuntimeAnimatorController), written from how the game calls them. Nothing is heard or
// animated: members keep their values; a source counts as playing between Play and Stop.
namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class AudioClip : Object { }

    public class AudioListener : Behaviour { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1;
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public class RuntimeAnimatorController : Object { }

    /// <summary>Keeps its controller and settings; it knows no states.</summary>
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1;
        public static int StringToHash(string name)
        {
            unchecked { int h = 17; foreach (char c in name ?? "") h = h * 31 + c; return h; }
        }
        public bool HasState(int layerIndex, int stateID) => false;
        public void Play(string stateName, int layer, float normalizedTime) { }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer, float fixedTimeOffset) { }
        public void Rebind() { }
        public void Update(float deltaTime) { }
    }
}
