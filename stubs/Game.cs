// Stand-ins for the game's own assembly and its UI library Futile: only what the plug-in uses. The hooked
// methods run their original body through the hooks of On (Hooks.cs), as the generated hook assembly does.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

public class RainWorld
{
    public void PreModsInit() => On.RainWorld.Wrap(self => { })(this);
}

public class RainWorldGame
{
    public void ShutDownProcess() => On.RainWorldGame.Wrap(self => { })(this);
}

public class GameSession
{
    public RainWorldGame game;

    public GameSession(RainWorldGame game) => On.GameSession.Wrap((self, g) => self.game = g)(this, game);
}

public static class ModManager
{
    public static List<Mod> InstalledMods = new List<Mod>();

    public class Mod
    {
        public string id, path;
        public bool workshopMod, enabled = true;
        public ulong workshopId;
    }
}

public static class Futile
{
    public static readonly FAtlasManager atlasManager = new FAtlasManager();
}

public class FAtlasManager
{
    private readonly HashSet<string> elements = new HashSet<string>();

    public bool DoesContainElementWithName(string name) => elements.Contains(name);

    /// <summary>Reads path + ".txt" (TexturePacker JSON) from the first installed mod's folder that holds it.</summary>
    public void LoadAtlas(string path)
    {
        string file = ModManager.InstalledMods.Select(mod => Path.Combine(mod.path, path + ".txt")).FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException("No installed mod holds the atlas " + path);
        foreach (JProperty frame in ((JObject)JObject.Parse(File.ReadAllText(file))["frames"]).Properties())
            elements.Add(frame.Name.EndsWith(".png") ? frame.Name.Remove(frame.Name.Length - 4) : frame.Name);
    }
}

namespace RWCustom
{
    public static class Custom
    {
        /// <summary>The game's folder, set by the start.</summary>
        public static string rootFolder;

        public static string RootFolderDirectory() => rootFolder;
    }
}
