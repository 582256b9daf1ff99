using System.Reflection;
using Menu.Remix;
using Newtonsoft.Json;
using RWCustom;
using UnityEngine;
using Xunit;

// The On.* events are static, as the game's are: every plug-in a test starts stays hooked, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ModWatcherTests
{
    static readonly string Repo = typeof(ModWatcherTests).Assembly.GetCustomAttribute<AssemblyMetadataAttribute>().Value;
    readonly string game = Directory.CreateTempSubdirectory().FullName;

    public ModWatcherTests() => Environment.SetEnvironmentVariable("MODWATCHER_API_URL", "http://127.0.0.1:9/");

    /// <summary>A local mod whose plugins/ folder holds a copy of the given assembly.</summary>
    ModManager.Mod Mod(string id, Assembly dll)
    {
        string plugins = Directory.CreateDirectory(Path.Combine(game, "mods", id, "plugins")).FullName;
        File.Copy(dll.Location, Path.Combine(plugins, Path.GetFileName(dll.Location)));
        return new ModManager.Mod { id = id, path = Path.GetDirectoryName(plugins) };
    }

    /// <summary>Writes the references list to the plug-in's offline cache.</summary>
    void Cache(params object[] references)
    {
        Directory.CreateDirectory(Path.Combine(game, "modwatcher"));
        File.WriteAllText(Path.Combine(game, "modwatcher", "references.json"),
            JsonConvert.SerializeObject(references.Select((r, i) => (i, r)).ToDictionary(p => $"ref{p.i}", p => p.r)));
    }

    /// <summary>Starts the plug-in as the game does, beside its own mod/ folder, and opens the mod menu.</summary>
    MenuModList Start(params ModManager.Mod[] mods)
    {
        new GameSession(new RainWorldGame());
        Custom.rootFolder = game;
        ModManager.InstalledMods = mods.Append(new ModManager.Mod { id = "peldetec.ModWatcher", path = Path.Combine(Repo, "mod") }).ToList();
        new ModWatcher.ModWatcher().SendMessage("OnEnable");
        new RainWorld().PreModsInit();
        ConfigContainer.menuTab = new ConfigMenuTab();
        return ConfigContainer.menuTab.modList;
    }

    [Fact]
    public void ModWithListedNamespaceIsColouredAndCleanModIsNot()
    {
        Cache(new { name = "Newtonsoft.Json.Linq", possibilities = new[] { "reads JSON" }, danger = "High", hash = "" });
        MenuModList list = Start(Mod("flagged", typeof(JsonConvert).Assembly), Mod("clean", typeof(Custom).Assembly));

        Assert.Equal(Color.red, list.GetModButton("flagged").color);
        Assert.Null(list.GetModButton("clean").color);
    }
}
