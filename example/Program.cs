using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ControllerPro.Example
{
    /// <summary>
    /// Does the game's part around the plug-in: loads a world, starts the plug-in through the
    /// loader, then plays a script of commands, one a line, at 60 frames a second.
    /// </summary>
    public class Script
    {
        public const float Fps = 60f;
        public TextWriter Out = Console.Out;
        /// <summary>The folder holding config/ (BepInEx's) and plugins/ (the plug-in's own).</summary>
        public string Dir;
        public List<BaseUnityPlugin> Plugins;
        Container chest;

        /// <summary>
        /// The plug-in, then a world, as the loader and the game start them. The same dir a second
        /// time finds the first start's settings files.
        /// </summary>
        public static Script Start(string dir = null)
        {
            dir ??= Path.Combine(Path.GetTempPath(), "cp-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            string plugins = Path.Combine(dir, "plugins");
            Directory.CreateDirectory(plugins);
            Paths.ConfigPath = Path.Combine(dir, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // A second start in one process (the tests) first drops the previous plug-in object
            // and its patches, as a fresh game would have none.
            foreach (var old in loaded) if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
            new HarmonyLib.Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            // The loader starts the plug-in when the game starts, before any world: its object is
            // then older than the world's, so its Update runs first in each frame, as in the game.
            var s = new Script { Dir = dir };
            s.Plugins = loaded = Chainloader.Load(typeof(Plugin).Assembly, Path.Combine(plugins, "ControllerPro.dll"));
            World.Load();
            return s;
        }
        static List<BaseUnityPlugin> loaded = new List<BaseUnityPlugin>();

        /// <summary>Runs every line of a script.</summary>
        public void RunAll(TextReader r)
        {
            for (string line; (line = r.ReadLine()) != null;) Run(line);
        }

        /// <summary>Runs one command. `#` starts a comment; a blank line does nothing.</summary>
        public void Run(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            line = line.Trim();
            if (line.Length == 0) return;
            Out.WriteLine("> " + line);
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string[] args = w.Skip(1).ToArray();
            switch (w[0])
            {
                case "pad": ZInput.SetGamepadActive(true); Frames(1); break;
                case "keyboard": ZInput.SetGamepadActive(false); Frames(1); break;
                case "press":
                    foreach (string b in args) ZInput.SetButton(b, true);
                    Frames(1);
                    foreach (string b in args) ZInput.SetButton(b, false);
                    Frames(1);
                    break;
                case "hold":
                    ZInput.SetButton(args[0], true);
                    Wait(Num(args[1]));
                    ZInput.SetButton(args[0], false);
                    Frames(1);
                    break;
                case "down": foreach (string b in args) ZInput.SetButton(b, true); Frames(1); break;
                case "up": foreach (string b in args) ZInput.SetButton(b, false); Frames(1); break;
                case "stick": ZInput.SetStick(args[0] == "left", new Vector2(Num(args[1]), Num(args[2]))); Frames(1); break;
                case "wait": Wait(Num(args[0])); break;
                case "frame": Frames(1, Num(args[0])); break;
                case "give":
                    Bag().AddItem(World.Item(args[0], args.Length > 1 ? (int)Num(args[1]) : 1, args.Length > 2 ? (int)Num(args[2]) : 1));
                    Frames(1);
                    break;
                case "equip": Me().EquipItem(Find(Bag(), args[0])); Frames(1); break;
                case "use":
                    {
                        var items = new List<(string, int)>();
                        for (int i = 1; i + 1 < args.Length; i += 2) items.Add((args[i], (int)Num(args[i + 1])));
                        GameObject go = World.Spawn(args[0], items.ToArray());
                        if (args[0] == "chest") chest = go.GetComponent<Container>();
                        Me().Interact(go, false, false);
                        Frames(1);
                        break;
                    }
                case "inventory": InventoryGui.instance.Show(null); Frames(1); break;
                case "menu": Menu.instance.Show(); Frames(1); break;
                case "settings": Menu.instance.Show(); Menu.instance.OnSettings(); Frames(1); break;
                case "build": Me().SetPlaceMode(true); Hud.instance.ShowPieceSelection(); Frames(1); break;
                // Game events
                case "effect": Me().AddStatusEffect(args[0], Num(args[1])); Frames(1); break;
                case "pickup":
                    {
                        int n = args.Length > 1 ? (int)Num(args[1]) : 1;
                        ItemDrop.ItemData it = World.Item(args[0], n);
                        if (Bag().AddItem(it)) Me().ShowPickupMessage(it, n);
                        Frames(1);
                        break;
                    }
                case "stamina": Me().m_stamina = Num(args[0]); Frames(1); break;
                case "eitr": Me().m_eitr = Num(args[0]); Frames(1); break;
                // Sprinting is running (the left stick held in) while moving forward.
                case "sprint":
                    ZInput.SetButton("JoyLStick", args[0] == "on");
                    ZInput.SetStick(true, args[0] == "on" ? new Vector2(0f, 1f) : Vector2.zero);
                    Frames(1);
                    break;
                case "set": Set(line.Substring(3).Trim()); Frames(1); break;
                case "show": Show(args.Length > 0 ? string.Join(" ", args) : ""); break;
                default: Out.WriteLine("unknown command: " + w[0]); break;
            }
        }

        /// <summary>Runs n frames (of 1/60 s unless told); an exception out of a frame is printed, as the engine logs it, and play goes on.</summary>
        public void Frames(int n, float seconds = Engine.FrameTime)
        {
            for (int i = 0; i < n; i++)
            {
                try { Engine.Step(seconds); }
                catch (Exception e) { Out.WriteLine("frame " + Time.frameCount + ": " + e); }
            }
        }

        public void Wait(float seconds) => Frames(Math.Max(1, (int)Math.Round(seconds * Fps)));

        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static Player Me() => Player.m_localPlayer;
        static Inventory Bag() => ((Humanoid)Player.m_localPlayer).GetInventory();

        static ItemDrop.ItemData Find(Inventory inv, string name) =>
            inv.GetAllItems().FirstOrDefault(i => Name(i) == name || i.m_shared.m_name == name)
            ?? throw new ArgumentException("no " + name + " in the bag");

        // The prefab name, as `give` takes it.
        static string Name(ItemDrop.ItemData i) => i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name;

        /// <summary>
        /// Sets a setting through its ConfigEntry, as a settings manager does: the text after `set`
        /// starts with the section and the key (either may hold spaces), the rest is the value.
        /// </summary>
        void Set(string rest)
        {
            foreach (var f in typeof(Plugin).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (!(f.GetValue(null) is ConfigEntryBase e)) continue;
                string head = e.Definition.Section + " " + e.Definition.Key + " ";
                if (!rest.StartsWith(head, StringComparison.Ordinal)) continue;
                e.BoxedValue = TomlTypeConverter.ConvertToValue(rest.Substring(head.Length).Trim(), e.SettingType);
                Out.WriteLine(e.Definition.Section + " / " + e.Definition.Key + " = " + e.BoxedValue);
                return;
            }
            Out.WriteLine("no setting: " + rest);
        }

        void Show(string what)
        {
            switch (what)
            {
                case "bag": ShowItems(Bag()); return;
                case "chest": if (chest != null) ShowItems(chest.GetInventory()); else Out.WriteLine("no chest"); return;
                case "player": ShowPlayer(); return;
                case "input": Out.WriteLine("  " + string.Join(", ", GameInput.LastFrame())); return;
            }
            GameObject go = null;
            foreach (GameObject g in Resources.FindObjectsOfTypeAll(typeof(GameObject)))
                if (g.name == what && (go == null || (g.activeInHierarchy && !go.activeInHierarchy))) go = g;
            if (go == null) Out.WriteLine("no object " + what);
            else if (!go.activeInHierarchy) Out.WriteLine(what + " inactive");
            else Tree(go, 0);
        }

        // One line an object: name, screen rectangle, alpha, sprite, a slider's value, text; then its active children.
        void Tree(GameObject go, int depth)
        {
            var sb = new StringBuilder().Append(' ', depth * 2).Append(go.name);
            if (go.transform is RectTransform rt)
            {
                var c = new Vector3[4];
                rt.GetWorldCorners(c);
                sb.Append(string.Format(CultureInfo.InvariantCulture, " [{0:0} {1:0} {2:0}x{3:0}]", c[0].x, c[0].y, c[2].x - c[0].x, c[2].y - c[0].y));
            }
            sb.Append(" a=").Append(Alpha(go).ToString("0.##", CultureInfo.InvariantCulture));
            var img = go.GetComponent<Image>();
            if (img != null) sb.Append(' ').Append(img.sprite != null ? img.sprite.name : "blank");
            var slider = go.GetComponent<Slider>();
            if (slider != null) sb.Append(" value=").Append(slider.value.ToString(CultureInfo.InvariantCulture));
            var txt = go.GetComponent<TMP_Text>();
            if (txt != null) sb.Append(" \"").Append((txt.text ?? "").Replace("\n", "\\n")).Append('"');
            Out.WriteLine(sb);
            foreach (Transform ch in go.transform)
                if (ch.gameObject.activeSelf) Tree(ch.gameObject, depth + 1);
        }

        // The graphic's own alpha (0 when it is switched off) times every CanvasGroup above it.
        static float Alpha(GameObject go)
        {
            var g = go.GetComponent<Graphic>();
            float a = g == null ? 1f : g.enabled ? g.color.a : 0f;
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                var cg = t.GetComponent<CanvasGroup>();
                if (cg != null && cg.enabled) a *= cg.alpha;
            }
            return a;
        }

        void ShowItems(Inventory inv)
        {
            foreach (var i in inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                Out.WriteLine("  " + i.m_gridPos.x + "," + i.m_gridPos.y + " " + Name(i) + " x" + i.m_stack
                    + " q" + i.m_quality + (i.m_equipped ? " equipped" : ""));
        }

        // An equipped hand item that is not in a hand has been put away.
        static bool Sheathed(Player p) => Bag().GetAllItems().Any(i => i.m_equipped && i != p.GetRightItem() && i != p.GetLeftItem()
            && !(i.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs
                or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Ammo));

        void ShowPlayer()
        {
            Player p = Me();
            Out.WriteLine("  equipped: " + string.Join(", ", Bag().GetAllItems().Where(i => i.m_equipped).Select(Name)));
            Out.WriteLine("  crouching: " + p.IsCrouching() + ", dodging: " + p.InDodge() + ", sheathed: " + Sheathed(p)
                + ", sprinting: " + p.IsRunning() + ", stamina: " + Mathf.RoundToInt(p.GetStamina()) + ", eitr: " + Mathf.RoundToInt(p.GetEitr()));
            Out.WriteLine("  power used: " + (p.m_guardianPowerCooldown > 0f ? p.m_guardianSE.name : "no"));
            var log = MessageHud.instance.m_log;
            Out.WriteLine("  last message: " + (log.Count > 0 ? log[log.Count - 1] : "none"));
            Out.WriteLine("  did: " + string.Join(", ", p.m_done));
        }
    }

    static class Program
    {
        // dotnet run --project example -- [--dir DIR] [SCRIPT]; without SCRIPT the commands come on standard input.
        static int Main(string[] args)
        {
            string dir = null, file = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--dir" && i + 1 < args.Length) dir = args[++i];
                else file = args[i];
            }
            var s = Script.Start(dir);
            Console.WriteLine("dir: " + s.Dir);
            using (TextReader r = file != null ? new StreamReader(file) : Console.In) s.RunAll(r);
            return 0;
        }
    }
}
