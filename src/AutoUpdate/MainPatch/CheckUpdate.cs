/*
 * Postfix on the level-select scene's Start that runs Updater.CheckUpdates once per session. After
 * a relaunch by the updater, it only clears the restart flag instead.
 */
using HarmonyLib;
using UnityEngine;

namespace AutoUpdate.MainPatch
{
    [HarmonyPatch(typeof(scnLevelSelect), "Start")]
    static class CheckUpdate
    {
        /// <summary>
        /// Stays false in the relaunch branch, so the next scene start still runs the check.
        /// </summary>
        static bool UpdatesChecked;

        static void Postfix()
        {
            if (UpdatesChecked) return;
            if (PlayerPrefs.GetInt("AutoUpdate_RestartFlag") == 1)
			{
                
				PlayerPrefs.DeleteKey("AutoUpdate_RestartFlag");
				Main.Mod.Logger.Log("game was restarted by AutoUpdate, skipping update check");
			}
			else{
				Updater.CheckUpdates();
				UpdatesChecked = true;
            }
        }
    }
}
