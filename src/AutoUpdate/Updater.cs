/*
 * Checks installed mods against the remote API and installs newer builds. CheckUpdates resets the
 * shared counters, rebuilds the skip dictionary, and starts one CheckUpdate coroutine per mod.
 * Each coroutine fetches the mod record, compares versions and, when the remote one is newer,
 * starts UpdateMod. UpdateMod downloads a zip, extracts it inside the mods folder, and moves its
 * files into the mod's folder. The handled exits of both coroutines call Callback, which counts
 * finished mods. Once all are counted or a new download is done, Callback may set a restart flag
 * and relaunch the game on Windows.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ADOFAI;
using UnityEngine;
using UnityEngine.Networking;
using UnityModManagerNet;

namespace AutoUpdate
{
    static class Updater
    {
        /// <summary>
        /// Shared by every coroutine started from one CheckUpdates call and reset at its start.
        /// Coroutines run on Unity's main thread, so the increments do not interleave.
        /// </summary>
        static int doneMods = 0;
        static bool updated;

        public static void CheckUpdates()
		{
			doneMods = 0;
			updated = false;
			var modEntries = UnityModManager.modEntries;
			Main.Mod.Logger.Log(modEntries.Count.ToString());
			Main.Mod.Logger.Log(UnityModManager.modsPath);
			Main.Mod.Logger.Log(Main.Settings.SkipUpdateMods.Length.ToString());
			Main.Mod.Logger.Log(string.Join(", ", Main.Settings.SkipUpdateMods));
            // Cleared first, because Add throws when a key already exists.
            Main.SkipUpdateModsDict.Clear();
			foreach (var entry in modEntries)
			{
				string name = entry.Info.DisplayName;
				string id = entry.Info.Id;
				// Removes the _dev marker so that, for example, 1.2.0_dev compares as 1.2.0.
				string modVersion = entry.Info.Version.Replace("_dev", "");
                Main.SkipUpdateModsDict.Add(id, Main.Settings.SkipUpdateMods.Contains(id));
				scrController.instance.StartCoroutine(CheckUpdate(name, id, modVersion));
			}
		}
        public static IEnumerator CheckUpdate(string name, string id, string version, bool newDownload = false)
		{
			if (Main.Settings.SkipUpdateMods.Contains(id))
			{
				Main.Mod.Logger.Log(name + " update skipped");
				Callback(id);
				yield break;
			}
			// The API is looked up by the escaped display name, not by the id.
			var req = UnityWebRequest.Get(Main.Settings.ApiUrl + "/" + Uri.EscapeUriString(name));
			yield return req.SendWebRequest();
			if (req.error != null)
			{
				Callback(id);
				yield break;
			}

			var mod = JsonUtility.FromJson<ADOFAIMod>(req.downloadHandler.text);
			// True only when the remote version is strictly greater; see CompareVersionStr for a
			// worked case.
			bool needUpdate = CompareVersionStr(mod.version, version);
			if (!needUpdate)
			{
				Callback(id);
                yield break;
			}
			Main.Mod.Logger.Log("Try updating " + id + ", " + version + " --> " + mod.version + ", " + mod.parsedDownload);
            scrController.instance.StartCoroutine(UpdateMod(id, mod.parsedDownload, newDownload));
		}

		static IEnumerator UpdateMod(string id, string url, bool newDownload = false)
		{
			var req = UnityWebRequest.Get(url);
            yield return req.SendWebRequest();
			if (req.error != null)
			{
				Callback(id);
                yield break;
			}

			// The download is saved as <id>.zip in the mods folder and extracted to
			// <id>.zip_unzip. Leftovers from an earlier run are deleted first.
			var zipPath = Path.Combine(UnityModManager.modsPath, id + ".zip");

			if (RDFile.Exists(zipPath))
				RDFile.Delete(zipPath);
			Main.Mod.Logger.Log("writed " + id + " zip file");
			RDFile.WriteAllBytes(zipPath, req.downloadHandler.data);

			
			string unzipPath = zipPath + "_unzip";
			if (Directory.Exists(unzipPath))
				Directory.Delete(unzipPath, true);
			Main.Mod.Logger.Log("created " + id + " unzip folder");
			RDDirectory.CreateDirectory(unzipPath);
			Main.Mod.Logger.Log("trying " + id + " unzip");
			try
			{
				ZipUtils.Unzip(zipPath, unzipPath);
			}
			catch (Exception)
			{
				Main.Mod.Logger.Log(id + " unzip failed");
				Directory.Delete(unzipPath, true);
				RDFile.Delete(zipPath);
				Callback(id);
				yield break;
			}
			RDFile.Delete(zipPath);
			Main.Mod.Logger.Log("moving " + id + " zip file");


			string modPath = Path.Combine(UnityModManager.modsPath, id);
			if (!Directory.Exists(modPath))
				Directory.CreateDirectory(modPath);
			string newModPath = unzipPath;
			var checkFiles = Directory.GetFiles(unzipPath);
			// No files at the top level means the archive wraps the mod in a folder. The first
			// subfolder becomes the source, e.g. id.zip_unzip/Mod/Info.json.
			if (checkFiles.Length == 0)
			{
				Main.Mod.Logger.Log(id + " double directory");
				var checkDirs = Directory.GetDirectories(unzipPath);
				if (checkDirs.Length == 0)
				{
					Main.Mod.Logger.Log(id + " unzip failed");
					Directory.Delete(unzipPath, true);
					Callback(id);
					yield break;
				}

				newModPath = checkDirs[0];
				Main.Mod.Logger.Log(id + " fixed new mod path : " + newModPath);
			}

			// Moves files one by one into the existing mod folder, keeping relative paths and
			// replacing same-named files. Files that are not in the archive stay in place.
			foreach (string file in Directory.GetFiles(newModPath, "*", SearchOption.AllDirectories))
			{
				string targetFile = Path.Combine(modPath, Path.GetRelativePath(newModPath, file));
				Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
				if (File.Exists(targetFile))
					File.Delete(targetFile);
				Main.Mod.Logger.Log("moving " + file + " to " + targetFile);
				File.Move(file, targetFile);
			}

			Directory.Delete(unzipPath, true);

            // Set only after a completed install, so Callback relaunches only when something
            // changed.
            updated = true;

			Callback(id, newDownload);
			Main.Mod.Logger.Log(id + " updated!");
        }

		/// <summary>
		/// Compares dot-separated parts from the left and treats parts missing from version2 as 0.
		/// For 1.10.0 against 1.9.2, 10 &gt; 9 returns true. For 1.2 against 1.2.1, only version1's
		/// two equal parts are compared, so it returns false.
		/// </summary>
		static bool CompareVersionStr(string version1, string version2)
		{
			string[] first = version1.Split('.');
			string[] second = version2.Split('.');
			for (int i = 0; i < first.Length; i++)
			{
				int secondPart = i < second.Length ? VersionPart(second[i]) : 0;
				if (VersionPart(first[i]) > secondPart)
				{
					return true;
				} 
				else if (VersionPart(first[i]) < secondPart)
				{
					return false;
				}
			}

			return false;
		}

		/// <summary>
		/// Uses only leading digits: 3b gives 3. A part with no leading digits, or one too large
		/// for int, fails TryParse and counts as 0.
		/// </summary>
		static int VersionPart(string part) => int.TryParse(new string(part.TakeWhile(char.IsDigit).ToArray()), out int number) ? number : 0;

		/// <summary>
		/// Reaches the relaunch even with nothing updated and AutoRestart off, but still only on
		/// Windows. It also adds one to doneMods.
		/// </summary>
		public static void ForceRestart()
		{
			Callback("AutoUpdate_Test", false, true);
		}

		/// <summary>
		/// Called once per finished mod. With 5 installed mods, the fifth call reaches the relaunch
		/// check; a call with newDownload or forceRestart reaches it at once.
		/// </summary>
		static void Callback(string id, bool newDownload = false, bool forceRestart = false)
		{
			doneMods++;
			Main.Mod.Logger.Log($"{id}, {doneMods} / {UnityModManager.modEntries.Count} mods done");

			if (doneMods == UnityModManager.modEntries.Count || newDownload || forceRestart)
			{

                Main.Mod.Logger.Log("All mods done!!!!!!!");

				// Returns when nothing was installed and no new download finished, or when
				// AutoRestart is off. forceRestart overrides both.
				if ((!updated && !newDownload || !Main.Settings.AutoRestart) && !forceRestart) return;
				if (ADOBase.platform != Platform.Windows) return;



                // The CheckUpdate patch reads this after relaunch, so the new session skips one
                // update check.
                PlayerPrefs.SetInt("AutoUpdate_RestartFlag", 1);

				// Launches through Steam when its integration is initialized. Otherwise it starts
				// the executable derived from the data folder path, e.g. Game_Data becomes
				// Game.exe.
				if (SteamIntegration.Instance.initialized)
					Application.OpenURL("steam://launch/977950/Dialog");
				else
					Process.Start(Application.dataPath.Replace("_Data", ".exe"));
				
                Application.Quit();
			}
		}
    }
}
