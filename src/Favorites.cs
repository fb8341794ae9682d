using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ControllerPro
{
    /// <summary>
    /// The Controller Hotbar. The favorites are the bag's top row: columns 0-3 on the D-pad (up,
    /// down, left, right), columns 4-7 on LT with the face buttons (Y, A, X, B). WorldUpdate uses
    /// them in play and draws the cluster on the HUD; the picker moves them about from the bag.
    /// </summary>
    internal static class Favorites
    {
        private const float SlotSize = 54f;
        private const float IconSize = 46f;
        private const float LitFade = 0.1f;

        private static readonly string[] PadButtons = { "JoyDPadUp", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight" };
        private static readonly string[] FaceButtons = { "JoyButtonY", "JoyButtonA", "JoyButtonX", "JoyButtonB" };
        private static readonly string[] StickDirs = { "JoyLStickUp", "JoyLStickDown", "JoyLStickLeft", "JoyLStickRight" };
        private static readonly Vector2[] Dirs = { Vector2.up, Vector2.down, Vector2.left, Vector2.right };
        // Arm offsets from a set's centre, in up, down, left, right order, as HudPick's demo draws them.
        private static readonly Vector2[] CrossAt = { new Vector2(0f, 64f), new Vector2(0f, -64f), new Vector2(-64f, 0f), new Vector2(64f, 0f) };
        private static readonly Vector2[] CompactAt = { new Vector2(0f, 33f), new Vector2(0f, -33f), new Vector2(-66f, 0f), new Vector2(66f, 0f) };
        private static readonly Vector2[] RowAt = { new Vector2(-32f, 0f), new Vector2(32f, 0f), new Vector2(-96f, 0f), new Vector2(96f, 0f) };
        private static readonly Vector2[] FaceAt = { new Vector2(0f, 15.5f), new Vector2(0f, -15.5f), new Vector2(-15.5f, 0f), new Vector2(15.5f, 0f) };
        private static readonly Color Rest = new Color(0f, 0f, 0f, 0.5f);
        private static readonly Color Lit = new Color(1f, 1f, 1f, 0.1f);
        private static readonly Color EquipYellow = new Color(1f, 0.82f, 0.26f, 0.55f);
        private static readonly Color EquipBlue = new Color(0.3764706f, 0.65882355f, 0.8980392f, 0.76f);
        private static readonly MethodInfo M_Changed = AccessTools.Method(typeof(Inventory), "Changed");

        /// <summary>One drawn favorite and what it showed last.</summary>
        private class Slot
        {
            public Image bg, fill, icon, flash, border;
            public TMP_Text count;
            public ItemDrop.ItemData item;
            public bool equipped, red;
            public float flashAt = -10f;
        }

        /// <summary>The eight slots in one style, with their glyphs. Used on the HUD and in the picker.</summary>
        private class Cluster
        {
            public GameObject root;
            public string key;
            public bool face, middle;
            public Rect bounds;
            public readonly Slot[] slots = new Slot[8];
            public readonly TMP_Text[] glyphs = new TMP_Text[8];
            public TMP_Text dpad, lt;
        }

        private static Cluster hud;
        private static float heldK;
        private static CanvasGroup gameBar;
        private static bool gameBarHidden;
        private static bool inPlay;

        // D-pad down: the press being tracked, whether its hold already went to the game, and
        // the frame it was let go.
        private static bool downHeld, downFired, downBlocked;
        private static float downAt;
        private static int downEnd = -10;

        // The picker.
        private static bool editing;
        private static int focus;
        private static ItemDrop.ItemData carried;
        private static Cluster pick;
        private static GameObject picker;
        private static RectTransform pickPanel;
        private static Image focusFrame, carriedIcon;
        private static bool coverOn;
        private static readonly List<CanvasGroup> covered = new List<CanvasGroup>();

        /// <summary>The favorites are the bag's top row while the Controller Hotbar is enabled.</summary>
        public static bool TopRow => Plugin.FavEnabled.Value;

        /// <summary>LT + Menu in play: the game must see neither the Menu press nor the HUD toggle
        /// that a layout binds to the chord.</summary>
        public static bool QuickChord => inPlay && Core.RawHeld("JoyLTrigger");

        public static bool PickCarrying => editing && carried != null;

        /// <summary>The cluster's box on the HUD, null while it is hidden.</summary>
        public static RectTransform HudBox => hud != null && hud.root != null && hud.root.activeSelf ? hud.root.transform as RectTransform : null;

        /// <summary>The LT set needs the setting and the Alternative 1 layout, where LT is not block.</summary>
        public static bool SecondaryAvailable() => Plugin.FavSecondary.Value && ZInput.InputLayout == InputLayout.Alternative1;

        public static void WorldUpdate()
        {
            Player p = Player.m_localPlayer;
            bool pad = Plugin.Enabled.Value && Plugin.FavEnabled.Value && ZInput.IsGamepadActive();
            HideGameBar(pad && Plugin.HideHotbar.Value);
            inPlay = pad && p != null && !p.IsDead() && !p.InIntro()
                && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen()
                && !TextInput.IsVisible() && !StoreGui.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus())
                && !Hud.InRadial() && !Hud.IsPieceSelectionVisible() && !ModSettings.Blocking;
            bool lt = inPlay && Core.RawHeld("JoyLTrigger");
            bool face = SecondaryAvailable();
            Core.FavWorld = inPlay;
            Core.FavLT = Core.PadRadialLt = inPlay && face;
            Core.FavFace = Core.FavLT && lt;
            Inventory inv = p != null ? p.GetInventory() : null;

            // The items sit on the D-pad alone, or on LT + D-pad with the swap; the other layer is
            // the game's own.
            bool items = inPlay && (Plugin.SwapDpadActions.Value ? lt : !lt);
            bool sprint = Plugin.FavDimSprint.Value && p != null && p.IsRunning();
            if (items)
            {
                for (int d = 0; d < 4; d++)
                    if (d != 1 && Core.RawDown(PadButtons[d])) Press(p, inv, d, sprint);
            }
            if (Core.FavFace)
            {
                for (int f = 0; f < 4; f++)
                    if (Core.RawDown(FaceButtons[f])) Press(p, inv, 4 + f, sprint);
            }
            DownTick(p, inv, items && inv.GetItemAt(1, 0) != null, sprint);

            // LT + Menu opens the picker on its own, over the bag. The button itself is read, as
            // with LT held a layout may give it another action.
            if (inPlay && lt && Core.RawDown("JoyStart") && InventoryGui.instance != null)
            {
                Core.QuickAssign = true;
                Core.QuickFrame = Time.frameCount;
                InventoryGui.instance.Show(null, 1);
            }
            Draw(p, inv, pad, lt && face);
        }

        // D-pad down belongs to its favorite while one is there: a tap uses it, a hold past
        // DownHoldSeconds hands the game its own down action once. Owned all along, not only
        // from the press, so the game's read on the press frame cannot slip through.
        private static void DownTick(Player p, Inventory inv, bool owned, bool sprint)
        {
            float now = Time.unscaledTime;
            if (owned && Core.RawDown("JoyDPadDown"))
            {
                downHeld = true;
                downFired = false;
                downBlocked = sprint;
                downAt = now;
            }
            if (downHeld)
            {
                if (!Core.RawHeld("JoyDPadDown") || !Core.FavWorld)
                {
                    downHeld = false;
                    downEnd = Time.frameCount;
                    if (!downFired && Core.FavWorld) Press(p, inv, 1, downBlocked);
                }
                else if (!downFired && now - downAt >= Plugin.FavDownHold.Value)
                {
                    downFired = true;
                    Core.Inject();
                }
            }
            // The game's down action where the favorite sits is the Forsaken power when it is bound
            // there (to plain D-pad down, or under the swap to LT + D-pad down), else sit.
            string gp = Hints.Glyph("JoyGP");
            Core.DownIsGP = gp.Contains(Hints.Glyph("JoyDPadDown")) && (Plugin.SwapDpadActions.Value || !gp.Contains(Hints.Glyph("JoyLTrigger")));
            // Kept through the frame after the release, so the release's own read is answered too.
            Core.DownOwned = Core.FavWorld && (owned || downHeld || Time.frameCount <= downEnd + 1);
        }

        // Uses the favorite in slot i the way the game uses a hotbar slot. While sprinting it only
        // flashes red.
        private static void Press(Player p, Inventory inv, int i, bool sprint)
        {
            ItemDrop.ItemData it = inv != null ? inv.GetItemAt(i, 0) : null;
            Slot s = hud != null ? hud.slots[i] : null;
            if (sprint)
            {
                if (s != null) { s.flashAt = Time.unscaledTime; s.red = true; }
                return;
            }
            if (it != null) p.UseItem(inv, it, false);
        }

        // The game's own hotbar is hidden by alpha, so it keeps running.
        private static void HideGameBar(bool hide)
        {
            if (hide && gameBar == null && Hud.instance != null)
            {
                HotkeyBar bar = Hud.instance.GetComponentInChildren<HotkeyBar>(true);
                if (bar != null)
                {
                    gameBar = bar.GetComponent<CanvasGroup>();
                    if (gameBar == null) gameBar = bar.gameObject.AddComponent<CanvasGroup>();
                    gameBarHidden = false;
                }
            }
            if (gameBar == null || hide == gameBarHidden) return;
            gameBarHidden = hide;
            gameBar.alpha = hide ? 0f : 1f;
            gameBar.blocksRaycasts = !hide;
        }

        private static void Draw(Player p, Inventory inv, bool pad, bool held)
        {
            Hud h = Hud.instance;
            bool show = pad && p != null && h != null && h.m_rootObject != null
                && !Hud.IsUserHidden() && !Plugin.BagCovers && !Minimap.IsOpen();
            if (!show)
            {
                if (hud != null && hud.root != null && hud.root.activeSelf) hud.root.SetActive(false);
                return;
            }
            string key = Key();
            if (hud == null || hud.root == null || hud.root.transform.parent == null || hud.key != key)
            {
                if (hud != null && hud.root != null) Object.Destroy(hud.root);
                hud = Build(h.m_rootObject.transform, "ControllerPro_Hotbar", key);
                Hints.Place(hud.root, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, hud.bounds.size);
                Plugin.Log.LogInfo("Controller Hotbar: built " + key);
            }
            if (!hud.root.activeSelf) hud.root.SetActive(true);
            float scale = Mathf.Max(0.1f, Plugin.FavScale.Value);
            Transform t = hud.root.transform;
            if (t.localScale.x != scale) t.localScale = new Vector3(scale, scale, 1f);
            Place(t);
            Glyphs(hud);
            Fill(hud, inv);
            Equip(p);

            // LT held lights the face set, as the demo shows: its glyphs rise from 30% (or appear,
            // with LT in its middle) and LT shrinks (or fades out).
            heldK = Mathf.MoveTowards(heldK, held ? 1f : 0f, Time.unscaledDeltaTime / LitFade);
            if (!hud.face) return;
            for (int i = 4; i < 8; i++)
            {
                Slot s = hud.slots[i];
                SetColor(s.bg, Color.Lerp(Rest, Lit, heldK));
                SetColor(s.border, new Color(1f, 1f, 1f, 0.28f + 0.42f * heldK));
                SetColor(hud.glyphs[i], new Color(1f, 1f, 1f, hud.middle ? heldK : 0.3f + 0.7f * heldK));
            }
            if (hud.middle) SetColor(hud.lt, new Color(1f, 1f, 1f, 1f - heldK));
            else
            {
                float k = 1f - 0.12f * heldK;
                if (hud.lt.transform.localScale.x != k) hud.lt.transform.localScale = new Vector3(k, k, 1f);
            }
        }

        // Style, LT set and LT place: a change of any rebuilds the cluster.
        private static string Key()
        {
            string style = Plugin.RowHotbar ? "Row" : Plugin.CompactHotbar ? "CompactCross" : "Cross";
            return style + (SecondaryAvailable() ? "+LT" : "") + (Plugin.LtInSetMiddle.Value && !Plugin.RowHotbar ? "+mid" : "");
        }

        // Bottom left, bottom centre or bottom right per preset, at the minimap picture's own
        // gaps from the screen edges; on the right, left of a minimap moved to the bottom.
        private static void Place(Transform t)
        {
            float sc = t.parent != null ? Mathf.Max(0.0001f, t.parent.lossyScale.x) : 1f;
            float k = sc * t.localScale.x;
            float mx, my;
            if (!MapPlace.PicGaps(out mx, out my)) mx = my = 30f * sc;
            float w = hud.bounds.width * k;
            string at = Plugin.HotbarAt;
            float x;
            if (at == "Left") x = mx;
            else if (at == "Center") x = Screen.width * 0.5f - w * 0.5f;
            else
            {
                x = Screen.width - mx - w;
                Minimap m = Minimap.instance;
                if (Plugin.MinimapBottom && !MapPlace.Hidden && m != null && m.m_mapImageSmall != null && m.m_mapImageSmall.gameObject.activeInHierarchy)
                {
                    m.m_mapImageSmall.rectTransform.GetWorldCorners(corners);
                    x = corners[0].x - 24f * sc - w;
                }
            }
            Vector3 pos = new Vector3(x, my, t.position.z);
            if (t.position != pos) t.position = pos;
        }

        private static readonly Vector3[] corners = new Vector3[4];

        private static Cluster Build(Transform parent, string name, string key)
        {
            Cluster c = new Cluster();
            c.key = key;
            c.face = key.Contains("+LT");
            c.middle = key.Contains("+mid");
            bool row = key.StartsWith("Row"), compact = key.StartsWith("Compact");
            float half = Half(key);
            // How far a set reaches from its centre, and the room above and below the centre line.
            float reach = row ? 123f : compact ? 93f : 91f;
            float above = row ? 27f : compact ? 60f : 91f;
            float below = row ? 58f : compact ? 60f : 91f;
            c.bounds = Rect.MinMaxRect(-half - reach, -below, c.face ? half + reach : -half + reach, above);
            c.root = Hints.New(name, parent);
            Vector2 mid = new Vector2(0.5f, 0.5f);
            GameObject content = Hints.New("content", c.root.transform);
            Hints.Place(content, Vector2.zero, Vector2.zero, mid, -c.bounds.min, Vector2.zero);
            InventoryGui gui = InventoryGui.instance;
            TMP_Text like = gui != null ? (gui.m_weight != null ? gui.m_weight : gui.m_containerName) : null;
            int n = c.face ? 8 : 4;
            for (int i = 0; i < n; i++)
            {
                Vector2 at = SlotAt(key, i);
                c.slots[i] = MakeSlot(content.transform, "slot" + i, at, like);
                // The row puts a glyph under each slot, the compact cross at each slot's upper
                // right, the cross only the face glyphs, between the right cross's arms.
                if (row) c.glyphs[i] = GlyphAt(content.transform, like, at + new Vector2(0f, -46f), 15f);
                else if (compact) c.glyphs[i] = GlyphAt(content.transform, like, at + new Vector2(21f, 21f), 15f);
                else if (i >= 4) c.glyphs[i] = GlyphAt(content.transform, like, new Vector2(half, 0f) + FaceAt[i - 4], 14f);
                if (c.glyphs[i] != null) c.glyphs[i].name = Button(i);
            }
            if (!row && !compact) c.dpad = GlyphAt(content.transform, like, new Vector2(-half, 0f), 24f);
            // LT sits between the two sets, level with the lower arm in the cross styles, or in
            // the middle of the face set.
            if (c.face) c.lt = GlyphAt(content.transform, like, c.middle ? new Vector2(half, 0f) : new Vector2(0f, row ? 0f : compact ? -33f : -64f), 20f);
            Glyphs(c);
            return c;
        }

        private static float Half(string key) => key.StartsWith("Row") ? 163f : key.StartsWith("Compact") ? 132f : 104f;

        private static Vector2 SlotAt(string key, int i)
        {
            Vector2[] arms = key.StartsWith("Row") ? RowAt : key.StartsWith("Compact") ? CompactAt : CrossAt;
            return new Vector2(i < 4 ? -Half(key) : Half(key), 0f) + arms[i % 4];
        }

        /// <summary>Back to front: background, equip fill, icon, flash, border, count.</summary>
        private static Slot MakeSlot(Transform parent, string name, Vector2 at, TMP_Text like)
        {
            Vector2 mid = new Vector2(0.5f, 0.5f);
            Slot s = new Slot();
            GameObject go = Hints.New(name, parent);
            Hints.Place(go, mid, mid, mid, at, new Vector2(SlotSize, SlotSize));
            s.bg = Hints.Img(go, Hints.Plate(), Rest);
            s.fill = Hints.Img(Hints.New("fill", go.transform), Hints.Plate(), EquipYellow);
            Hints.Place(s.fill.gameObject, Vector2.zero, Vector2.one, mid, Vector2.zero, Vector2.zero);
            s.fill.type = Image.Type.Filled;
            s.fill.fillMethod = Image.FillMethod.Vertical;
            s.fill.fillOrigin = 0;
            s.fill.fillAmount = 0f;
            s.icon = Hints.Img(Hints.New("icon", go.transform), null, Color.white);
            s.icon.preserveAspect = true;
            s.icon.enabled = false;
            Hints.Place(s.icon.gameObject, mid, mid, mid, Vector2.zero, new Vector2(IconSize, IconSize));
            s.flash = Hints.Img(Hints.New("flash", go.transform), Hints.Plate(), Color.clear);
            Hints.Place(s.flash.gameObject, Vector2.zero, Vector2.one, mid, Vector2.zero, Vector2.zero);
            s.border = Hints.Img(Hints.New("border", go.transform), Hints.Box(), new Color(1f, 1f, 1f, 0.28f));
            s.border.type = Image.Type.Sliced;
            Hints.Place(s.border.gameObject, Vector2.zero, Vector2.one, mid, Vector2.zero, Vector2.zero);
            s.count = Hints.Text(Hints.New("count", go.transform), like, TextStyle.HudNumberSize, Color.white, TextAlignmentOptions.Right);
            Hints.Place(s.count.gameObject, Vector2.zero, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-4f, 2f), new Vector2(0f, 16f));
            return s;
        }

        private static TMP_Text GlyphAt(Transform parent, TMP_Text like, Vector2 at, float size)
        {
            Vector2 mid = new Vector2(0.5f, 0.5f);
            TMP_Text t = Hints.Text(Hints.New("glyph", parent), like, size, Color.white, TextAlignmentOptions.Center);
            Hints.Place(t.gameObject, mid, mid, mid, at, new Vector2(40f, 40f));
            return t;
        }

        private static string Button(int i) => i < 4 ? PadButtons[i] : FaceButtons[i - 4];

        // The glyphs follow the layout's bindings; written only on a change.
        private static void Glyphs(Cluster c)
        {
            for (int i = 0; i < 8; i++)
                if (c.glyphs[i] != null) SetText(c.glyphs[i], Hints.Glyph(Button(i)));
            if (c.dpad != null) SetText(c.dpad, Hints.DpadGlyph());
            if (c.lt != null) SetText(c.lt, Hints.Glyph("JoyLTrigger"));
        }

        // Icons and counts from the top row.
        private static void Fill(Cluster c, Inventory inv)
        {
            for (int i = 0; i < 8; i++)
            {
                Slot s = c.slots[i];
                if (s == null) continue;
                ItemDrop.ItemData it = inv != null ? inv.GetItemAt(i, 0) : null;
                Sprite icon = it != null ? it.GetIcon() : null;
                if (s.icon.sprite != icon) s.icon.sprite = icon;
                if (s.icon.enabled != (icon != null)) s.icon.enabled = icon != null;
                SetText(s.count, it != null && it.m_stack > 1 ? it.m_stack.ToString() : "");
                bool eq = it != null && it.m_equipped;
                // Flashes white the moment the item it already held finishes equipping.
                if (c == hud && it != null && it == s.item && eq && !s.equipped && Plugin.FavFlash.Value > 0f) { s.flashAt = Time.unscaledTime; s.red = false; }
                s.item = it;
                s.equipped = eq;
            }
        }

        // Equip bar: yellow and rising while the slot's item is being equipped, full blue while
        // it is equipped; then the flashes fade out.
        private static void Equip(Player p)
        {
            string what;
            float progress;
            Player.MinorActionData act;
            p.GetActionProgress(out what, out progress, out act);
            ItemDrop.ItemData busy = act != null && !string.IsNullOrEmpty(what) ? act.m_item : null;
            float now = Time.unscaledTime;
            foreach (Slot s in hud.slots)
            {
                if (s == null) continue;
                if (s.item != null && s.item == busy && !s.equipped)
                {
                    SetColor(s.fill, EquipYellow);
                    SetFill(s.fill, Mathf.Clamp01(progress));
                }
                else
                {
                    SetColor(s.fill, EquipBlue);
                    SetFill(s.fill, s.equipped ? 1f : 0f);
                }
                float dur = s.red ? Mathf.Max(0.05f, Plugin.FavFlash.Value > 0f ? Plugin.FavFlash.Value : 0.3f) : Plugin.FavFlash.Value;
                float k = dur > 0f ? Mathf.Clamp01((now - s.flashAt) / dur) : 1f;
                SetColor(s.flash, s.red ? new Color(1f, 0.2f, 0.15f, 0.8f * (1f - k)) : new Color(1f, 1f, 1f, 0.8f * (1f - k)));
            }
        }

        private static void SetText(TMP_Text t, string s)
        {
            if (t.text != s) t.text = s;
        }

        private static void SetColor(Graphic g, Color c)
        {
            if (g != null && g.color != c) g.color = c;
        }

        private static void SetFill(Image img, float v)
        {
            if (img.fillAmount != v) img.fillAmount = v;
        }

        // ---------------- the picker ----------------

        public static void BeginEditEmpty()
        {
            editing = true;
            carried = null;
            focus = 0;
        }

        /// <summary>With a bag item in hand, focused on its own favorite when it already is one.</summary>
        public static void BeginEdit(ItemDrop.ItemData item)
        {
            editing = true;
            carried = item;
            focus = item != null && item.m_gridPos.y == 0 && item.m_gridPos.x < Count() ? item.m_gridPos.x : 0;
        }

        /// <summary>Every move is made as it happens, so ending only lets go of the carried item.</summary>
        public static void FinishEdit()
        {
            editing = false;
            carried = null;
        }

        private static int Count() => SecondaryAvailable() ? 8 : 4;

        public static bool PickCanA()
        {
            if (!editing) return false;
            Player p = Player.m_localPlayer;
            return carried != null || (p != null && p.GetInventory().GetItemAt(focus, 0) != null);
        }

        /// <summary>The D-pad or the stick moves the focus; A grabs the focused favorite's item or
        /// places the carried one there, swapping with what was there.</summary>
        public static void PickInput(bool aPressed)
        {
            if (!editing) return;
            for (int d = 0; d < 4; d++)
                if (Core.RawDown(PadButtons[d]) || Core.RawDown(StickDirs[d])) Step(Dirs[d]);
            Player p = Player.m_localPlayer;
            if (!aPressed || p == null) return;
            Inventory inv = p.GetInventory();
            ItemDrop.ItemData there = inv.GetItemAt(focus, 0);
            if (carried == null) { carried = there; return; }
            if (there != carried)
            {
                Vector2i from = carried.m_gridPos;
                carried.m_gridPos = new Vector2i(focus, 0);
                if (there != null) there.m_gridPos = from;
                if (M_Changed != null) M_Changed.Invoke(inv, new object[] { false, false });
                if (Plugin.FavAssignSound.Value) EquipSound();
            }
            carried = null;
        }

        // The nearest slot in that direction, favouring the ones straight along it.
        private static void Step(Vector2 dir)
        {
            string key = Key();
            Vector2 from = SlotAt(key, focus);
            int best = -1;
            float score = float.MaxValue;
            for (int i = 0; i < Count(); i++)
            {
                Vector2 d = SlotAt(key, i) - from;
                float along = Vector2.Dot(d, dir);
                if (i == focus || along <= 1f) continue;
                float sc = along + 2f * Mathf.Abs(d.x * dir.y - d.y * dir.x);
                if (sc < score) { score = sc; best = i; }
            }
            if (best >= 0) focus = best;
        }

        public static void ShowPicker(InventoryGui gui, ItemDrop.ItemData item)
        {
            string key = Key();
            Vector2 mid = new Vector2(0.5f, 0.5f);
            if (picker == null || pick == null || pick.key != key)
            {
                if (picker != null) Object.Destroy(picker);
                picker = Shell(gui, "ControllerPro_FavPicker", Vector2.zero, "Controller Hotbar", out pickPanel, out _);
                pick = Build(pickPanel, "cluster", key);
                // Room for the title above the cluster and a margin around it.
                Hints.Place(pick.root, mid, mid, mid, new Vector2(0f, -22f), pick.bounds.size);
                pickPanel.sizeDelta = pick.bounds.size + new Vector2(80f, 110f);
                focusFrame = Hints.Img(Hints.New("focus", pick.root.transform), Hints.Box(), new Color(1f, 0.82f, 0.26f, 1f));
                focusFrame.type = Image.Type.Sliced;
                carriedIcon = Hints.Img(Hints.New("carried", pick.root.transform), null, Color.white);
                carriedIcon.preserveAspect = true;
            }
            if (!picker.activeSelf) picker.SetActive(true);
            picker.transform.SetAsLastSibling();
            pickPanel.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, pickPanel.position.z);
            Player p = Player.m_localPlayer;
            Fill(pick, p != null ? p.GetInventory() : null);
            Glyphs(pick);
            // The focus frame sits on the focused slot; a carried item hovers over its corner and
            // its own slot shows it faded.
            Vector2 at = SlotAt(key, focus) - pick.bounds.center;
            Hints.Place(focusFrame.gameObject, mid, mid, mid, at, new Vector2(SlotSize + 8f, SlotSize + 8f));
            Sprite icon = carried != null ? carried.GetIcon() : null;
            if (carriedIcon.sprite != icon) carriedIcon.sprite = icon;
            carriedIcon.enabled = icon != null;
            Hints.Place(carriedIcon.gameObject, mid, mid, mid, at + new Vector2(14f, 14f), new Vector2(IconSize, IconSize));
            foreach (Slot s in pick.slots)
                if (s != null) SetColor(s.icon, new Color(1f, 1f, 1f, carried != null && s.item == carried ? 0.35f : 1f));
        }

        public static void HidePicker()
        {
            if (picker != null && picker.activeSelf) picker.SetActive(false);
        }

        /// <summary>
        /// A picker opened from play hides the bag behind it: the game's parts of the inventory
        /// screen go to alpha 0, the plug-in's own (the button guide under the bag) stay.
        /// </summary>
        public static void QuickCover(bool on)
        {
            if (on == coverOn) return;
            coverOn = on;
            InventoryGui gui = InventoryGui.instance;
            if (on && gui != null && gui.m_inventoryRoot != null && gui.m_player != null)
            {
                foreach (Transform t in gui.m_inventoryRoot) if (t != gui.m_player) Cover(t);
                foreach (Transform t in gui.m_player) if (!t.name.StartsWith("ControllerPro_")) Cover(t);
            }
            if (on) return;
            foreach (CanvasGroup g in covered) if (g != null) g.alpha = 1f;
            covered.Clear();
        }

        private static void Cover(Transform t)
        {
            CanvasGroup g = t.GetComponent<CanvasGroup>();
            if (g == null) g = t.gameObject.AddComponent<CanvasGroup>();
            if (g.alpha <= 0f) return;
            g.alpha = 0f;
            covered.Add(g);
        }

        public static void EquipSound()
        {
            Player p = Player.m_localPlayer;
            if (p != null && p.m_equipEffects != null) p.m_equipEffects.Create(p.transform.position, Quaternion.identity);
        }

        /// <summary>The button a top-row column is on, for its bag slot; null for a column on none.</summary>
        public static string ColumnGlyph(int column)
        {
            if (column >= 0 && column < 4)
                return (Plugin.SwapDpadActions.Value ? Hints.Glyph("JoyLTrigger") : "") + Hints.Glyph(PadButtons[column]);
            if (column >= 4 && column < 8 && SecondaryAvailable()) return Hints.Glyph(FaceButtons[column - 4]);
            return null;
        }

        /// <summary>The LT + D-pad actions, up, down, left, right: consumables, sit, emotes, hammer.
        /// Emotes have no picture of their own.</summary>
        public static Sprite DemoActionIcon(int direction)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return null;
            if (direction == 0 || direction == 3)
            {
                GameObject prefab = db.GetItemPrefab(direction == 0 ? "MeadHealthMinor" : "Hammer");
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                return drop != null ? drop.m_itemData.GetIcon() : null;
            }
            if (direction == 1 && db.m_StatusEffects != null)
                foreach (StatusEffect se in db.m_StatusEffects)
                    if (se != null && se.m_icon != null && se.name.IndexOf("Rested", System.StringComparison.OrdinalIgnoreCase) >= 0) return se.m_icon;
            return null;
        }

        /// <summary>
        /// A window in the game's panel style: a full-screen dim (the root's own image), a centred
        /// panel of the given size carrying the bag panel's art, and the title at its top.
        /// </summary>
        public static GameObject Shell(InventoryGui gui, string name, Vector2 size, string title, out RectTransform panel, out TMP_Text titleText)
        {
            Vector2 mid = new Vector2(0.5f, 0.5f);
            Vector2 top = new Vector2(0.5f, 1f);
            GameObject root = Hints.New(name, gui.transform);
            Hints.Img(root, null, new Color(0f, 0f, 0f, 0.5f));
            Hints.Place(root, Vector2.zero, Vector2.one, mid, Vector2.zero, Vector2.zero);
            GameObject p = Hints.New("panel", root.transform);
            panel = Hints.Place(p, mid, mid, mid, Vector2.zero, size);
            // The bag panel's own background, stretched with the panel; a dark plate without it.
            Transform art = gui.m_player != null ? gui.m_player.Find("Bkg") : null;
            if (art == null && gui.m_player != null) art = gui.m_player.Find("bkg");
            Image from = art != null ? art.GetComponent<Image>() : null;
            Image bkg = Hints.Img(Hints.New("bkg", p.transform), from != null ? from.sprite : null, from != null ? from.color : new Color(0.1f, 0.1f, 0.1f, 0.92f));
            if (from != null)
            {
                bkg.type = from.type;
                bkg.pixelsPerUnitMultiplier = from.pixelsPerUnitMultiplier;
                bkg.material = from.material;
            }
            Hints.Place(bkg.gameObject, Vector2.zero, Vector2.one, mid, Vector2.zero, Vector2.zero);
            TMP_Text like = gui.m_weight != null ? gui.m_weight : gui.m_containerName;
            titleText = Hints.Text(Hints.New("title", p.transform), like, TextStyle.HeaderSize, Color.white, TextAlignmentOptions.Center);
            Hints.Place(titleText.gameObject, new Vector2(0f, 1f), Vector2.one, top, new Vector2(0f, -16f), new Vector2(-40f, 30f));
            TextStyle.Apply(titleText, TextStyle.Kind.Header);
            titleText.text = title;
            return root;
        }
    }
}
