/*
 * Runs the plug-in end to end in a temporary game folder: Mod copies a real assembly into a mod's
 * plugins/ folder, Cache writes the danger list to the plug-in's offline copy, and Start installs
 * those mods with the plug-in's own, fires OnEnable then PreModsInit and builds the mod menu. The
 * assertions read what the hooks leave behind: button colours, the stats-tab danger button, dialog
 * text and the flags after a game session.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Menu.Remix;
using Menu.Remix.MixedUI;
using Newtonsoft.Json;
using RWCustom;
using UnityEngine;
using Xunit;

// The On.* events are static, as the game's are: every plug-in a test starts stays hooked, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ModWatcherTests
{
    internal static readonly string Repo = typeof(ModWatcherTests).Assembly.GetCustomAttribute<AssemblyMetadataAttribute>().Value;
    readonly string game = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// xUnit makes a new instance for each test, so this resets the process-wide list address
    /// before every test and undoes the test that serves its own list. No test serves at this
    /// address, so the plug-in reads what Cache wrote.
    /// </summary>
    public ModWatcherTests() => Environment.SetEnvironmentVariable("MODWATCHER_API_URL", "http://127.0.0.1:9/");

    /// <summary>A local mod whose plugins/ folder holds a copy of the given assembly.</summary>
    ModManager.Mod Mod(string id, Assembly dll)
    {
        // The mod's folder is game/mods/id. Reusing an id within one test makes File.Copy throw,
        // because it does not overwrite.
        string plugins = Directory.CreateDirectory(Path.Combine(game, "mods", id, "plugins")).FullName;
        File.Copy(dll.Location, Path.Combine(plugins, Path.GetFileName(dll.Location)));
        return new ModManager.Mod { id = id, path = Path.GetDirectoryName(plugins) };
    }

    string CachePath => Path.Combine(game, "modwatcher", "references.json");

    static object Ref(string name, string danger, string hash = "") => new { name, possibilities = new[] { "used by " + name }, danger, hash };

    /// <summary>
    /// Keys the entries by position: List(a, b) gives {"ref0": a, "ref1": b}.
    /// </summary>
    static string List(params object[] references) =>
        JsonConvert.SerializeObject(references.Select((r, i) => (i, r)).ToDictionary(p => $"ref{p.i}", p => p.r));

    /// <summary>Writes the references list to the plug-in's offline cache.</summary>
    void Cache(params object[] references)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
        File.WriteAllText(CachePath, List(references));
    }

    /// <summary>Starts the plug-in as the game does, beside its own mod/ folder, and opens the mod menu.</summary>
    MenuModList Start(params ModManager.Mod[] mods)
    {
        new GameSession(new RainWorldGame()); // clears the flags of earlier tests' plug-ins, which stay hooked
        Custom.rootFolder = game;
        ModManager.InstalledMods = mods.Append(new ModManager.Mod { id = "peldetec.ModWatcher", path = Path.Combine(Repo, "mod") }).ToList();
        // OnEnable comes first because the stub's Wrap reads the hook events at call time, so
        // PreModsInit runs through the plug-in's hook only if that hook is already added. The menu
        // built afterwards goes through the constructor hooks.
        new ModWatcher.ModWatcher().SendMessage("OnEnable");
        new RainWorld().PreModsInit();
        ConfigContainer.menuTab = new ConfigMenuTab();
        return ConfigContainer.menuTab.modList;
    }

    static InternalOI_Stats OpenStats()
    {
        var stats = new InternalOI_Stats();
        stats.Initialize();
        return stats;
    }

    static OpSimpleImageButton DangerButton(InternalOI_Stats stats, MenuModList list, string id)
    {
        stats._PreviewMod(list.GetModButton(id));
        // Single throws unless tab 1 holds exactly one image button, so previews on one stats
        // object must reuse the same button.
        return stats.Tabs[1].items.OfType<OpSimpleImageButton>().Single();
    }

    /// <summary>Clicks the danger button of the mod, types the label into the dialog and returns what was shown.</summary>
    static string Click(MenuModList list, string id, string typed)
    {
        var shown = new StringWriter();
        Console.SetOut(shown);
        // The typed label and its newline form the one line the dialog reads. shown collects the
        // dialog and whatever the chosen action prints.
        Console.SetIn(new StringReader(typed + "\n"));
        DangerButton(OpenStats(), list, id).Click();
        return shown.ToString();
    }

    [Fact]
    public void ModWithListedNamespaceIsColouredAndCleanModIsNot()
    {
        Cache(Ref("Newtonsoft.Json.Linq", "High"));
        // Newtonsoft.Json.Linq is a namespace of JsonConvert's assembly, so that mod turns red for
        // High. The stubs assembly only uses that namespace and stays uncoloured.
        MenuModList list = Start(Mod("flagged", typeof(JsonConvert).Assembly), Mod("clean", typeof(Custom).Assembly));

        Assert.Equal(Color.red, list.GetModButton("flagged").color);
        Assert.Null(list.GetModButton("clean").color);
    }

    [Fact]
    public void ListIsFetchedAndCachedThenReadFromTheCacheOffline()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        string served = List(Ref("Newtonsoft.Json.Linq", "Low"));
        using var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        // Only the first request is answered. After Stop, the second Start must read the cache it
        // wrote, and once the cache is deleted the third finds no list and colours nothing.
        server.GetContextAsync().ContinueWith(request =>
        {
            using HttpListenerResponse response = request.Result.Response;
            response.OutputStream.Write(Encoding.UTF8.GetBytes(served));
        });
        Environment.SetEnvironmentVariable("MODWATCHER_API_URL", url);
        ModManager.Mod flagged = Mod("flagged", typeof(JsonConvert).Assembly);

        Assert.Equal(Color.green, Start(flagged).GetModButton("flagged").color);
        Assert.Equal(served, File.ReadAllText(CachePath));

        server.Stop();
        Assert.Equal(Color.green, Start(flagged).GetModButton("flagged").color);

        File.Delete(CachePath);
        Assert.Null(Start(flagged).GetModButton("flagged").color);
    }

    [Fact]
    public void ModsAreFlaggedByHashAndReferenceButNotTheirOwnAndColouredByHighestDanger()
    {
        byte[] hash = MD5.HashData(File.ReadAllBytes(typeof(Xunit.Abstractions.ITest).Assembly.Location));
        // 'referencing' holds the stubs assembly, which references Newtonsoft.Json, so only Low
        // fits and it is green. 'named' fits both Low and Middle and takes the higher, yellow. The
        // third name fits nothing, so 'hashed' can match only by the lower-case hex MD5 of its
        // file, and it is red.
        Cache(Ref("Newtonsoft.Json", "Low"), Ref("Newtonsoft.Json.Linq", "Middle"), Ref("no such namespace", "High", Convert.ToHexStringLower(hash)));
        MenuModList list = Start(Mod("referencing", typeof(Custom).Assembly), Mod("named", typeof(JsonConvert).Assembly),
            Mod("hashed", typeof(Xunit.Abstractions.ITest).Assembly));

        Assert.Equal(Color.green, list.GetModButton("referencing").color);
        Assert.Equal(Color.yellow, list.GetModButton("named").color);
        Assert.Equal(Color.red, list.GetModButton("hashed").color);
        // The plug-in's own mod/plugins/ModWatcher.dll references Newtonsoft.Json too.
        Assert.Null(list.GetModButton("peldetec.ModWatcher").color);
    }

    [Fact]
    public void StatsTabButtonShowsTheDangerOfAFlaggedModAndHidesForACleanOne()
    {
        Cache(Ref("Newtonsoft.Json.Linq", "Middle"));
        MenuModList list = Start(Mod("flagged", typeof(JsonConvert).Assembly), Mod("clean", typeof(Custom).Assembly));
        InternalOI_Stats stats = OpenStats();

        OpSimpleImageButton button = DangerButton(stats, list, "flagged");
        // Middle gives the element MW_Middle_Danger, and the same button is hidden once the clean
        // mod is previewed.
        Assert.Equal(("MW_Middle_Danger", "Mod danger: Middle", false), (button.element, button.description, button.Hidden));
        Assert.True(DangerButton(stats, list, "clean").Hidden);
    }

    [Fact]
    public void DialogListsHighestDangerFirstDisablesAndOpensTheWorkshopPage()
    {
        Cache(Ref("Newtonsoft.Json.Linq", "Low"), Ref("Newtonsoft.Json.Bson", "High"));
        ModManager.Mod local = Mod("local", typeof(JsonConvert).Assembly), workshop = Mod("workshop", typeof(JsonConvert).Assembly);
        workshop.workshopMod = true;
        workshop.workshopId = 2001234567;
        MenuModList list = Start(local, workshop);

        string shown = Click(list, "local", "Disable");
        // Bson was cached after Linq yet is printed first, so the list is ordered by danger, not
        // by cache order.
        Assert.True(shown.IndexOf("Newtonsoft.Json.Bson(High threat)") < shown.IndexOf("Newtonsoft.Json.Linq(Low threat)"));
        Assert.Contains("[Disable] [OK]", shown);
        Assert.False(local.enabled);

        // The workshop mod's dialog accepts Workshop. The Steam stub prints the page it would
        // open, and the mod stays enabled.
        Assert.Contains("filedetails/?id=2001234567", Click(list, "workshop", "Workshop"));
        Assert.True(workshop.enabled);
    }

    [Fact]
    public void GameSessionAndShutDownClearTheFlags()
    {
        Cache(Ref("Newtonsoft.Json.Linq", "High"));
        ModManager.Mod flagged = Mod("flagged", typeof(JsonConvert).Assembly);
        Start(flagged);
        // Constructing a session clears the flags, so a new menu shows no colour. Start colours
        // the mod again, and ShutDownProcess clears the flags once more.
        new GameSession(new RainWorldGame());
        Assert.Null(new ConfigMenuTab().modList.GetModButton("flagged").color);

        Assert.Equal(Color.red, Start(flagged).GetModButton("flagged").color);
        new RainWorldGame().ShutDownProcess();
        Assert.Null(new ConfigMenuTab().modList.GetModButton("flagged").color);
    }
}
