// Stand-in for the mod-list web API (https://bot.adofai.gg/api/mods): serves the mod folders under args[0] on 127.0.0.1:args[1].
using System.IO.Compression;
using System.Net;
using System.Text.Json;

// Serves the mod folders under the first argument: a query-filtered JSON list at the root, one mod
// by a case-blind, spaceless name, or a folder zipped.
var api = $"http://127.0.0.1:{args[1]}/";
var listener = new HttpListener();
listener.Prefixes.Add(api);
listener.Start();
Console.WriteLine("Mod API on " + api);
while (true)
{
    var context = listener.GetContext();
    var name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Trim('/'));
    var mods = Directory.GetDirectories(args[0]).Select(Read).ToList();
    var mod = mods.Find(mod => Key(mod.name) == Key(name));
    if (name.EndsWith(".zip"))
        ZipFile.CreateFromDirectory(Path.Combine(args[0], name[..^4]), context.Response.OutputStream);
    else if (name == "")
        JsonSerializer.Serialize(context.Response.OutputStream, mods.Where(mod => Key(mod.name).Contains(Key(context.Request.QueryString["query"] ?? ""))));
    else if (mod != null)
        JsonSerializer.Serialize(context.Response.OutputStream, mod);
    else
        context.Response.StatusCode = 404;
    context.Response.Close();
}

Mod Read(string folder)
{
    var info = JsonSerializer.Deserialize<Info>(File.ReadAllText(Directory.GetFiles(folder, "Info.json", SearchOption.AllDirectories)[0]));
    return new Mod(info.DisplayName, info.Version, info.Author, api + Path.GetFileName(folder) + ".zip");
}

static string Key(string name) => name.Replace(" ", "").ToLowerInvariant();

record Info(string DisplayName, string Version, string Author);

record Mod(string name, string version, string cachedUsername, string parsedDownload);
