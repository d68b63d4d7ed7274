using HarmonyLib;
using UnityEngine;

namespace AutoUpdate.MainPatch
{
    [HarmonyPatch(typeof(scnLevelSelect), "Start")]
    static class CheckUpdate
    {
        static bool ModUpdated;

        static void Postfix()
        {
            if (ModUpdated) return;
            var x = PlayerPrefs.GetInt("AutoUpdate_RestartFlag");
            if (x == 1)
			{
                
				PlayerPrefs.DeleteKey("AutoUpdate_RestartFlag");
				Main.Mod.Logger.Log("game was restarted by AutoUpdate, skipping update check");
			}
			else{
				Updater.CheckUpdates();
				ModUpdated = true;
            }
        }
    }
}
