/*
 * At the game's pre-mods init, loads a list of reference entries from a web request or, if that
 * fails, from a cached JSON file. It then loads each installed mod's DLLs and compares their
 * namespaces, referenced assembly names and file hashes against that list, keeping every mod with
 * a match together with its matched entries. Hooks on the Remix mod menu colour each such mod's
 * button by its highest danger level and show an icon button on the mod preview that opens a
 * dialog listing the matches. The preview hook stores the previewed stats object in a static field
 * that the dialog actions read. Both lists are cleared when a game session starts or the game
 * shuts down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using Menu.Remix;
using Menu.Remix.MixedUI;
using Newtonsoft.Json;
using RWCustom;
using UnityEngine;

namespace ModWatcher;

[BepInPlugin("peldetec.ModWatcher", "Mod Watcher", "3.2.2")]
public class ModWatcher : BaseUnityPlugin
{
    /// <summary>
    /// Set only at the end of a successful init, so the scan and hook registration run at most once
    /// even if PreModsInit is called again.
    /// </summary>
    private bool IsInit;
    /// <summary>
    /// Entries loaded from the API or the cache; when this stays empty, no mod is scanned.
    /// </summary>
    private List<ReferenceInfo> referenceInfos;

    /// <summary>
    /// One value from the JSON dictionary; Json.NET fills it through the constructor, matching
    /// parameter names. Name is compared with namespaces and referenced assembly names, Hash with a
    /// lowercase hex MD5, and Possibilities is joined into the dialog text.
    /// </summary>
    public class ReferenceInfo
    {
        public string Name, Hash;
        public DangerLevel Danger;
        public string[] Possibilities;

        public ReferenceInfo(string name, string[] possibilities, DangerLevel danger, string hash)
        {
            Name = name;
            Danger = danger;
            Hash = hash;
            Possibilities = possibilities;
        }
    }

    /// <summary>
    /// Pairs a mod with its matched entries; the same entry can appear several times, since each
    /// namespace and referenced assembly adds its matches on its own.
    /// </summary>
    public class DangerousMod
    {
        public ModManager.Mod Mod;
        public List<ReferenceInfo> References;

        public DangerousMod(ModManager.Mod mod, List<ReferenceInfo> refs)
        {
            Mod = mod;
            References = refs;
        }
    }

    /// <summary>
    /// Declared order gives Low=0, Middle=1, High=2, so OrderByDescending on Danger puts High first
    /// when picking a mod's worst entry.
    /// </summary>
    public enum DangerLevel
    {
        Low,
        Middle,
        High
    }

    void OnEnable()
    {
        // Only this hook is attached at load; the menu hooks are attached after the scan, once
        // dangerousMods exists.
        On.RainWorld.PreModsInit += RainWorldPreModsInit;
    }

    /// <summary>
    /// Returns the modwatcher folder under the game root, creating it on the first call; every
    /// later call checks again.
    /// </summary>
    private string GetSavesDir()
    {
        string dir = Custom.RootFolderDirectory() + Path.DirectorySeparatorChar + "modwatcher";
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
        return dir;
    }

    private Dictionary<string, ReferenceInfo> BuildReferenceJson(string json)
    {
        return JsonConvert.DeserializeObject<Dictionary<string, ReferenceInfo>>(json) ?? new Dictionary<string, ReferenceInfo>();
    }

    /// <summary>
    /// Collects top-level DLLs from six fixed plugin and patcher folders of a mod. A DLL present in
    /// two of these folders is listed twice. Returns null rather than an empty array when none are
    /// found, which the caller checks for.
    /// </summary>
    private static string[] GetModDLLs(string folder)
    {
        string[] pluginDirs =
        {
            Path.Combine(folder, "v1.9.15b", "plugins"),
            Path.Combine(folder, "v1.9.15b", "patchers"),
            Path.Combine(folder, "newest", "plugins"),
            Path.Combine(folder, "newest", "patchers"),
            Path.Combine(folder, "plugins"),
            Path.Combine(folder, "patchers")
        };
        
        List<string> dlls = new List<string>();
        
        foreach (string pluginDir in pluginDirs)
        {
            if (Directory.Exists(pluginDir))
            {
                dlls.AddRange(Directory.GetFiles(pluginDir, "*.dll"));
            }
        }
        return dlls.Count > 0 ? dlls.ToArray() : null;
    }

    List<DangerousMod> dangerousMods;
    OpSimpleImageButton btnShowDangerousModInfo;

    /// <summary>
    /// Opens the dialog for the mod in the current preview. The button is only shown for mods in
    /// dangerousMods, so the lookup is expected to find one. Entries are listed highest danger
    /// first.
    /// </summary>
    void btnShowDangerousModInfo_OnClick(UIelement trigger)
    {
        List<ReferenceInfo> referenceInfos = dangerousMods
            .FirstOrDefault(dangerousMod => dangerousMod.Mod.id == _stats.previewMod.id).References;
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("This mod uses these referenced assemblies that may be potentially malicious:\n");
        foreach (var reference in referenceInfos.OrderByDescending(r => r.Danger))
        {
            string possibilities = string.Join(", ", reference.Possibilities);
            sb.AppendLine($"{reference.Name}({reference.Danger} threat):\n{possibilities}\n");
        }

        if (_stats.previewMod.workshopMod)
        {
            sb.AppendLine("Turn off or unsubscribe from this mod if you are not sure that it uses these assemblies for good purposes.");
            // Button labels and actions pair up by index, so both arrays must keep the same order
            // and length.
            ConfigConnector.CreateDialogBoxMultibutton(sb.ToString(), new []{"Disable", "Workshop", "OK"}, new []{disableMod, openWorkshop, ignore} );
        }
        else
        {
            sb.AppendLine("Turn off or delete this mod if you are not sure that it uses these assemblies for good purposes.");
            ConfigConnector.CreateDialogBoxMultibutton(sb.ToString(), new []{"Disable", "OK"}, new []{disableMod, ignore} );
        }
    }
    /// <summary>
    /// Reads the static _stats and _MenuModList set by the hooks, so it acts on whichever mod is
    /// previewed when pressed; it toggles that mod off and redraws all mod buttons.
    /// </summary>
    Action disableMod = () =>
    {
        MenuModList.ModButton mb = ConfigContainer.menuTab.modList.GetModButton(_stats.previewMod.id);
        _MenuModList._ToggleMod_SubDisable(mb);
        _MenuModList.RefreshAllButtons();
    };
    /// <summary>
    /// Opens the Steam overlay on the previewed mod's workshop page, built from its workshopId.
    /// </summary>
    Action openWorkshop = () =>
    {
        Steamworks.SteamFriends.ActivateGameOverlayToWebPage($"https://steamcommunity.com/sharedfiles/filedetails/?id={_stats.previewMod.workshopId}");
    };
    /// <summary>
    /// Does nothing, so "OK" just closes the dialog.
    /// </summary>
    Action ignore = () => { };
    
    /// <summary>
    /// The action fields above are initialised lambdas, which in C# can only use static members, so
    /// the hook state they need is kept here.
    /// </summary>
    private static InternalOI_Stats _stats;
    private static MenuModList _MenuModList;

    /// <summary>
    /// Adds the icon button to tab index 1 only when at least one mod matched; otherwise the button
    /// stays null and the preview hook does nothing.
    /// </summary>
    private void InternalOI_Stats_InitializeHook(On.Menu.Remix.InternalOI_Stats.orig_Initialize orig, InternalOI_Stats self)
    {
        orig.Invoke(self);
        if (dangerousMods.Any())
        {
            btnShowDangerousModInfo = new OpSimpleImageButton(new Vector2(520, 440), new Vector2(30, 30), "MW_Low_Danger");
            btnShowDangerousModInfo.OnClick += btnShowDangerousModInfo_OnClick;
            self.Tabs[1].AddItems(btnShowDangerousModInfo);
        }
    }
    /// <summary>
    /// Records the stats object for the dialog actions, then shows or hides the button for each
    /// previewed mod. The sprite name is built from the enum name, e.g. High gives
    /// "MW_High_Danger", which must exist in the loaded atlas.
    /// </summary>
    private void InternalOI_Stats__PreviewModHook(On.Menu.Remix.InternalOI_Stats.orig__PreviewMod orig, InternalOI_Stats self, MenuModList.ModButton button)
    {
        orig.Invoke(self, button);
        _stats = self;
        if (btnShowDangerousModInfo != null)
        {
            if (dangerousMods.Any(dangerousMod => dangerousMod.Mod.id == self.previewMod.id))
            {
                List<ReferenceInfo> referenceInfos = dangerousMods
                    .FirstOrDefault(dangerousMod => dangerousMod.Mod.id == self.previewMod.id).References;
                ReferenceInfo maxDangerReferenceInfo = referenceInfos.OrderByDescending(r => r.Danger).FirstOrDefault();
                btnShowDangerousModInfo.ChangeElement($"MW_{maxDangerReferenceInfo.Danger}_Danger");
                btnShowDangerousModInfo.description = $"Mod danger: {maxDangerReferenceInfo.Danger}";
                btnShowDangerousModInfo.PosY = self.lblName.PosY;
                btnShowDangerousModInfo.Show();
            }
            else
            {
                btnShowDangerousModInfo.Hide();   
            }
        }
    }
    
    /// <summary>
    /// Keeps the mod list so disableMod can find and toggle buttons.
    /// </summary>
    private void MenuModList_ctorHook(On.Menu.Remix.MenuModList.orig_ctor orig, MenuModList self, ConfigMenuTab tab)
    {
        orig.Invoke(self, tab);
        _MenuModList = self;
    }

    /// <summary>
    /// Colours each matched mod's button by its worst entry: Low green, Middle yellow, High red.
    /// With entries Low and High, the descending sort yields High, so the button turns red.
    /// </summary>
    private void MenuModList_ModButton_ctorHook(On.Menu.Remix.MenuModList.ModButton.orig_ctor orig, MenuModList.ModButton self, MenuModList list, int index)
    {
        orig.Invoke(self, list, index);
        ModManager.Mod mod = self.itf.mod;
        if (dangerousMods.Any(dangerousMod => dangerousMod.Mod.id == mod.id))
        {
            List<ReferenceInfo> referenceInfos = dangerousMods
                .FirstOrDefault(dangerousMod => dangerousMod.Mod.id == mod.id).References;
            ReferenceInfo maxDangerReferenceInfo = referenceInfos.OrderByDescending(r => r.Danger).FirstOrDefault();
            if (maxDangerReferenceInfo.Danger == DangerLevel.Low)
            {
                self.SetColor(Color.green);
            }
            else if (maxDangerReferenceInfo.Danger == DangerLevel.Middle)
            {
                self.SetColor(Color.yellow);
            }
            else if (maxDangerReferenceInfo.Danger == DangerLevel.High)
            {
                self.SetColor(Color.red);
            }
        }
    }

    /// <summary>
    /// BitConverter gives "AB-CD-…"; removing dashes and lowercasing yields 32 lowercase hex
    /// characters, the form compared with ReferenceInfo.Hash.
    /// </summary>
    private string CalculateMD5(string filePath)
    {
        using (var md5 = MD5.Create())
        using (var stream = File.OpenRead(filePath))
        {
            byte[] hash = md5.ComputeHash(stream);
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }
    

    /// <summary>
    /// Runs the original first. Any exception is logged and rethrown, leaving IsInit false so a
    /// later call runs the whole init again.
    /// </summary>
    private void RainWorldPreModsInit(On.RainWorld.orig_PreModsInit orig, RainWorld self)
    {
        orig.Invoke(self);
        try
        {
            if (IsInit) return;
            // Supplies the MW_*_Danger icon sprites used by the menu hooks.
            Futile.atlasManager.LoadAtlas("assets/MW_UI_Icons");

            dangerousMods = new List<DangerousMod>();
            referenceInfos = new List<ReferenceInfo>();

            // An environment variable can override the default endpoint. GetApiResponse returns
            // null on any failure, which selects the cache branch below.
            string responseJson = GetApiResponse(Environment.GetEnvironmentVariable("MODWATCHER_API_URL") ?? "https://api.references.example/modwatcher");
            // Creating an empty cache file keeps the fallback read from failing on a first run
            // without network; BuildReferenceJson turns a null result into an empty dictionary.
            if (!File.Exists(GetSavesDir() + Path.DirectorySeparatorChar + "references.json")) 
                File.Create(GetSavesDir() + Path.DirectorySeparatorChar + "references.json").Dispose();
            if (responseJson != null)
            {
                Dictionary<string, ReferenceInfo> referenceDictionary = BuildReferenceJson(responseJson);
                foreach (KeyValuePair<string, ReferenceInfo> kvp in referenceDictionary)
                {
                    referenceInfos.Add(kvp.Value);
                }
                // Only the dictionary values are used; the keys are ignored. The raw response
                // replaces the cache, so the next offline run reads this list.
                File.WriteAllText(GetSavesDir() + Path.DirectorySeparatorChar + "references.json", responseJson);
                
            }
            else
            {
                foreach (KeyValuePair<string, ReferenceInfo> kvp in BuildReferenceJson(File.ReadAllText(GetSavesDir() + Path.DirectorySeparatorChar + "references.json"))) 
                    referenceInfos.Add(kvp.Value);
            }

            // Skips this plugin's own mod by id.
            if (ModManager.InstalledMods != null && referenceInfos.Count > 0)
                foreach (ModManager.Mod mod in ModManager.InstalledMods.Where(mod => mod.id != "peldetec.ModWatcher").ToArray())
                {
                    if (!string.IsNullOrEmpty(mod.path))
                    {
                        string[] modDLLs = GetModDLLs(mod.path);
                        if (modDLLs != null)
                        {
                            List<ReferenceInfo> referencesFoundInFiles = new List<ReferenceInfo>();
                            foreach (string dllPath in modDLLs)
                            {
                                try
                                {
                                    // Any exception from here on, including an unresolvable
                                    // referenced assembly, is logged with the DLL path and skips
                                    // the rest of this DLL, its Defender scan included, while
                                    // other DLLs continue.
                                    Assembly modAssembly = Assembly.LoadFile(dllPath);

                                    // Namespaces come from the declaring types of all members,
                                    // deduplicated so each is checked once.
                                    IEnumerable<string> namespaces = modAssembly.GetTypes()
                                        .SelectMany(t => t.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                                        .Select(m => m.DeclaringType?.Namespace)
                                        .Where(ns => ns != null)
                                        .Distinct();
                                    foreach (var ns in namespaces)
                                    {
                                        Type firstType = modAssembly.GetTypes()
                                                            .FirstOrDefault(t => t.Namespace == ns);
                                                    
                                        if (firstType != null)
                                        {
                                            // firstType belongs to modAssembly, so this hashes the
                                            // loaded DLL file itself, once per namespace; a hash
                                            // match is therefore added once per namespace.
                                            string assemblyHash = CalculateMD5(firstType.Assembly.Location);

                                            foreach (var refInfo in referenceInfos)
                                            {
                                                if (refInfo.Name == ns || refInfo.Hash == assemblyHash)
                                                {
                                                    referencesFoundInFiles.Add(refInfo);
                                                }
                                            }
                                        }
                                    }
                                    // Each referenced assembly is resolved with Assembly.Load and
                                    // its file hashed, so an entry can match by name or by file
                                    // contents.
                                    foreach (var refAssemblyName in modAssembly.GetReferencedAssemblies())
                                    {
                                        string assemblyHash = CalculateMD5(Assembly.Load(refAssemblyName).Location);
                                        foreach (var refInfo in referenceInfos)
                                        {
                                            if (refInfo.Name == refAssemblyName.Name || refInfo.Hash == assemblyHash)
                                            {
                                                referencesFoundInFiles.Add(refInfo);
                                            }
                                        }
                                    }

                                    // Runs only when the Defender executable exists; the returned
                                    // tuple is not read, so the scan does not change
                                    // dangerousMods.
                                    if (File.Exists(WindowsDefenderHelper.DefenderPath))
                                    {
                                        WindowsDefenderHelper.ScanFileOrDirectory(dllPath);
                                    }
                                    
                                }
                                catch (TypeLoadException ex)
                                {
                                    // Listed before the general catch, as C# requires the more
                                    // specific type first.
                                    Logger.LogError($"Error loading type in {dllPath}: {ex.Message}");
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogError($"Processing error {dllPath}: {ex.Message}");
                                }

                            }
                            // Only mods with at least one match are recorded.
                            if (referencesFoundInFiles.Count > 0)
                                dangerousMods.Add(new DangerousMod(mod, referencesFoundInFiles));
                        }
                    }
                }
            dangerousMods = dangerousMods.Distinct().ToList();
            // Menu and cleanup hooks are attached only after a complete scan.
            On.Menu.Remix.MenuModList.ModButton.ctor += MenuModList_ModButton_ctorHook;
            On.Menu.Remix.InternalOI_Stats.Initialize += InternalOI_Stats_InitializeHook;
            On.Menu.Remix.InternalOI_Stats._PreviewMod += InternalOI_Stats__PreviewModHook;
            On.RainWorldGame.ShutDownProcess += RainWorldGameOnShutDownProcess;
            On.GameSession.ctor += GameSessionOnctor;
            On.Menu.Remix.MenuModList.ctor += MenuModList_ctorHook;
            IsInit = true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex);
            throw;
        }
    }

    /// <summary>
    /// Blocks on the request with a 12-second limit. A timeout surfaces as TaskCanceledException
    /// and logs a warning, other failures log an error, and both return null.
    /// </summary>
    private string GetApiResponse(string url)
    {
        using (HttpClient client = new HttpClient())
        {
            client.Timeout = TimeSpan.FromSeconds(12);

            try
            {
                return client.GetStringAsync(url).GetAwaiter().GetResult();
            }
            catch (TaskCanceledException)
            {
                Logger.LogWarning("API request timed out. Skipping...");
                return null;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error fetching API response: {ex.Message}");
                return null;
            }
        }
    }
    
    private void RainWorldGameOnShutDownProcess(On.RainWorldGame.orig_ShutDownProcess orig, RainWorldGame self)
    {
        orig.Invoke(self);
        // Empties the lists; since IsInit stays true, nothing refills them, and the menu hooks
        // then find no matches.
        ClearMemory();
    }
    private void GameSessionOnctor(On.GameSession.orig_ctor orig, GameSession self, RainWorldGame game)
    {
        orig.Invoke(self, game);
        // Same clearing when a game session is constructed, so the scan results do not stay in
        // memory during play.
        ClearMemory();
    }
    private void ClearMemory()
    {
        referenceInfos?.Clear();
        dangerousMods?.Clear();
    }
}
