// Stand-in for the game's mod menu (Menu.Remix) and its UI toolkit (Menu.Remix.MixedUI): only what the
// plug-in uses, shown on the console.
using System;
using System.Collections.Generic;
using System.Linq;
using Menu.Remix.MixedUI;
using UnityEngine;

namespace Menu.Remix
{
    public static class ConfigContainer
    {
        /// <summary>The mod menu, opened by the host.</summary>
        public static ConfigMenuTab menuTab;
    }

    public class ConfigMenuTab
    {
        public readonly MenuModList modList;

        public ConfigMenuTab() => modList = new MenuModList(this);
    }

    public static class ConfigConnector
    {
        /// <summary>Prints the text and the labels, reads one line and runs the action whose label was typed.</summary>
        public static void CreateDialogBoxMultibutton(string text, string[] labels, Action[] actions)
        {
            Console.WriteLine(text);
            Console.WriteLine("[" + string.Join("] [", labels) + "]");
            // Only a line that matches a label exactly, case-sensitively and after trimming, runs
            // its action. Any other line, or the end of input, runs nothing, whereas the game
            // shows clickable buttons instead of reading the console.
            int chosen = Array.IndexOf(labels, Console.ReadLine()?.Trim());
            if (chosen >= 0) actions[chosen]();
        }
    }

    public class MenuModList
    {
        public readonly List<ModButton> modButtons = new List<ModButton>();

        public MenuModList(ConfigMenuTab tab) => On.Menu.Remix.MenuModList.Wrap((self, t) =>
        {
            for (int i = 0; i < ModManager.InstalledMods.Count; i++) self.modButtons.Add(new ModButton(self, i));
        })(this, tab);

        public ModButton GetModButton(string id) => modButtons.FirstOrDefault(button => button.itf.mod.id == id);

        public void _ToggleMod_SubDisable(ModButton button) => button.itf.mod.enabled = false;

        public void RefreshAllButtons()
        {
            foreach (ModButton button in modButtons)
                Console.WriteLine($"{button.itf.mod.id}: {(button.itf.mod.enabled ? "on" : "off")}, {button.color?.ToString() ?? "no colour"}");
        }

        public class ModButton
        {
            public readonly ModItf itf = new ModItf();
            public Color? color;

            public ModButton(MenuModList list, int index) =>
                On.Menu.Remix.MenuModList.ModButton.Wrap((self, l, i) => self.itf.mod = ModManager.InstalledMods[i])(this, list, index);

            public void SetColor(Color color) => this.color = color;

            public class ModItf
            {
                public ModManager.Mod mod;
            }
        }
    }

    public class InternalOI_Stats
    {
        public ModManager.Mod previewMod;
        public OpTab[] Tabs;
        public OpLabel lblName;

        public void Initialize() => On.Menu.Remix.InternalOI_Stats.Wrap(self =>
        {
            self.Tabs = new[] { new OpTab(), new OpTab() };
            self.lblName = new OpLabel { PosY = 480 };
            self.Tabs[1].AddItems(self.lblName);
        })(this);

        public void _PreviewMod(MenuModList.ModButton button) =>
            On.Menu.Remix.InternalOI_Stats.Wrap((self, b) => self.previewMod = b.itf.mod)(this, button);
    }
}

namespace Menu.Remix.MixedUI
{
    public abstract class UIelement
    {
        public string description;
        public float PosY;
        public bool Hidden { get; private set; }

        public void Show() => Hidden = false;
        public void Hide() => Hidden = true;
    }

    public class OpLabel : UIelement { }

    public class OpTab
    {
        public readonly List<UIelement> items = new List<UIelement>();

        public void AddItems(params UIelement[] elements) => items.AddRange(elements);
    }

    public delegate void OnSignalHandler(UIelement trigger);

    public class OpSimpleImageButton : UIelement
    {
        public string element { get; private set; }
        public event OnSignalHandler OnClick;

        public OpSimpleImageButton(Vector2 pos, Vector2 size, string element)
        {
            PosY = pos.y;
            ChangeElement(element);
        }

        /// <summary>Throws, as the game does, where no loaded atlas holds the element.</summary>
        public void ChangeElement(string name) => element = Futile.atlasManager.DoesContainElementWithName(name)
            ? name : throw new KeyNotFoundException("No loaded atlas holds the element " + name);

        /// <summary>How the host clicks the button.</summary>
        public void Click() => OnClick?.Invoke(this);
    }
}
