// Stand-in for the Unity engine: the members of UnityEngine and UnityEngine.Networking that the mod and the host call.
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public void StartCoroutine(IEnumerator routine)
        {
            // Unlike Unity, which steps a coroutine once per frame and returns a Coroutine, this
            // stub runs the routine to its end inside the call and prints any exception.
            try
            {
                while (routine.MoveNext()) { }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
    }

    /// <summary>
    /// Values live only in memory here, unlike Unity, which keeps them between runs.
    /// </summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, int> values = new();

        public static int GetInt(string key) => values.GetValueOrDefault(key);

        public static void SetInt(string key, int value) => values[key] = value;

        public static void DeleteKey(string key) => values.Remove(key);
    }

    public static class Application
    {
        public static bool quit;

        public static string dataPath => Path.GetFullPath("A Dance of Fire and Ice_Data");

        public static void OpenURL(string url) => Console.WriteLine("OpenURL " + url);

        public static void Quit() => quit = true;
    }

    public static class Time
    {
        static readonly Stopwatch watch = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)watch.Elapsed.TotalSeconds;
    }

    public class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        public static readonly List<string> shown = new();
        public static string click;
        public static string typed;

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            shown.Add("[" + text + "]");
            return Clicked(text);
        }

        public static GUILayoutOption Width(float width) => new();

        public static void Label(string text) => shown.Add(text);

        public static string TextField(string text)
        {
            text = typed ?? text;
            typed = null;
            shown.Add("<" + text + ">");
            return text;
        }

        public static bool Toggle(bool value, string text)
        {
            value ^= Clicked(text);
            shown.Add((value ? "[x] " : "[ ] ") + text);
            return value;
        }

        public static void BeginHorizontal() { }

        public static void EndHorizontal() { }

        static bool Clicked(string text)
        {
            if (click != text) return false;
            click = null;
            return true;
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data = Array.Empty<byte>();

        public string text => Encoding.UTF8.GetString(data);
    }

    public class UnityWebRequest
    {
        static readonly HttpClient client = new();
        string url;
        public string error;
        public DownloadHandler downloadHandler = new();

        public static UnityWebRequest Get(string url) => new() { url = url };

        /// <summary>
        /// Blocks until the whole response is read and returns null, unlike Unity, which returns an
        /// operation that finishes later.
        /// </summary>
        public object SendWebRequest()
        {
            try
            {
                var response = client.GetAsync(url).Result;
                downloadHandler.data = response.Content.ReadAsByteArrayAsync().Result;
                if ((int)response.StatusCode >= 400) error = "HTTP " + (int)response.StatusCode;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return null;
        }
    }
}
