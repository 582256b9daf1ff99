// Stand-ins for Unity (UnityEngine), the mod loader BepInEx and Steamworks: only what the plug-in uses.
using System;
using System.Reflection;

namespace UnityEngine
{
    public record struct Vector2(float x, float y);

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color green => new Color(0, 1, 0, 1);
        /// <summary>
        /// Yellow is pure (1, 1, 0, 1) here, while Unity's Color.yellow is (1, 0.92, 0.016, 1).
        /// </summary>
        public static Color yellow => new Color(1, 1, 0, 1);
        public static Color red => new Color(1, 0, 0, 1);
        /// <summary>
        /// Unity prints three decimals, as RGBA(1.000, 0.000, 0.000, 1.000), where this prints the
        /// floats plainly.
        /// </summary>
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public class MonoBehaviour
    {
        /// <summary>Calls the named method of this object, public or not, as Unity does for OnEnable.</summary>
        public void SendMessage(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null);
    }
}

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; } = new Logging.ManualLogSource();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public void LogError(object data) => Console.Error.WriteLine("[Error] " + data);
        public void LogWarning(object data) => Console.Error.WriteLine("[Warning] " + data);
    }
}

namespace Steamworks
{
    public static class SteamFriends
    {
        public static void ActivateGameOverlayToWebPage(string url) => Console.WriteLine("Steam overlay would open " + url);
    }
}
