// Stand-in for Unity's audio, particles, animation and scenes (UnityEngine): they keep their state and play nothing.
using System;
using System.Linq;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offsetSamples)
        {
            Array.Copy(d, 0, data, offsetSamples * channels, Math.Min(d.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }


    public class AudioSource : Behaviour
    {
        float startedAt = -1f;
        public AudioClip clip { get; set; }
        /// <summary>
        /// Nothing here starts playback on its own, so a source stays silent until Play is called,
        /// even though this defaults to true as in Unity.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        /// <summary>
        /// Playback is worked out from the clip's length and pitch against Time.time, not from
        /// audio that actually plays.
        /// </summary>
        public bool isPlaying => startedAt >= 0f && clip != null && (loop || Time.time - startedAt < clip.length / Math.Max(0.01f, Math.Abs(pitch)));
        public float time => isPlaying ? Time.time - startedAt : 0f;
        public void Play() => startedAt = Time.time;
        public void Stop() => startedAt = -1f;
        /// <summary>
        /// Pause discards the position here, just as Stop does; Unity keeps the position so that
        /// UnPause can resume from it.
        /// </summary>
        public void Pause() => startedAt = -1f;
        /// <summary>
        /// These calls do nothing here, where Unity plays the clip; the same holds for
        /// PlayClipAtPoint below.
        /// </summary>
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 position, float volume) { }
    }

    public class AudioListener : Behaviour { }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
    }

    /// <summary>Counts live particles from emission and lifetime; draws nothing.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        internal bool playing, loopFlag = true, playOnAwakeFlag = true, emissionOn = true;
        internal float lifetime = 5f, speed = 5f, size = 1f, rate = 10f, gravity, duration = 5f;
        internal int maxCount = 1000;
        internal Color tint = Color.white;
        internal ParticleSystemSimulationSpace space;
        int emitted;

        public bool isPlaying => playing;
        /// <summary>
        /// The system starts out not playing even though playOnAwakeFlag is true, whereas Unity
        /// starts such a system by itself; Play also ignores the children flag.
        /// </summary>
        public void Play() => playing = true;
        public void Play(bool withChildren) => playing = true;
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) { playing = false; if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) emitted = 0; }
        public void Clear() => emitted = 0;
        public void Clear(bool withChildren) => emitted = 0;
        public void Emit(int count) => emitted += count;
        public void Pause() => playing = false;
        /// <summary>
        /// Simulate does nothing here, where Unity advances the system by the given time.
        /// </summary>
        public void Simulate(float t) { }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        public struct MinMaxCurve
        {
            public float constant;
            public AnimationCurve curve;
            public float curveMultiplier;
            public ParticleSystemCurveMode mode;
            public MinMaxCurve(float constant) { this.constant = constant; curve = null; curveMultiplier = 1f; mode = ParticleSystemCurveMode.Constant; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constant = multiplier; this.curve = curve; curveMultiplier = multiplier; mode = ParticleSystemCurveMode.Curve; }
            /// <summary>
            /// Only the maximum is kept here, while Unity's two-constants mode also keeps the
            /// minimum.
            /// </summary>
            public MinMaxCurve(float min, float max) { constant = max; curve = null; curveMultiplier = 1f; mode = ParticleSystemCurveMode.TwoConstants; }
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v);
        }
        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }
        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public bool playOnAwake { get => ps.playOnAwakeFlag; set => ps.playOnAwakeFlag = value; }
            public bool loop { get => ps.loopFlag; set => ps.loopFlag = value; }
            public float duration { get => ps.duration; set => ps.duration = value; }
            /// <summary>
            /// These setters keep only value.constant, so any curve, multiplier or two-constants
            /// range is lost, unlike Unity.
            /// </summary>
            public MinMaxCurve startLifetime { get => ps.lifetime; set => ps.lifetime = value.constant; }
            public MinMaxCurve startSpeed { get => ps.speed; set => ps.speed = value.constant; }
            public MinMaxCurve startSize { get => ps.size; set => ps.size = value.constant; }
            public MinMaxGradient startColor { get => ps.tint; set => ps.tint = value.color; }
            public MinMaxCurve gravityModifier { get => ps.gravity; set => ps.gravity = value.constant; }
            public int maxParticles { get => ps.maxCount; set => ps.maxCount = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.space; set => ps.space = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.emissionOn; set => ps.emissionOn = value; }
            public MinMaxCurve rateOverTime { get => ps.rate; set => ps.rate = value.constant; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            /// <summary>
            /// The values live in the struct copy rather than on the particle system, so they are
            /// lost on the next read of the module; in Unity the setters write through to the
            /// system.
            /// </summary>
            public bool enabled { get; set; }
            public ParticleSystemShapeType shapeType { get; set; }
            public float radius { get; set; }
            public float angle { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get; set; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        /// <summary>
        /// SetFloat does nothing here, where Unity sets the animator parameter of that name.
        /// </summary>
        public void SetFloat(string name, float value) { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int id;
        public string name { get; internal set; }
        public int handle => id;
        public bool IsValid() => id != 0;
        public static bool operator ==(Scene a, Scene b) => a.id == b.id;
        public static bool operator !=(Scene a, Scene b) => a.id != b.id;
        public override bool Equals(object o) => o is Scene s && s.id == id;
        public override int GetHashCode() => id;
    }

    public static class SceneManager
    {
        static Scene active = new Scene { id = 1, name = "Battle" };
        static readonly Scene keep = new Scene { id = -1, name = "DontDestroyOnLoad" };
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static Scene SceneOf(GameObject go) => go.transform.root.gameObject.persistent ? keep : active;

        /// <summary>Unloads the active scene's objects (all but those kept across loads) and makes a new one active.</summary>
        public static void LoadScene(string sceneName)
        {
            Scene old = active;
            // The old scene's objects are destroyed at once, during this call, whereas Unity
            // finishes LoadScene in the next frame; any name is accepted, which Unity does not do
            // for a scene missing from the build.
            Engine.UnloadScene();
            sceneUnloaded?.Invoke(old);
            active = new Scene { id = old.id + 1, name = sceneName };
            Time.levelLoadTime = Time.time;
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
            activeSceneChanged?.Invoke(old, active);
        }
    }
}

namespace UnityEngine.AI
{
    /// <summary>The mod imports this namespace and uses nothing from it.</summary>
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
}

namespace UnityEngine.Assertions
{
    public static class Assert
    {
    }
}
