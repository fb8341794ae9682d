// Stand-in for BepInEx's plug-in loader: loads the plug-ins of one assembly as the game's loader does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>For each [BepInPlugin] class: a GameObject kept across world loads, with the
        /// plug-in added to it (its Awake runs there). location is what Info.Location reports.</summary>
        public static List<BaseUnityPlugin> Load(Assembly assembly, string location)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var go = new GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                BaseUnityPlugin.Next = new PluginInfo { Metadata = meta, Location = location };
                plugins.Add((BaseUnityPlugin)go.AddComponent(type));
            }
            return plugins;
        }
    }
}
