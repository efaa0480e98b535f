// Stand-in for Unity's logging, audio, assets, scenes and UI canvas: plain objects, console output.
using System;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }
        public int frequency { get; private set; }
        public int channels { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, channels = channels, frequency = frequency, length = (float)lengthSamples / frequency };
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float spatialBlend;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Play is called again with no clip; Unity clears it once the
        /// clip has finished.
        /// </summary>
        public void Play() => isPlaying = clip != null;
    }

    public class Sprite : Object { }
    public class Texture : Object { }
    public class Shader : Object { }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Stand-in: no scene content is loaded; only the load is announced.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) =>
            sceneLoaded?.Invoke(new Scene { name = sceneName }, mode);
    }
}
