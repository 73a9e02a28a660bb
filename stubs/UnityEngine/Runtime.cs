// Stand-in for the Unity engine (UnityEngine): Debug printing to standard output, Random,
// Application, Resources, ScriptableObject and TextAsset.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Debug
    {
        /// <summary>Stand-in helper: everything logged is also handed here (tests listen).</summary>
        public static event Action<LogType, string> Logged;
        /// <summary>
        /// This is fixed at false here.
        /// </summary>
        public static bool isDebugBuild => false;

        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            string prefix = type == LogType.Log ? "[Info   :   Unity Log] " : type == LogType.Warning ? "[Warning:   Unity Log] " : "[Error  :   Unity Log] ";
            Console.Out.WriteLine(prefix + text);
            Console.Out.Flush();
            Logged?.Invoke(type, text);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
    }

    public static partial class Random
    {
        /// <summary>
        /// The generator starts from a fixed seed, so sequences repeat from run to run unless
        /// InitState is called; Unity seeds its generator differently at each start.
        /// </summary>
        private static System.Random _random = new System.Random(12345);
        public static void InitState(int seed) => _random = new System.Random(seed);
        public static float value => (float)_random.NextDouble();
        /// <summary>Inclusive of both ends, as Unity's float Range is.</summary>
        public static float Range(float min, float max) => min + (float)_random.NextDouble() * (max - min);
        /// <summary>Exclusive of max, as Unity's int Range is.</summary>
        public static int Range(int min, int max) => max > min ? _random.Next(min, max) : min;
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }

    public static partial class Application
    {
        public static bool isBatchMode => false;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version => "0.0.0";
        public static string persistentDataPath { get; set; } = "./saves";
        /// <summary>
        /// This body is empty and the process keeps running.
        /// </summary>
        public static void Quit() { }
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => !o.destroyed).ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(o => !o.destroyed && type.IsInstanceOfType(o)).ToArray();
        /// <summary>
        /// This always gives null here, whatever the path.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CloneCopier.CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)CloneCopier.CreateInstance(type);
    }

    public partial class TextAsset : Object
    {
        public TextAsset() { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty);
    }
}
