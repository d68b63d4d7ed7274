// Stand-in for A Dance of Fire and Ice: the game's own classes that the mod calls.
using System.IO.Compression;
using System.Runtime.CompilerServices;
using ADOFAI;
using UnityEngine;

namespace ADOFAI
{
    public enum Platform
    {
        Windows,
        Linux
    }
}

public class ADOBase
{
    public static Platform platform = OperatingSystem.IsWindows() ? Platform.Windows : Platform.Linux;
}

public class SteamIntegration
{
    public static SteamIntegration Instance = new();
    public bool initialized;
}

public class scrController : MonoBehaviour
{
    public static scrController instance = new();
}

public class scnLevelSelect : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}

public static class RDFile
{
    public static bool Exists(string path) => File.Exists(path);

    public static void Delete(string path) => File.Delete(path);

    public static void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(path, bytes);
}

public static class RDDirectory
{
    public static void CreateDirectory(string path) => Directory.CreateDirectory(path);
}

public static class ZipUtils
{
    public static void Unzip(string zipPath, string folder) => ZipFile.ExtractToDirectory(zipPath, folder);
}
