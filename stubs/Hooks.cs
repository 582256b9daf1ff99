// Stand-in for the hook assembly generated from the game (namespace On): a static event for each hooked
// method, of a hook_X delegate that takes an orig_X delegate (the original body) and the method's arguments.
using System;

namespace On
{
    internal static class Hooks
    {
        /// <summary>Wraps body in each hook, so that the hook added last runs first and is handed the rest as orig.</summary>
        internal static TOrig Chain<THook, TOrig>(THook hooks, TOrig body, Func<THook, TOrig, TOrig> wrap) where THook : Delegate
        {
            // Each pass wraps the chain built so far. With hooks A then B added, A wraps body and
            // B wraps that, so B runs first, its orig calls A and A's orig runs body. With no
            // hooks, body runs alone. The list is read on every call, so a hook added later
            // applies to the next call.
            foreach (THook hook in hooks?.GetInvocationList() ?? new Delegate[0]) body = wrap(hook, body);
            return body;
        }
    }

    public static class RainWorld
    {
        public delegate void orig_PreModsInit(global::RainWorld self);
        public delegate void hook_PreModsInit(orig_PreModsInit orig, global::RainWorld self);
        public static event hook_PreModsInit PreModsInit;
        internal static orig_PreModsInit Wrap(orig_PreModsInit body) => Hooks.Chain(PreModsInit, body, (hook, orig) => self => hook(orig, self));
    }

    public static class RainWorldGame
    {
        public delegate void orig_ShutDownProcess(global::RainWorldGame self);
        public delegate void hook_ShutDownProcess(orig_ShutDownProcess orig, global::RainWorldGame self);
        public static event hook_ShutDownProcess ShutDownProcess;
        internal static orig_ShutDownProcess Wrap(orig_ShutDownProcess body) => Hooks.Chain(ShutDownProcess, body, (hook, orig) => self => hook(orig, self));
    }

    public static class GameSession
    {
        public delegate void orig_ctor(global::GameSession self, global::RainWorldGame game);
        public delegate void hook_ctor(orig_ctor orig, global::GameSession self, global::RainWorldGame game);
        public static event hook_ctor ctor;
        internal static orig_ctor Wrap(orig_ctor body) => Hooks.Chain(ctor, body, (hook, orig) => (self, game) => hook(orig, self, game));
    }
}

namespace On.Menu.Remix
{
    using global::Menu.Remix;

    public static class MenuModList
    {
        public delegate void orig_ctor(global::Menu.Remix.MenuModList self, ConfigMenuTab tab);
        public delegate void hook_ctor(orig_ctor orig, global::Menu.Remix.MenuModList self, ConfigMenuTab tab);
        public static event hook_ctor ctor;
        internal static orig_ctor Wrap(orig_ctor body) => Hooks.Chain(ctor, body, (hook, orig) => (self, tab) => hook(orig, self, tab));

        public static class ModButton
        {
            public delegate void orig_ctor(global::Menu.Remix.MenuModList.ModButton self, global::Menu.Remix.MenuModList list, int index);
            public delegate void hook_ctor(orig_ctor orig, global::Menu.Remix.MenuModList.ModButton self, global::Menu.Remix.MenuModList list, int index);
            public static event hook_ctor ctor;
            internal static orig_ctor Wrap(orig_ctor body) => Hooks.Chain(ctor, body, (hook, orig) => (self, list, index) => hook(orig, self, list, index));
        }
    }

    public static class InternalOI_Stats
    {
        public delegate void orig_Initialize(global::Menu.Remix.InternalOI_Stats self);
        public delegate void hook_Initialize(orig_Initialize orig, global::Menu.Remix.InternalOI_Stats self);
        public static event hook_Initialize Initialize;
        internal static orig_Initialize Wrap(orig_Initialize body) => Hooks.Chain(Initialize, body, (hook, orig) => self => hook(orig, self));

        public delegate void orig__PreviewMod(global::Menu.Remix.InternalOI_Stats self, global::Menu.Remix.MenuModList.ModButton button);
        public delegate void hook__PreviewMod(orig__PreviewMod orig, global::Menu.Remix.InternalOI_Stats self, global::Menu.Remix.MenuModList.ModButton button);
        public static event hook__PreviewMod _PreviewMod;
        internal static orig__PreviewMod Wrap(orig__PreviewMod body) => Hooks.Chain(_PreviewMod, body, (hook, orig) => (self, button) => hook(orig, self, button));
    }
}
