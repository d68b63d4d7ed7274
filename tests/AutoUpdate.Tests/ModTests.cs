using UnityEngine;
using UnityModManagerNet;
using Xunit;

namespace AutoUpdate.Tests
{
    public class ModTests : IDisposable
    {
        const string AutoRestartLabel = "모드 업데이트시 자동 재시작(Auto restart after update)";
        readonly string game = Directory.CreateTempSubdirectory().FullName;
        UnityModManager.ModEntry entry;

        public void Dispose()
        {
            entry?.OnToggle(entry, false);
            Directory.Delete(game, true);
        }

        void Load(string settings = "")
        {
            var mod = Path.Combine(game, "Mods", "AutoUpdate");
            Directory.CreateDirectory(mod);
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory.Replace(Path.Combine("tests", "AutoUpdate.Tests"), Path.Combine("src", "AutoUpdate"))))
                File.Copy(file, Path.Combine(mod, Path.GetFileName(file)), true);
            File.WriteAllText(Path.Combine(mod, "Settings.xml"), $"<MainSettings>{settings}</MainSettings>");
            Directory.SetCurrentDirectory(game);
            Reload();
        }

        void Reload()
        {
            UnityModManager.Load();
            entry = UnityModManager.modEntries.Find(mod => mod.Info.Id == "AutoUpdate");
        }

        static void WriteMod(string folder, string name, string version)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Info.json"), $$"""{"Id":"{{name.Replace(" ", "")}}","DisplayName":"{{name}}","Version":"{{version}}","Author":"tester"}""");
        }

        List<string> Frame(string click = null)
        {
            GUILayout.click = click;
            GUILayout.shown.Clear();
            entry.OnGUI(entry);
            return GUILayout.shown.ToList();
        }

        [Fact]
        public void LoadReadsSettingsAndEnableWritesSteamAppId()
        {
            Load("<AutoRestart>false</AutoRestart>");

            Assert.Contains("[ ] " + AutoRestartLabel, Frame());
            Assert.Equal("977950", File.ReadAllText(Path.Combine(game, "steam_appid.txt")).Trim());
        }

        [Fact]
        public void SettingsScreenKeepsSkipListThroughSave()
        {
            WriteMod(Path.Combine(game, "Mods", "Alpha"), "Alpha", "1.0.0");
            WriteMod(Path.Combine(game, "Mods", "Beta"), "Beta", "1.0.0");
            Load();

            Assert.Contains("[x] Alpha", Frame("Select All"));
            Assert.Contains("[ ] Alpha", Frame("Deselect All"));
            var shown = Frame("Beta");
            Assert.Contains("[ ] Alpha", shown);
            Assert.Contains("[x] Beta", shown);
            entry.OnSaveGUI(entry);

            Reload();
            shown = Frame("Force Update");
            Assert.Contains("[ ] Alpha", shown);
            Assert.Contains("[x] Beta", shown);
        }
    }
}
