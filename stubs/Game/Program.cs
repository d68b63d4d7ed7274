// Stand-in for the game's start with UMM: loads the mods, starts level select, then draws the mod's settings screen a frame per input line.
using UnityEngine;
using UnityModManagerNet;

UnityModManager.Load();
new scnLevelSelect().Start();
var entry = UnityModManager.modEntries.Find(mod => mod.OnGUI != null);
for (var line = ""; line != null && !Application.quit; line = Console.ReadLine())
{
    if (line.StartsWith("click ")) GUILayout.click = line[6..];
    if (line.StartsWith("type ")) GUILayout.typed = line[5..];
    if (line == "save") entry.OnSaveGUI(entry);
    GUILayout.shown.Clear();
    entry.OnGUI(entry);
    Console.WriteLine(string.Join("\n", GUILayout.shown) + "\n----");
}
