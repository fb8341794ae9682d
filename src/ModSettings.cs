using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ControllerPro
{
    // The plug-in's own settings window, driven by the pad alone. It opens from its button in the
    // game's pause menu (or Select there), or on LT + Select in play when LTSelectOpensSettings is
    // on. Each entry steps through its values as it is changed, written through its ConfigEntry,
    // so SettingChanged fires and its file saves. The HUD stays visible around it as a live
    // preview.
    internal static class ModSettings
    {
        private const float Width = 700f;
        private const float Side = 28f;
        private const float Top = -64f;
        private const float RowH = 26f;
        private const float GroupH = 34f;
        private const float AboutH = 96f;
        private const float KeysH = 28f;
        private const float Bottom = 18f;
        private const string PickLine = "Opens the hotbar and HUD layout pick, with a live preview of each choice.";

        private class Row
        {
            public ConfigEntryBase entry;   // null for the HUD pick
            public RectTransform rt;
            public TMP_Text value;
        }

        public static bool Open { get; private set; }
        private static bool hidden;
        private static bool releaseWait;
        private static int closedFrame = -1;
        private static int openedFrame = -1;
        private static int sel;
        private static GameObject root;
        private static RectTransform panel;
        private static RectTransform focus;
        private static TMP_Text about;
        private static readonly List<Row> rows = new List<Row>();
        private static GameObject button;
        private static TMP_Text label;
        private static Menu labelMenu;
        private static string name;

        // True while the window is open, on the frame it closed, until B (which closed it) is
        // released, and while the HUD pick blocks, so the press that closed either reaches
        // nothing else.
        public static bool Blocking => Open || Time.frameCount == closedFrame || releaseWait || HudPick.Blocking;

        // LT held and Select pressed in play, with the setting on: the chord, not the chat or the map.
        public static bool LtSelectChord => Plugin.LtSelectSettings.Value && !Open
            && InPlay() && Core.RawHeld("JoyLTrigger") && Core.RawHeld("JoyBack");

        // The Settings button is up in the pause menu. Select is its shortcut, so the map stays shut.
        public static bool MenuButtonUp => button != null && button.activeInHierarchy;

        // The window owns the inventory frame while it is open, unless a drag or an assignment runs.
        public static bool Frame(InventoryGui gui, bool free)
        {
            return Open && free;
        }

        // Hidden for the HUD pick and shown again after it; Open stays true meanwhile.
        public static void HideForPick(bool hide)
        {
            hidden = hide;
            if (root != null) root.SetActive(Open && !hide);
        }

        // Safe in any state, even half built.
        public static void Close()
        {
            if (Open)
            {
                closedFrame = Time.frameCount;
                releaseWait = true;
                Plugin.Log.LogInfo("Settings window: closed");
            }
            Open = false;
            hidden = false;
            if (root != null) root.SetActive(false);
        }

        // The game's Settings label look: font, material, style and yellow ink. Size is left to the caller.
        public static void LabelStyle(TMP_Text x)
        {
            TMP_Text like = Label();
            if (like == null) { x.color = Yellow(); return; }
            x.font = like.font;
            x.fontSharedMaterial = like.fontSharedMaterial;
            x.fontStyle = like.fontStyle;
            x.color = like.color;
        }

        public static Color Grey()
        {
            return new Color(0.72f, 0.72f, 0.72f, 1f);
        }

        // The game's label ink once a label is found, an amber until then.
        public static Color Yellow()
        {
            TMP_Text like = Label();
            return like != null ? new Color(like.color.r, like.color.g, like.color.b, 1f) : new Color(1f, 0.72f, 0.25f, 1f);
        }

        // Every LateUpdate: the Settings button in the pause menu, and the game's Settings screen
        // for the Header size.
        public static void MenuTick()
        {
            Menu menu = Menu.instance;
            TextStyle.MeasureHeader(menu != null ? menu.m_settingsInstance : null);
            bool want = menu != null && Menu.IsVisible() && Plugin.Enabled.Value && ZInput.IsGamepadActive();
            if (want && button == null) BuildButton(menu);
            if (button != null && button.activeSelf != want) button.SetActive(want);
            if (MenuButtonUp && Core.RawDown("JoyBack")) Show(true);
        }

        // Every LateUpdate, before the HUD pick: opens on the chord, runs the window, closes on B.
        public static void LateTick()
        {
            if (releaseWait && !Core.RawHeld("JoyButtonB")) releaseWait = false;
            if (!Open)
            {
                if (LtSelectChord && Core.RawDown("JoyBack")) Show(false);
                return;
            }
            // A new world, the mod switched off or the pad put down ends the window.
            if (root == null || !Plugin.Enabled.Value || !ZInput.IsGamepadActive() || Player.m_localPlayer == null) { Close(); return; }
            // The press that opened the window acts on nothing in it.
            if (hidden || Time.frameCount == openedFrame) return;
            if (Core.RawDown("JoyButtonB")) { Close(); return; }
            int move = Core.RawDown("JoyDPadUp") || Core.RawDown("JoyLStickUp") ? -1 : Core.RawDown("JoyDPadDown") || Core.RawDown("JoyLStickDown") ? 1 : 0;
            int step = Core.RawDown("JoyDPadLeft") || Core.RawDown("JoyLStickLeft") ? -1 : Core.RawDown("JoyDPadRight") || Core.RawDown("JoyLStickRight") ? 1 : 0;
            bool ok = Core.RawDown("JoyButtonA");
            if (move != 0) sel = (sel + move + rows.Count) % rows.Count;
            else if (step != 0 || ok) Change(rows[sel].entry, step != 0 ? step : 1);
            // The pick may have hidden the window just now.
            if (!hidden) Refresh();
        }

        // In play on the pad: no bag, menu, map, text entry or other window.
        private static bool InPlay()
        {
            return Plugin.Enabled.Value && ZInput.IsGamepadActive() && Player.m_localPlayer != null
                && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() && !HudPick.Open
                && !TextInput.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus());
        }

        // The main file's four sections, then the internal file's HUD Style - Settings, in the
        // order they are bound. The null is the HUD pick, under the preset.
        private static ConfigEntryBase[] Entries()
        {
            return new ConfigEntryBase[] { Plugin.HudPreset, null, Plugin.HotbarStyle, Plugin.SwapDpadActions,
                Plugin.ShowButtonHints, Plugin.BuffStyle, Plugin.FeedStyle, Plugin.EquipProgress, Plugin.LtSelectSettings, Plugin.HudOnKbm,
                Plugin.ResourceStyle, Plugin.BottomBarSide, Plugin.RpgMap, Plugin.HudPickSeen, Plugin.ShowMinimap, Plugin.BuffPos };
        }

        // A bool toggles; a list steps to its next or previous value and wraps round.
        private static void Change(ConfigEntryBase e, int dir)
        {
            if (e == null) { HudPick.OpenFromSettings(); return; }
            if (e.SettingType == typeof(bool)) { e.BoxedValue = !(bool)e.BoxedValue; return; }
            AcceptableValueList<string> list = e.Description.AcceptableValues as AcceptableValueList<string>;
            if (list == null) return;
            string[] values = list.AcceptableValues;
            int i = Array.IndexOf(values, (string)e.BoxedValue);
            e.BoxedValue = values[(Math.Max(0, i) + dir + values.Length) % values.Length];
        }

        private static string Shown(ConfigEntryBase e)
        {
            if (e == null) return Hints.Glyph("JoyButtonA");
            object v = e.BoxedValue;
            return v is bool ? ((bool)v ? "On" : "Off") : v.ToString();
        }

        // Values follow every change (a preset switch resets the styles); written only on change.
        private static void Refresh()
        {
            foreach (Row r in rows)
                Set(r.value, Shown(r.entry));
            Row on = rows[sel];
            if (focus.anchoredPosition != on.rt.anchoredPosition) focus.anchoredPosition = on.rt.anchoredPosition;
            Set(about, on.entry != null ? on.entry.Description.Description : PickLine);
        }

        private static void Set(TMP_Text t, string s)
        {
            if (t.text != s) t.text = s;
        }

        private static void Show(bool fromMenu)
        {
            if (root == null) Build();
            if (root == null) return;
            if (fromMenu && Menu.instance != null) Menu.instance.Hide();
            Open = true;
            hidden = false;
            openedFrame = Time.frameCount;
            root.SetActive(true);
            // As the last sibling, the window draws above the HUD.
            root.transform.SetAsLastSibling();
            panel.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, panel.position.z);
            Refresh();
            Plugin.Log.LogInfo("Settings window: opened " + (fromMenu ? "from the pause menu" : "on LT + Select"));
        }

        private static void Build()
        {
            InventoryGui gui = InventoryGui.instance;
            Hud hud = Hud.instance;
            if (gui == null || hud == null || hud.m_rootObject == null) return;
            root = Favorites.Shell(gui, "ControllerPro_Settings", new Vector2(Width, 600f), Name() + " Settings", out panel, out _);
            // Only the window itself: the shell's dim, its root image, stays off, so the HUD shows.
            root.GetComponent<Image>().enabled = false;
            // Beside the HUD root, stretched over its parent, as the HUD pick is.
            root.transform.SetParent(hud.m_rootObject.transform.parent, false);
            Hints.Place(root, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            TMP_Text like = gui.m_weight != null ? gui.m_weight : gui.m_containerName;
            Vector2 top = new Vector2(0.5f, 1f);
            Vector2 left = new Vector2(0f, 0.5f);
            Vector2 right = new Vector2(1f, 0.5f);
            // The focus bar sits behind the rows.
            focus = Hints.Place(Hints.Img(Hints.New("focus", panel), null, new Color(1f, 1f, 1f, 0.08f)).gameObject,
                top, top, top, Vector2.zero, new Vector2(Width - Side, RowH));
            rows.Clear();
            string section = null;
            float y = Top;
            foreach (ConfigEntryBase e in Entries())
            {
                if (e != null && e.Definition.Section != section)
                {
                    section = e.Definition.Section;
                    TMP_Text head = Hints.Text(Hints.New("group", panel), like, TextStyle.GroupSize, Grey(), TextAlignmentOptions.BottomLeft);
                    Hints.Place(head.gameObject, top, top, top, new Vector2(0f, y), new Vector2(Width - 2f * Side, GroupH));
                    // "1. HUD layout" is headed HUD LAYOUT.
                    head.text = Regex.Replace(section, @"^\d+\.\s*", "");
                    TextStyle.Apply(head, TextStyle.Kind.Group);
                    y -= GroupH;
                }
                Row row = new Row { entry = e };
                GameObject go = Hints.New(e != null ? e.Definition.Key : "HudPick", panel);
                row.rt = Hints.Place(go, top, top, top, new Vector2(0f, y), new Vector2(Width - 2f * Side, RowH));
                TMP_Text key = Hints.Text(Hints.New("name", go.transform), like, 16f, Color.white, TextAlignmentOptions.Left);
                Hints.Place(key.gameObject, Vector2.zero, new Vector2(0.6f, 1f), left, Vector2.zero, Vector2.zero);
                // HUDPreset reads HUD Preset.
                key.text = e != null ? Regex.Replace(e.Definition.Key, "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ") : "Hotbar and HUD layout pick";
                TextStyle.Apply(key, TextStyle.Kind.Body);
                row.value = Hints.Text(Hints.New("value", go.transform), like, 16f, Color.white, TextAlignmentOptions.Right);
                Hints.Place(row.value.gameObject, new Vector2(0.6f, 0f), Vector2.one, right, Vector2.zero, Vector2.zero);
                TextStyle.Apply(row.value, TextStyle.Kind.Body);
                rows.Add(row);
                y -= RowH;
            }
            Vector2 bottom = new Vector2(0.5f, 0f);
            about = Hints.Text(Hints.New("about", panel), like, TextStyle.HintSmallSize, Color.white, TextAlignmentOptions.TopLeft);
            Hints.Place(about.gameObject, bottom, bottom, bottom, new Vector2(0f, Bottom + KeysH), new Vector2(Width - 2f * Side, AboutH));
            TextStyle.Apply(about, TextStyle.Kind.HintSmall);
            about.enableWordWrapping = true;
            TMP_Text keys = Hints.Text(Hints.New("keys", panel), like, TextStyle.HintSize, Color.white, TextAlignmentOptions.Center);
            Hints.Place(keys.gameObject, bottom, bottom, bottom, new Vector2(0f, Bottom), new Vector2(Width - 2f * Side, KeysH));
            TextStyle.Apply(keys, TextStyle.Kind.Hint);
            keys.text = Hints.Glyph("JoyDPadUp") + Hints.Glyph("JoyDPadDown") + "  Choose     " + Hints.Glyph("JoyDPadLeft") + Hints.Glyph("JoyDPadRight")
                + " " + Hints.Glyph("JoyButtonA") + "  Change     " + Hints.Glyph("JoyButtonB") + "  Close";
            panel.sizeDelta = new Vector2(Width, -y + AboutH + KeysH + Bottom + 8f);
            sel = Mathf.Clamp(sel, 0, rows.Count - 1);
            root.SetActive(false);
        }

        // A copy of the pause menu's Continue button, with its game parts removed, under it in a
        // layout group, else below the lowest button, a third of a button apart.
        private static void BuildButton(Menu menu)
        {
            Button source = menu.m_continueButton;
            if (source == null) return;
            Transform parent = source.transform.parent;
            button = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
            button.name = "cp_settingsButton";
            RectTransform rt = (RectTransform)button.transform;
            if (parent.GetComponent<LayoutGroup>() != null) rt.SetSiblingIndex(source.transform.GetSiblingIndex() + 1);
            else
            {
                float low = rt.anchoredPosition.y;
                foreach (Transform other in parent)
                    if (other.GetComponent<Button>() != null) low = Mathf.Min(low, ((RectTransform)other).anchoredPosition.y);
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, low - rt.sizeDelta.y * 4f / 3f);
                rt.SetAsLastSibling();
            }
            foreach (Component part in button.GetComponentsInChildren<Component>(true))
            {
                string typeName = part != null ? part.GetType().Name : "";
                if (typeName == "UIGamePad" || typeName == "UIInputHint" || typeName == "Localize")
                    UnityEngine.Object.Destroy(part);
            }
            Button b = button.GetComponent<Button>();
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(() => Show(true));
            Plugin.Log.LogInfo("Settings button: added to the pause menu");
            TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
            if (text == null) return;
            text.text = Hints.Glyph("JoyBack") + "  " + Name() + " Settings";
            // Only the label's branch stays; a copied glyph hint would name Continue's key.
            Transform keep = text.transform;
            while (keep.parent != rt) keep = keep.parent;
            foreach (Transform child in rt)
                if (child != keep) child.gameObject.SetActive(false);
        }

        // The plug-in's display name, from its BepInPlugin attribute.
        private static string Name()
        {
            if (name == null) name = ((BepInPlugin)Attribute.GetCustomAttribute(typeof(Plugin), typeof(BepInPlugin))).Name;
            return name;
        }

        // A Settings label in the game's yellow ink, at size 14 if there is one, read from the
        // Settings prefab; looked for once for each menu.
        private static TMP_Text Label()
        {
            if (label != null || Menu.instance == labelMenu) return label;
            labelMenu = Menu.instance;
            if (labelMenu.m_settingsPrefab == null) return null;
            foreach (TMP_Text t in labelMenu.m_settingsPrefab.GetComponentsInChildren<TMP_Text>(true))
            {
                Color c = t.color;
                if (c.r <= 0.8f || c.g <= 0.45f || c.g >= 0.85f || c.b >= 0.35f || string.IsNullOrEmpty(t.text)) continue;
                bool at14 = Mathf.Abs(t.fontSize - 14f) < 0.5f;
                if (label == null || at14) label = t;
                if (at14) break;
            }
            Plugin.Log.LogInfo("Settings labels: " + (label != null ? "'" + label.text + "' from the Settings screen" : "none found, amber ink"));
            return label;
        }
    }
}
