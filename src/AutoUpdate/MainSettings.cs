/*
 * Persisted settings plus the mod's settings screen. OnGUI shows one of two views. The search view
 * queries ApiUrl once the text has stayed unchanged for 0.25 seconds and lists results with
 * download buttons. The main view has search and force-update buttons, the drawn fields, and a
 * skip toggle for each installed mod. The toggles edit Main.SkipUpdateModsDict, and every frame
 * the ticked ids are copied into SkipUpdateMods, which Save writes out. ADOFAIMod is the shape of
 * a mod record from the API, and all network work runs as coroutines on scrController.instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ADOFAI;
using JetBrains.Annotations;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityModManagerNet;
using static scrController;

namespace AutoUpdate
{
	/// <summary>
	/// Field names must match the JSON keys, because both JsonUtility and JToken.ToObject map by
	/// name.
	/// </summary>
	public class ADOFAIMod
	{
		public string id;
		public string guild;
		public string channel;
		public string message;
		public string user;
		public string cachedUsername;
		public string cachedAvatar;
		public bool ignoreUpdate;
		public bool hideFromSearch;
		public long uploadedTimestamp;

		public string name;
		public string version;
		public string download;
		public string imageURL;
		public string description;

		/// <summary>
		/// Can be null
		/// </summary>
		[CanBeNull]
		public string parsedDownload;
	}
	public class SearchADOFAIMods
	{
		public ADOFAIMod[] array;
	}
	public class MainSettings : UnityModManager.ModSettings, IDrawable
	{
		public override void Save(UnityModManager.ModEntry modEntry)
		{
			UnityModManager.ModSettings.Save<MainSettings>(this, modEntry);
		}

		public void OnChange()
		{
		}
		[Draw("모드 업데이트시 자동 재시작(Auto restart after update)")] public bool AutoRestart = true;
		[Draw("업데이트하지 않을 모드(Skip update mods)")] public string[] SkipUpdateMods = new string[] { };
		/// <summary>
		/// It is public, so it is saved with the other settings even though it is not drawn. Search
		/// appends ?query=, and Updater appends / and a mod name.
		/// </summary>
		public string ApiUrl = "https://bot.adofai.gg/api/mods";
		string searchText = "";
		bool inSearchUI = false;
		float lastSearchChange;
		bool didSearch;
		/// <summary>
		/// Static and replaced whole on each successful search. A failed request leaves the
		/// previous results on screen.
		/// </summary>
		static ADOFAIMod[] searchResults = new ADOFAIMod[] { };

		/// <summary>
		/// Expects the response body to be a bare JSON array of mod records. On a request error it
		/// exits before touching searchResults.
		/// </summary>
		static IEnumerator SearchMods(string searchText)
		{
			var req = UnityWebRequest.Get(Main.Settings.ApiUrl + "?query=" + Uri.EscapeDataString(searchText));
			yield return req.SendWebRequest();
			if (req.error != null)
				yield break;
			Main.Mod.Logger.Log("{\"array\":" + req.downloadHandler.text + "}");
			var jToken = JToken.Parse(req.downloadHandler.text);
			var results = jToken.ToObject<ADOFAIMod[]>();

			Main.Mod.Logger.Log(results.Length.ToString());
			searchResults = results;
		}

		public void OnGUI(UnityModManager.ModEntry modEntry)
		{
			if (inSearchUI) 
			{
				if (GUILayout.Button("<- Back to Main", GUILayout.Width(120))) 
				{
					inSearchUI = false;
				}
				
				GUILayout.Label("Search mod name here");
				var oldValue = searchText;
				searchText = GUILayout.TextField(searchText);
				if (searchText != oldValue) 
				{
					lastSearchChange = Time.realtimeSinceStartup;
					didSearch = false;
					Main.Mod.Logger.Log("value changed to " + searchText);
				}

				// Debounce example: a change at t=10.0 sets lastSearchChange to 10.0, and the
				// first frame after t=10.25 without further edits starts one search. didSearch
				// then blocks repeats until the text changes. On first opening, lastSearchChange
				// is 0, so a search for the current text starts at once.
				if (lastSearchChange + 0.25f < Time.realtimeSinceStartup && !didSearch) 
				{
					didSearch = true;
					Main.Mod.Logger.Log("Searching for '" + searchText + "'");
					scrController.instance.StartCoroutine(SearchMods(searchText));
				}

				if (searchResults.Length == 0) 
				{
					GUILayout.Label("No result");
				}
				else 
				{
					foreach (var result in searchResults) 
					{
						GUILayout.BeginHorizontal();
						if (GUILayout.Button("Download", GUILayout.Width(120))) 
						{
							// With spaces stripped, the name serves as both lookup name and id.
							// Version 0.0.0 makes any published version above it count as newer.
							// newDownload sends the finished install straight to the restart
							// check.
							var realName = result.name.Replace(" ", "");
							Main.Mod.Logger.Log("Downloading " + result.name);
							scrController.instance.StartCoroutine(Updater.CheckUpdate(realName, realName, "0.0.0", true));
						}
						GUILayout.Label(result.name + " " + result.version + " by " + result.cachedUsername);
						GUILayout.EndHorizontal();
					}
				}


			} 
			else {
				GUILayout.BeginHorizontal();
				if (GUILayout.Button("Search Mods", GUILayout.Width(120))) 
				{
					inSearchUI = true;
				}
				if (GUILayout.Button("Force Update", GUILayout.Width(120))) 
				{
					Updater.CheckUpdates();
				}
				GUILayout.EndHorizontal();
				Main.Settings.Draw(modEntry);

				GUILayout.Label("=== 업데이트하지 않을 모드 (Ignore update mods) ===");
                var modEntries = UnityModManager.modEntries;



				GUILayout.BeginHorizontal();
				if (GUILayout.Button("Select All", GUILayout.Width(120))) 
				{
					foreach (var entry in modEntries)
					{
						Main.SkipUpdateModsDict[entry.Info.Id] = true;
					}
				}
				if (GUILayout.Button("Deselect All", GUILayout.Width(120))) 
				{
					foreach (var entry in modEntries)
					{
						Main.SkipUpdateModsDict[entry.Info.Id] = false;
					}
				}
				GUILayout.EndHorizontal();



				foreach (var entry in modEntries)
				{
					string id = entry.Info.Id;
					// A missing id means the dictionary has not been built yet. CheckUpdates adds
					// every installed id, so the indexer on the next line finds the key.
					if (!Main.SkipUpdateModsDict.ContainsKey(id)) Updater.CheckUpdates();
					Main.SkipUpdateModsDict[id] = GUILayout.Toggle(Main.SkipUpdateModsDict[id], entry.Info.DisplayName);
				}

				// Rebuilt each time the main view is drawn, so the saved array matches the ticked
				// toggles.
				SkipUpdateMods = Main.SkipUpdateModsDict.Where(x => x.Value).Select(x => x.Key).ToArray();
			}
		}

		
		public void OnSaveGUI(UnityModManager.ModEntry modEntry)
		{
			Main.Settings.Save(modEntry);
		}
	}
}
