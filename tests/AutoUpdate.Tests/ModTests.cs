/*
 * Drives the built AutoUpdate mod through the stub game, UMM and a separate ModApi server process,
 * checking settings, level-select checks, forced updates, restarts, the skip list and mod search.
 * Each test gets fresh temporary game and API folders and its own server on a free loopback port.
 * WriteMod fakes installed or served mods, Load copies the mod build in with a Settings.xml
 * pointing at that server, and Frame draws one settings-screen frame. Dispose resets the static
 * stub state that would otherwise carry into later tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ADOFAI;
using UnityEngine;
using UnityModManagerNet;
using Xunit;

namespace AutoUpdate.Tests
{
    public class ModTests : IDisposable
    {
        /// <summary>
        /// Exact toggle text the mod draws; frames are searched for it with a "[ ] " or "[x] "
        /// prefix.
        /// </summary>
        const string AutoRestartLabel = "모드 업데이트시 자동 재시작(Auto restart after update)";
        /// <summary>
        /// PlayerPrefs key the tests set and read to follow the skip-once-after-restart flag.
        /// </summary>
        const string RestartFlag = "AutoUpdate_RestartFlag";
        readonly string game = Directory.CreateTempSubdirectory().FullName;
        readonly string api = Directory.CreateTempSubdirectory().FullName;
        readonly string mods;
        readonly string apiUrl;
        readonly Process server;
        UnityModManager.ModEntry entry;

        public ModTests()
        {
            mods = Path.Combine(game, "Mods");
            // Binding to port 0 lets the OS pick a free port; the listener is stopped at once so
            // the server process can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            apiUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = Process.Start(new ProcessStartInfo("dotnet", [Built("stubs", "ModApi") + "ModApi.dll", api, apiUrl[17..]]) { RedirectStandardOutput = true });
            // The server prints one line after its listener starts, so reading it waits until
            // requests can be served.
            server.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // entry is null when a test fails before Load; otherwise the mod is switched off
            // before its folders are deleted.
            entry?.OnToggle(entry, false);
            server.Kill();
            // These statics live for the whole test run, so each is put back to its default here.
            ADOBase.platform = Platform.Linux;
            SteamIntegration.Instance.initialized = false;
            Application.quit = false;
            PlayerPrefs.DeleteKey(RestartFlag);
            Directory.Delete(game, true);
            Directory.Delete(api, true);
        }

        /// <summary>
        /// Swaps the test project's path segment for another project's, so
        /// ".../tests/AutoUpdate.Tests/bin/" becomes ".../stubs/ModApi/bin/" under the same build
        /// layout.
        /// </summary>
        static string Built(string folder, string project) => AppContext.BaseDirectory.Replace(Path.Combine("tests", "AutoUpdate.Tests"), Path.Combine(folder, project));

        /// <summary>
        /// settings is an XML fragment placed after ApiUrl inside MainSettings; the default empty
        /// string sets only ApiUrl.
        /// </summary>
        void Load(string settings = "")
        {
            var mod = Path.Combine(mods, "AutoUpdate");
            Directory.CreateDirectory(mod);
            foreach (var file in Directory.GetFiles(Built("src", "AutoUpdate")))
                File.Copy(file, Path.Combine(mod, Path.GetFileName(file)), true);
            File.WriteAllText(Path.Combine(mod, "Settings.xml"), $"<MainSettings><ApiUrl>{apiUrl}</ApiUrl>{settings}</MainSettings>");
            // The stub UMM finds "Mods", and Application.dataPath is resolved, relative to the
            // current directory, so it must be the game folder.
            Directory.SetCurrentDirectory(game);
            Reload();
        }

        void Reload()
        {
            UnityModManager.Load();
            // Left null when no loaded mod has the Id "AutoUpdate".
            entry = UnityModManager.modEntries.Find(mod => mod.Info.Id == "AutoUpdate");
        }

        static void WriteMod(string root, string name, string version, string folder = "")
        {
            // The folder name and Id are the name without spaces, so "Flat Mod" becomes FlatMod;
            // folder nests Info.json below it.
            var path = Path.Combine(root, name.Replace(" ", ""), folder);
            Directory.CreateDirectory(path);
            // $$ makes single braces literal JSON and double braces interpolate.
            File.WriteAllText(Path.Combine(path, "Info.json"), $$"""{"Id":"{{name.Replace(" ", "")}}","DisplayName":"{{name}}","Version":"{{version}}","Author":"tester"}""");
        }

        string Installed(string id) => File.ReadAllText(Path.Combine(mods, id, "Info.json"));

        /// <summary>
        /// click names the button or toggle text to press; the stub clears it on first match, so
        /// one control fires per frame. The list is copied because the next frame clears shown.
        /// </summary>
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

            // AutoRestart false in Settings.xml must show as an unchecked toggle.
            Assert.Contains("[ ] " + AutoRestartLabel, Frame());
            Assert.Equal("977950", File.ReadAllText(Path.Combine(game, "steam_appid.txt")).Trim());
        }

        [Fact]
        public void LevelSelectChecksOnlyWhenEnabledAndSkipsOnceAfterRestart()
        {
            WriteMod(api, "Old", "2.0.0");
            WriteMod(mods, "Old", "1.0.0");
            Load();

            // While the mod is off, a level-select start must leave Old at 1.0.0.
            entry.OnToggle(entry, false);
            new scnLevelSelect().Start();
            Assert.Contains("1.0.0", Installed("Old"));

            // With the flag at 1, the next start skips the check once and resets the flag to 0.
            PlayerPrefs.SetInt(RestartFlag, 1);
            entry.OnToggle(entry, true);
            new scnLevelSelect().Start();
            Assert.Equal(0, PlayerPrefs.GetInt(RestartFlag));
            Assert.Contains("1.0.0", Installed("Old"));

            // With the flag cleared, a start updates Old from 1.0.0 to 2.0.0.
            new scnLevelSelect().Start();
            Assert.Contains("2.0.0", Installed("Old"));
        }

        [Fact]
        public void ForceUpdateReplacesOnlyNewerVersions()
        {
            // Flat Mod needs numeric comparison (1.10.0 beats 1.9.0), Nested is served inside a
            // subfolder, Older is served older, Skipped is on the skip list, and Beta is served a
            // prerelease that still counts as newer.
            foreach (var (name, installed, served, folder) in new[] { ("Flat Mod", "1.9.0", "1.10.0", ""), ("Nested", "1.0", "1.0.1", "Nested"), ("Older", "1.10.0", "1.9.0", ""), ("Skipped", "1.0.0", "2.0.0", ""), ("Beta", "1.0.0", "1.0.1-beta", "") })
            {
                WriteMod(mods, name, installed);
                WriteMod(api, name, served, folder);
            }
            // Installed but not served, so the API answers 404 and the mod stays as is.
            WriteMod(mods, "Unknown", "1.0.0");
            // A second Info.json under lang; the assert below expects the inner Nested folder to
            // become Mods/Nested itself, with lang directly under it.
            WriteMod(api, "Nested", "1.0.1", Path.Combine("Nested", "lang"));
            Load("<SkipUpdateMods><string>Skipped</string></SkipUpdateMods>");

            Frame("Force Update");

            Assert.Contains("1.10.0", Installed("FlatMod"));
            Assert.Contains("1.0.1", Installed("Nested"));
            Assert.True(File.Exists(Path.Combine(mods, "Nested", "lang", "Info.json")));
            Assert.Contains("1.0.1-beta", Installed("Beta"));
            Assert.Contains("1.10.0", Installed("Older"));
            Assert.Contains("1.0.0", Installed("Skipped"));
            Assert.Contains("1.0.0", Installed("Unknown"));
        }

        [Fact]
        public void UpdateRestartsTheGameOnlyWithAutoRestart()
        {
            // Windows with Steam initialized is the setup under which this test expects a restart.
            ADOBase.platform = Platform.Windows;
            SteamIntegration.Instance.initialized = true;
            WriteMod(api, "Old", "2.0.0");
            WriteMod(mods, "Old", "1.0.0");
            Load("<AutoRestart>false</AutoRestart>");

            Frame("Force Update");
            Assert.Contains("2.0.0", Installed("Old"));
            Assert.False(Application.quit);

            // Puts the old version back so a second forced update has something to install.
            WriteMod(mods, "Old", "1.0.0");
            // Without an AutoRestart element the update quits the game and sets the restart flag,
            // so an absent setting counts as on.
            Load();
            Frame("Force Update");
            Assert.True(Application.quit);
            Assert.Equal(1, PlayerPrefs.GetInt(RestartFlag));
        }

        [Fact]
        public void SettingsScreenKeepsSkipListThroughSave()
        {
            WriteMod(mods, "Alpha", "1.0.0");
            WriteMod(mods, "Beta", "1.0.0");
            Load();

            // Select All checks every skip-list toggle, Deselect All clears them, and clicking
            // "Beta" flips only Beta.
            Assert.Contains("[x] Alpha", Frame("Select All"));
            Assert.Contains("[ ] Alpha", Frame("Deselect All"));
            var shown = Frame("Beta");
            Assert.Contains("[ ] Alpha", shown);
            Assert.Contains("[x] Beta", shown);
            // Saves the skip list so Reload can read it back from Settings.xml.
            entry.OnSaveGUI(entry);

            Reload();
            shown = Frame("Force Update");
            Assert.Contains("[ ] Alpha", shown);
            Assert.Contains("[x] Beta", shown);
        }

        [Fact]
        public void SearchShowsMatchesAfterTypingAndDownloadInstalls()
        {
            WriteMod(api, "New Mod", "1.2.0");
            Load();
            Frame("Search Mods");

            // The typed text is consumed by the next frame's text field; the result shows only on
            // a frame after a pause.
            GUILayout.typed = "zzz";
            Frame();
            Thread.Sleep(300);
            Assert.Contains("No result", Frame());

            GUILayout.typed = "new";
            // Right after a new query, the earlier "No result" still shows until the search
            // returns.
            Assert.Contains("No result", Frame());
            Thread.Sleep(300);
            Assert.Contains("New Mod 1.2.0 by tester", Frame());

            // The zip is named after the API folder NewMod, so the mod lands in Mods/NewMod.
            Frame("Download");
            Assert.Contains("1.2.0", Installed("NewMod"));

            Frame("<- Back to Main");
            Assert.Contains("[Search Mods]", Frame());
        }
    }
}
