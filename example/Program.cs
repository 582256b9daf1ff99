// Plays the game's part, and no more: installs the mods of the game folder given as the argument and the
// plug-in's own mod/ folder, starts the plug-in as Unity does and walks through the mod menu.
using System.Reflection;
using Menu.Remix;
using Menu.Remix.MixedUI;
using Newtonsoft.Json.Linq;
using RWCustom;

string game = Path.GetFullPath(args[0]);
string repo = typeof(Program).Assembly.GetCustomAttribute<AssemblyMetadataAttribute>().Value;
Custom.rootFolder = game;

void Install(string folder, bool workshop) => ModManager.InstalledMods.Add(new ModManager.Mod
{
    id = (string)JObject.Parse(File.ReadAllText(Path.Combine(folder, "modinfo.json")))["id"],
    path = folder,
    workshopMod = workshop,
    workshopId = workshop ? ulong.Parse(Path.GetFileName(folder)) : 0
});
foreach (string kind in new[] { "mods", "workshop" })
    if (Directory.Exists(Path.Combine(game, kind)))
        foreach (string folder in Directory.GetDirectories(Path.Combine(game, kind)))
            Install(folder, kind == "workshop");
Install(Path.Combine(repo, "mod"), false);

new ModWatcher.ModWatcher().SendMessage("OnEnable");
new RainWorld().PreModsInit();

Console.WriteLine("Mod menu:");
ConfigContainer.menuTab = new ConfigMenuTab();
ConfigContainer.menuTab.modList.RefreshAllButtons();

var stats = new InternalOI_Stats();
stats.Initialize();
foreach (MenuModList.ModButton button in ConfigContainer.menuTab.modList.modButtons)
{
    stats._PreviewMod(button);
    OpSimpleImageButton danger = stats.Tabs[1].items.OfType<OpSimpleImageButton>().FirstOrDefault(b => !b.Hidden);
    Console.WriteLine($"Preview {button.itf.mod.id}: " + (danger == null ? "no danger button" : $"{danger.element}, {danger.description}"));
    danger?.Click();
}

Console.WriteLine("Game session started; mod menu:");
new GameSession(new RainWorldGame());
ConfigContainer.menuTab = new ConfigMenuTab();
ConfigContainer.menuTab.modList.RefreshAllButtons();
