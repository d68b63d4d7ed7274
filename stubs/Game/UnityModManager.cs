// Stand-in for Unity Mod Manager: its mod list, settings, drawing and loading of the mods in the game's Mods folder.
using System.Reflection;
using System.Text.Json;
using System.Xml.Serialization;
using UnityEngine;

namespace UnityModManagerNet
{
    public static class UnityModManager
    {
        public static List<ModEntry> modEntries = new();
        public static string modsPath;

        public static void Load()
        {
            modsPath = Path.GetFullPath("Mods");
            modEntries = Directory.GetDirectories(modsPath).Where(dir => File.Exists(Path.Combine(dir, "Info.json"))).Select(ModEntry.Read).ToList();
            foreach (var entry in modEntries.Where(entry => entry.Info.EntryMethod != null))
            {
                var method = entry.Info.EntryMethod;
                var dot = method.LastIndexOf('.');
                var type = Assembly.LoadFrom(Path.Combine(entry.Path, entry.Info.Id + ".dll")).GetType(method[..dot]);
                type.GetMethod(method[(dot + 1)..], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, new object[] { entry });
                // Each mod with an entry method is switched on right after it loads; UMM instead
                // keeps whether each mod is enabled between runs.
                entry.OnToggle(entry, true);
            }
        }

        public class ModInfo
        {
            public string Id;
            public string DisplayName;
            public string Version;
            public string EntryMethod;
        }

        public class ModEntry
        {
            public string Path;
            public ModInfo Info;
            public ModLogger Logger;
            public Func<ModEntry, bool, bool> OnToggle;
            public Action<ModEntry> OnGUI;
            public Action<ModEntry> OnSaveGUI;

            public static ModEntry Read(string path)
            {
                var info = JsonSerializer.Deserialize<ModInfo>(File.ReadAllText(System.IO.Path.Combine(path, "Info.json")), new JsonSerializerOptions { IncludeFields = true });
                return new ModEntry { Path = path, Info = info, Logger = new ModLogger { Id = info.Id } };
            }

            public class ModLogger
            {
                public string Id;

                public void Log(string str) => Console.WriteLine($"[{Id}] {str}");
            }
        }

        public class ModSettings
        {
            public virtual void Save(ModEntry modEntry) => Save(this, modEntry);

            public static void Save<T>(T data, ModEntry modEntry) where T : ModSettings
            {
                using var writer = new StreamWriter(Path.Combine(modEntry.Path, "Settings.xml"));
                new XmlSerializer(data.GetType()).Serialize(writer, data);
            }

            public static T Load<T>(ModEntry modEntry) where T : ModSettings, new()
            {
                var path = Path.Combine(modEntry.Path, "Settings.xml");
                if (!File.Exists(path)) return new T();
                using var reader = File.OpenRead(path);
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }

    public interface IDrawable
    {
        void OnChange();
    }

    public class DrawAttribute : Attribute
    {
        public string Label;

        public DrawAttribute(string label) => Label = label;
    }

    public static class Extensions
    {
        public static void Draw<T>(this T instance, UnityModManager.ModEntry modEntry) where T : IDrawable
        {
            // Only bool fields with a Draw attribute become toggles here, while UMM also draws
            // fields of other types.
            foreach (var field in typeof(T).GetFields().Where(field => field.FieldType == typeof(bool)))
            {
                var draw = field.GetCustomAttribute<DrawAttribute>();
                if (draw == null) continue;
                var value = (bool)field.GetValue(instance);
                if (GUILayout.Toggle(value, draw.Label) == value) continue;
                field.SetValue(instance, !value);
                instance.OnChange();
            }
        }
    }
}
