#nullable disable
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ControllerPro
{
    /// Put gear on mannequins and item stands, load catapults, and make offerings at altars. Controller only.
    static class Deposit
    {
        /// <summary>
        /// True from a successful TryOpen until Close; Frame, Selected, Moving and the dimming do
        /// nothing while it is false.
        /// </summary>
        public static bool Active;
        public static Inventory Inv;
        private static ArmorStand armor;
        private static ItemStand stand;
        private static OfferingBowl bowl;
        private static Catapult cat;
        /// <summary>
        /// Set by Resolve as a side result: the catapult whose load point was looked at. The out
        /// parameters stay null in that case, so callers read this straight after Resolve.
        /// </summary>
        private static Catapult found;
        /// <summary>
        /// Catapults loaded through the panel and held back from firing. An entry is dropped once
        /// it fires or its load is gone.
        /// </summary>
        private static readonly HashSet<Catapult> holding = new HashSet<Catapult>();
        /// Set while a button that was down when the window closed is still held.
        public static bool HeldThrough;
        private static bool rtHeld;
        private static bool aHeld;
        /// <summary>
        /// Frame numbers of the releases. They start far in the past so no frame matches before the
        /// first release.
        /// </summary>
        private static int rtFreeFrame = -10;
        private static int aFreeFrame = -10;

        private static readonly MethodInfo M_ArmorCanAttach = AccessTools.Method(typeof(ArmorStand), "CanAttach");
        private static readonly MethodInfo M_StandCanAttach = AccessTools.Method(typeof(ItemStand), "CanAttach");
        private static readonly FieldInfo F_standView = AccessTools.Field(typeof(ItemStand), "m_nview");
        private static readonly FieldInfo F_armorView = AccessTools.Field(typeof(ArmorStand), "m_nview");
        private static readonly FieldInfo F_dragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo F_dragGo = AccessTools.Field(typeof(InventoryGui), "m_dragGo");
        private static readonly FieldInfo F_current = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly MethodInfo M_SetupDragItem = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        private static readonly MethodInfo M_CatShoot = AccessTools.Method(typeof(Catapult), "Shoot");
        private static readonly MethodInfo M_CatCanLoad = AccessTools.Method(typeof(Catapult), "CanItemBeLoaded");
        private static readonly FieldInfo F_catLoaded = AccessTools.Field(typeof(Catapult), "m_loadedItem");
        private static readonly FieldInfo F_catArm = AccessTools.Field(typeof(Catapult), "m_armAnimTime");
        private static readonly Color Greyed = new Color(0.5f, 0.5f, 0.5f, 0.55f);
        /// <summary>
        /// Reasons are kept for one frame only, because the grids ask for every item several times
        /// per frame. Anything that changes what fits sets whyFrame to -1 so the next call
        /// recomputes.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, string> whyCache = new Dictionary<ItemDrop.ItemData, string>();
        private static int whyFrame = -1;
        /// <summary>
        /// Indices into armor.m_slots for the panel cells, in cell order. Cell i of the panel is
        /// slot places[i].
        /// </summary>
        private static readonly List<int> places = new List<int>();
        private static int[] shown = new int[0];
        /// <summary>
        /// The copy put in each cell, so a copy moved off its cell (the LS sort) is seen.
        /// </summary>
        private static ItemDrop.ItemData[] cells = new ItemDrop.ItemData[0];
        private static int width = 1;
        private static readonly HashSet<InventoryElement> greyed = new HashSet<InventoryElement>();
        private static Vector3 at;
        private static bool focusPending, first;
        private static bool slotsLogged;

        /// What is shown and put into, whichever you stand at.
        private static Component Target() { return cat != null ? cat : (armor != null ? armor : (stand != null ? stand : bowl)); }

        /// Close the window and remember which buttons are still down, so their release does nothing else.
        private static void CloseHeld()
        {
            // Read before hiding, so a trigger or A press that confirmed the deposit is not taken
            // as a new press once the window is gone.
            rtHeld = Core.RawHeld("JoyRTrigger");
            aHeld = Core.RawHeld("JoyButtonA");
            HeldThrough = rtHeld || aHeld;
            if (InventoryGui.instance != null) InventoryGui.instance.Hide();
        }

        /// Clears the held buttons once they are let go.
        public static void Tick()
        {
            if (!HeldThrough) return;
            // The release frame is kept as well, because Swallow also ignores a press seen on the
            // very frame the button came up.
            if (rtHeld && !Core.RawHeld("JoyRTrigger")) { rtHeld = false; rtFreeFrame = Time.frameCount; }
            if (aHeld && !Core.RawHeld("JoyButtonA")) { aHeld = false; aFreeFrame = Time.frameCount; }
            HeldThrough = rtHeld || aHeld;
        }

        /// The catapult behind this load point, when it holds a shot waiting to fire.
        private static Catapult Held(GameObject go)
        {
            if (go == null || holding.Count == 0) return null;
            Switch sw = go.GetComponentInParent<Switch>();
            Catapult cat = sw != null ? sw.GetComponentInParent<Catapult>() : null;
            if (cat == null || cat.m_loadPoint != sw || !holding.Contains(cat)) return null;
            // The load was used or removed some other way, so this catapult no longer counts as
            // holding a shot.
            if (F_catLoaded == null || F_catLoaded.GetValue(cat) == null)
            {
                holding.Remove(cat);
                return null;
            }
            return cat;
        }

        /// Press again on a catapult holding something to let it fly.
        public static bool TryFire(GameObject go)
        {
            Catapult cat = Held(go);
            if (cat == null || M_CatShoot == null) return false;
            // Removed before shooting, so a second press cannot fire the same load again.
            holding.Remove(cat);
            M_CatShoot.Invoke(cat, null);
            return true;
        }

        public static string FireHover(GameObject go, string text) { return Held(go) != null ? Localize("[<color=yellow><b>$KEY_Use</b></color>] ") + "Fire" : null; }

        /// Whether a press belongs to a button that was still down when the window closed.
        public static bool Swallow(string name)
        {
            bool onTrigger = name == "JoyRTrigger" || name == "JoyAttack" || name == "JoySecondaryAttack";
            bool onA = name == "JoyButtonA" || name == "JoyJump";
            // The trigger and attack inputs belong to the trigger, and A and jump to the A button.
            // Any other name is never swallowed.
            return onTrigger ? (rtHeld || Time.frameCount == rtFreeFrame) : (onA && (aHeld || Time.frameCount == aFreeFrame));
        }

        private static bool CatBusy()
        {
            // Busy while something is loaded or the arm animation time is anything but zero.
            if (F_catLoaded.GetValue(cat) != null) return true;
            object arm = F_catArm.GetValue(cat);
            return arm is float && (float)arm != 0f;
        }

        /// The mannequin, item stand, or offering bowl under the look, whichever that is.
        private static bool Resolve(GameObject go, out ArmorStand armor, out ItemStand stand, out OfferingBowl bowl)
        {
            armor = null;
            stand = null;
            bowl = null;
            found = null;
            // Nothing opens unless the feature is on and a gamepad is the active input.
            if (go == null || !Plugin.Enabled.Value || !Plugin.ObjectSlots.Value || !ZInput.IsGamepadActive()) return false;
            // Every reflected member used later must exist, otherwise the object is not offered at
            // all.
            if (M_ArmorCanAttach == null || M_StandCanAttach == null || F_standView == null || F_current == null) return false;

            Switch sw = go.GetComponentInParent<Switch>();
            if (sw != null)
            {
                // On the catapult: the loading pedestal and nothing else of it.
                Catapult cat = sw.GetComponentInParent<Catapult>();
                if (cat != null)
                {
                    // Any other switch on a catapult is not opened, and the catapult's own use
                    // prompt stays.
                    if (cat.m_loadPoint != sw || M_CatCanLoad == null || F_catLoaded == null || F_catArm == null) return false;
                    found = cat;
                    return true;
                }
                // One of the mannequin's own slots, never its stand.
                armor = sw.GetComponentInParent<ArmorStand>();
                // A switch that belongs to none of the slots is the stand itself.
                if (armor != null && SlotOf(armor, sw) < 0) { armor = null; return false; }
            }
            if (armor == null)
            {
                stand = go.GetComponentInParent<ItemStand>();
                // A stand that grants a power is left alone.
                if (stand != null && stand.m_guardianPower != null) { stand = null; return false; }
            }
            if (armor == null && stand == null)
            {
                bowl = go.GetComponentInParent<OfferingBowl>();
                // An altar fed through item stands, or one with nothing to offer, is left alone.
                if (bowl != null && (bowl.m_useItemStands || bowl.m_bossItem == null)) { bowl = null; return false; }
            }
            return armor != null || stand != null || bowl != null;
        }

        /// Swaps the object's own use prompts for a single open prompt.
        public static string Hover(GameObject go, string text)
        {
            // Text from something that does not resolve is returned unchanged.
            if (string.IsNullOrEmpty(text) || !Resolve(go, out _, out _, out _)) return text;
            // Both the raw tokens and their translations are matched, since the text may arrive
            // localized or not.
            string use = Localize("$KEY_Use"), hotbar = Localize("$KEY_HotbarUse");
            string hold = Localize("$ui_hold");
            string take = Localize("$piece_itemstand_take"), attach = Localize("$piece_itemstand_attach");
            string[] lines = text.Split('\n');
            System.Text.StringBuilder kept = new System.Text.StringBuilder();
            bool prompted = false;
            foreach (string line in lines)
            {
                // Lines with a "+" are key combinations and are kept. An empty translation is
                // never used, because Contains("") is true for every line. Translations still
                // starting with "$" are skipped too.
                bool prompt = !line.Contains("+") && (line.Contains("$KEY_HotbarUse") || line.Contains("$KEY_Use") ||
                    line.Contains("$ui_hold") || (hotbar.Length > 0 && line.Contains(hotbar)) || (use.Length > 0 && line.Contains(use)) ||
                    (hold.Length > 1 && line.Contains(hold)) ||
                    (take.Length > 1 && !take.StartsWith("$") && line.Contains(take)) ||
                    (attach.Length > 1 && !attach.StartsWith("$") && line.Contains(attach)));
                if (prompt)
                {
                    // The first matching line becomes the open prompt and later matching lines are
                    // dropped, so the prompt shows once.
                    if (!prompted)
                    {
                        prompted = true;
                        if (kept.Length > 0) kept.Append('\n');
                        kept.Append(Localize("[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open"));
                    }
                    continue;
                }
                if (kept.Length > 0) kept.Append('\n');
                kept.Append(line);
            }
            // When no line matched, the text is returned exactly as it came in.
            return prompted ? kept.ToString() : text;
        }

        /// Whether this is something that opens.
        public static bool Opens(GameObject go) { return Resolve(go, out _, out _, out _); }

        public static bool TryOpen(GameObject go)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || InventoryGui.IsVisible() || gui.ContainerGrid == null) return false;
            ArmorStand armor; ItemStand stand; OfferingBowl bowl;
            if (!Resolve(go, out armor, out stand, out bowl)) return false;
            // A fresh open clears any leftover held state from an earlier close.
            HeldThrough = rtHeld = aHeld = false;
            Catapult cat = found;
            Component anchor = cat != null ? cat : (armor != null ? armor : (stand != null ? stand : bowl));
            // Catapults are open to anyone, the rest to whoever has access here.
            if (cat == null && !PrivateArea.CheckAccess(anchor.transform.position, 0f, false, false)) return false;
            Deposit.armor = armor;
            Deposit.stand = stand;
            Deposit.bowl = bowl;
            Deposit.cat = cat;
            at = anchor.transform.position;
            // Mannequin slots are recomputed on every open, because which ones show depends on
            // what is attached now.
            if (armor != null) FindPlaces();
            int count = Count();
            width = count;
            // Up to 8 cells fit in a single row. Beyond that the widest even split from 8 down to
            // 5 is used, else 8. For example 12 cells give width 6 with 2 rows, and 11 give width
            // 8 with 2 rows, the second row partly empty.
            if (width > 8) { width = 8; for (int w = 8; w >= 5; w--) if (count % w == 0) { width = w; break; } }
            string title;
            if (cat != null)
            {
                Piece piece = cat.GetComponentInParent<Piece>();
                title = piece != null ? piece.m_name : "Catapult";
            }
            else title = armor != null ? armor.m_name : (stand != null ? stand.m_name : bowl.m_name);
            Inv = new Inventory(Localize(title), null, width, (count + width - 1) / width);
            // An empty shown array never equals the new state, so the first Refresh always
            // rebuilds the panel.
            shown = new int[0];
            Active = true;
            // Focus waits for Frame and the grid reset waits for ShowPanel, because neither grid
            // is laid out until the window is shown.
            focusPending = first = true;
            gui.Show(null, 1);
            Plugin.Log.LogInfo("Object slots: opened " + (cat != null ? "catapult" : armor != null ? "mannequin" : stand != null ? "item stand" : "altar") + ", " + count + " slots, " + width + " wide");
            // The slot names say nothing about what goes there, so the first mannequin's slots are logged once.
            if (armor != null && !slotsLogged)
            {
                slotsLogged = true;
                for (int i = 0; i < armor.m_slots.Count; i++)
                {
                    ArmorStand.ArmorStandSlot slot = armor.m_slots[i];
                    string types = "";
                    if (slot.m_supportedTypes != null)
                        foreach (ItemDrop.ItemData.ItemType t in slot.m_supportedTypes) types += (types.Length > 0 ? "," : "") + t;
                    Plugin.Log.LogInfo("Mannequin slot " + i + ": " + slot.m_slot + " takes [" + (types.Length > 0 ? types : "anything") + "] switch " + (slot.m_switch != null ? slot.m_switch.name + (slot.m_switch.gameObject.activeInHierarchy ? " on" : " OFF") : "none"));
                }
            }
            return true;
        }

        private static string Localize(string s) { return Localization.instance != null ? Localization.instance.Localize(s) : s; }

        /// Which slot belongs to a pedestal. -1 when it is none of this mannequin's.
        private static int SlotOf(ArmorStand a, Switch sw)
        {
            for (int i = 0; i < a.m_slots.Count; i++) if (a.m_slots[i].m_switch == sw) return i;
            return -1;
        }

        public static void Close()
        {
            // Safe to call repeatedly; only the first call after an open clears anything.
            if (!Active) return;
            Active = false;
            armor = null;
            stand = null;
            bowl = null;
            cat = null;
            Inv = null;
            InventoryGui gui = InventoryGui.instance;
            // Hide the borrowed container panel unless a real container is using it.
            if (gui != null && gui.m_container != null && F_current.GetValue(gui) == null)
                gui.m_container.gameObject.SetActive(false);
            // The take-all and stack-all buttons are always turned back on, because ShowPanel
            // hides them every frame.
            if (gui != null) Buttons(gui, true);
        }

        /// Not a real container, so there is nothing to take or stack all of.
        private static void Buttons(InventoryGui gui, bool on)
        {
            if (gui.m_takeAllButton != null && gui.m_takeAllButton.gameObject.activeSelf != on) gui.m_takeAllButton.gameObject.SetActive(on);
            if (gui.m_stackAllButton != null && gui.m_stackAllButton.gameObject.activeSelf != on) gui.m_stackAllButton.gameObject.SetActive(on);
        }

        /// <summary>
        /// Item stands, altars and catapults always show exactly one cell.
        /// </summary>
        private static int Count() { return armor != null ? places.Count : 1; }

        /// Whether one of this object's slots holds something.
        private static bool Has(int i)
        {
            if (armor != null) return i >= 0 && i < places.Count && armor.HaveAttachment(places[i]);
            // An altar or catapult never reports anything to take back.
            return stand != null && stand.HaveAttachment();
        }

        /// What putting into this is called, for the button prompt.
        public static string PutLabel() { return cat != null ? "Load" : (bowl != null ? "Offer" : "Deposit"); }

        /// Why this item cannot go in, or null when it can.
        public static string Why(ItemDrop.ItemData it)
        {
            // Any non-null result means the item cannot go in. A null item gets an empty reason,
            // so it counts as blocked.
            if (it == null) return "";
            if (whyFrame != Time.frameCount) { whyFrame = Time.frameCount; whyCache.Clear(); }
            string cached;
            if (whyCache.TryGetValue(it, out cached)) return cached;
            string value = WhyNow(it);
            whyCache[it] = value;
            return value;
        }

        private static string WhyNow(ItemDrop.ItemData it)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Active) return "";
            // The panel's own stand-ins are not put anywhere.
            if (Inv != null && Inv.ContainsItem(it)) return "";
            if (cat != null)
            {
                bool loadable;
                try { loadable = (bool)M_CatCanLoad.Invoke(cat, new object[] { it }); }
                catch { loadable = false; }
                if (!loadable) return "Won't fit";
                // It fits, but only one load at a time: a loaded or still-moving catapult refuses
                // it.
                return CatBusy() ? "Loaded" : null;
            }
            if (bowl != null)
            {
                // Items are matched to the offering by shared name. When the altar needs 3 and 2
                // are carried, the reason is "Need 3".
                if (bowl.m_bossItem == null || it.m_shared.m_name != bowl.m_bossItem.m_itemData.m_shared.m_name) return "Won't fit";
                return player.GetInventory().CountItems(it.m_shared.m_name) < bowl.m_bossItems ? "Need " + bowl.m_bossItems : null;
            }
            if (stand != null)
            {
                bool ok;
                try { ok = (bool)M_StandCanAttach.Invoke(stand, new object[] { it }); }
                catch { ok = false; }
                if (!ok) return "Won't fit";
                // It fits, but the stand holds only one item.
                return stand.HaveAttachment() ? "Slot taken" : null;
            }
            if (armor == null) return "";
            return ArmorSlot(it, out _);
        }

        /// Whether it fits and whether its slot is taken.
        private static string ArmorSlot(ItemDrop.ItemData it, out int slot)
        {
            slot = -1;
            ItemDrop.ItemData.ItemType type = it.m_shared.m_itemType;
            // Anything but chest and legs pieces needs an attach point on its prefab.
            if (type != ItemDrop.ItemData.ItemType.Chest && type != ItemDrop.ItemData.ItemType.Legs)
            {
                bool attaches = false;
                if (it.m_dropPrefab != null)
                    foreach (Transform t in it.m_dropPrefab.transform)
                        if (t.name == "attach" || t.name == "attach_skin") { attaches = true; break; }
                if (!attaches) return "Won't fit";
            }
            bool fits = false;
            List<Switch> done = new List<Switch>();
            for (int i = 0; i < armor.m_slots.Count; i++)
            {
                Switch sw = armor.m_slots[i].m_switch;
                // A pedestal that already took this item is not tried again.
                if (done.Contains(sw)) continue;
                bool ok;
                // An exception from the game check counts as not fitting that slot.
                try { ok = (bool)M_ArmorCanAttach.Invoke(armor, new object[] { armor.m_slots[i], it }); }
                catch { continue; }
                if (!ok) continue;
                done.Add(sw);
                fits = true;
                // The first free slot that fits is chosen. When all fitting slots are occupied the
                // reason is "Slot taken".
                if (!armor.HaveAttachment(i)) { slot = i; return null; }
            }
            return fits ? "Slot taken" : "Won't fit";
        }

        private static void FindPlaces()
        {
            places.Clear();
            List<string> seen = new List<string>();
            for (int i = 0; i < armor.m_slots.Count; i++)
            {
                ArmorStand.ArmorStandSlot slot = armor.m_slots[i];
                // The first slot of each pedestal and kind is kept; repeats and the utility slot only while something is on them.
                string key = (slot.m_switch != null ? slot.m_switch.GetInstanceID() : 0) + ":" + slot.m_slot;
                if (slot.m_supportedTypes != null) foreach (ItemDrop.ItemData.ItemType t in slot.m_supportedTypes) key += "," + (int)t;
                bool again = seen.Contains(key) || slot.m_slot == VisSlot.Utility;
                if (!again) seen.Add(key);
                if (again && !armor.HaveAttachment(i)) continue;
                places.Add(i);
            }
        }

        /// Put an item into this object, the way clicking the panel does. True when it is handled.
        /// The mannequin and item stand know how to do it already, so the button asks them instead of copying them.
        public static bool Put(ItemDrop.ItemData it)
        {
            Player player = Player.m_localPlayer;
            if (!Active || player == null || it == null || !player.GetInventory().ContainsItem(it) || Why(it) != null) return false;
            bool done = false;
            if (cat != null)
            {
                done = cat.m_loadPoint != null && cat.m_loadPoint.UseItem(player, it);
                if (done) // Loaded but held back until a press, and the window closes.
                {
                    // The load has scheduled its shot. Cancelling it leaves the catapult holding
                    // until TryFire.
                    cat.CancelInvoke("Shoot");
                    holding.Add(cat);
                    CloseHeld();
                }
            }
            else if (bowl != null)
            {
                done = bowl.UseItem(player, it);
                // An altar offering closes the window. Mannequins and item stands keep it open so
                // several items can be placed.
                if (done) CloseHeld();
            }
            else if (stand != null) done = stand.UseItem(player, it);
            else
            {
                int slot;
                // The slot is chosen again here because the earlier reason may come from the
                // cache.
                if (armor != null && ArmorSlot(it, out slot) == null) done = armor.m_slots[slot].m_switch.UseItem(player, it);
            }
            whyFrame = -1;
            return done;
        }

        /// Take one back off, found by its place in the panel.
        public static void TakeItem(ItemDrop.ItemData standIn)
        {
            if (!Active || Inv == null || standIn == null || !Inv.ContainsItem(standIn)) return;
            // This reverses the layout in Refresh: cell i sits at (i % width, i / width). With
            // width 6, grid position (2,1) is cell 8.
            Take(standIn.m_gridPos.y * width + standIn.m_gridPos.x);
        }

        private static void Take(int i)
        {
            Player player = Player.m_localPlayer;
            // The slot must still hold something, and access is checked again at the position
            // saved on opening.
            if (player == null || !Has(i) || !PrivateArea.CheckAccess(at, 0f, true, false)) return;
            // The mannequin is told which slot to drop, the item stand just to drop.
            if (armor != null)
            {
                ZNetView view = F_armorView != null ? F_armorView.GetValue(armor) as ZNetView : null;
                // The slot index is the mannequin's own one from places, not the panel cell.
                if (view != null && view.IsValid()) view.InvokeRPC("RPC_DropItem", places[i]);
            }
            else if (stand != null && stand.m_canBeRemoved)
            {
                ZNetView view = F_standView.GetValue(stand) as ZNetView;
                if (view != null && view.IsValid()) view.InvokeRPC("RPC_DropItem");
            }
            whyFrame = -1;
        }

        /// Clicks on either grid while the panel is up. True when handled here.
        public static bool Selected(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            ItemDrop.ItemData drag = F_dragItem.GetValue(gui) as ItemDrop.ItemData;
            bool dragging = (F_dragGo.GetValue(gui) as GameObject) != null && drag != null;
            // A dimmed item in the player grid swallows the click, so it cannot be used or moved
            // while the panel is open.
            if (grid == gui.m_playerGrid && Locked(item)) return true;
            if (grid == gui.ContainerGrid)
            {
                if (dragging)
                {
                    // The drag is cleared only when the item went in. Otherwise it stays on the
                    // cursor.
                    if (Put(drag) && M_SetupDragItem != null) M_SetupDragItem.Invoke(gui, new object[] { null, null, 1 });
                }
                else if (item != null && mod != InventoryGrid.Modifier.Drop) TakeItem(item);
                // Every click on the panel grid is taken here. A Drop click does not take the item
                // back.
                return true;
            }
            // A move click in the player grid deposits straight away, like the container transfer.
            if (grid == gui.m_playerGrid && !dragging && mod == InventoryGrid.Modifier.Move && item != null)
            {
                Put(item);
                return true;
            }
            return false;
        }

        /// Only ever marks the gear inventory, so the look outside these windows is untouched.
        public static bool Locked(ItemDrop.ItemData it)
        {
            Player player = Player.m_localPlayer;
            return Active && it != null && player != null && player.GetInventory().ContainsItem(it) && Why(it) != null;
        }

        /// Double click from either inventory.
        public static bool Moving(Inventory from, Inventory to, ItemDrop.ItemData it)
        {
            if (!Active || Inv == null) return false;
            // Both directions report handled even when the put or take fails, so the game never
            // moves the item itself.
            if (to == Inv) { Put(it); return true; }
            if (from == Inv) { TakeItem(it); return true; }
            return false;
        }

        /// Closes the panel once it no longer applies, and focuses the first item that fits after opening.
        public static void Frame(InventoryGui gui, bool on)
        {
            if (!Active) return;
            Component target = Target();
            Player player = Player.m_localPlayer;
            // Away from it, with a real container open, or the inventory shut, stop showing the panel.
            if (!on || target == null || player == null || !InventoryGui.IsVisible() || F_current.GetValue(gui) != null ||
                Vector3.Distance(player.transform.position, at) > 6f) { Close(); return; }
            if (focusPending) { focusPending = false; FocusFirst(gui, player); }
        }

        private static void FocusFirst(InventoryGui gui, Player p)
        {
            ItemDrop.ItemData first = null;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                if (Why(it) != null) continue;
                // Picks the topmost fitting item, and the leftmost of that row.
                if (first == null || it.m_gridPos.y < first.m_gridPos.y ||
                    (it.m_gridPos.y == first.m_gridPos.y && it.m_gridPos.x < first.m_gridPos.x)) first = it;
            }
            if (first != null && gui.m_playerGrid != null) gui.m_playerGrid.SetGamepadSelection(first.m_gridPos);
        }

        public static void ShowPanel(InventoryGui gui, Player player)
        {
            // Runs every frame while the panel is open, so each set is done only when the value
            // differs.
            if (!gui.m_container.gameObject.activeSelf) gui.m_container.gameObject.SetActive(true);
            Buttons(gui, false);
            Refresh();
            // The weight readout shows what the panel holds.
            if (gui.m_containerWeight != null)
            {
                // The weight is rounded up to a whole number, so 0.5 shows as 1.
                int w = Mathf.CeilToInt(Inv.GetTotalWeight());
                string s = w.ToString();
                if (gui.m_containerWeight.text != s) gui.m_containerWeight.text = s;
            }
            gui.ContainerGrid.UpdateInventory(Inv, player, F_dragItem.GetValue(gui) as ItemDrop.ItemData);
            // The view reset happens only on the first frame after opening, so later frames keep
            // the player's scroll position.
            if (first) { first = false; gui.ContainerGrid.ResetView(); }
            if (gui.m_containerName != null)
            {
                string name = Inv.GetName();
                // An altar also shows how many of its offering are carried.
                if (bowl != null && bowl.m_bossItem != null)
                {
                    int n = player.GetInventory().CountItems(bowl.m_bossItem.m_itemData.m_shared.m_name);
                    // Shows carried out of needed, for example "3/5", next to the panel's name.
                    name += "   " + Localize(bowl.m_bossItem.m_itemData.m_shared.m_name) + " " + n + "/" + bowl.m_bossItems;
                }
                if (gui.m_containerName.text != name) gui.m_containerName.text = name;
            }
        }

        /// Rebuild what the panel shows when what is attached has changed.
        private static void Refresh()
        {
            int n = Count();
            int[] now = new int[n];
            // Attachment ids are collected with 0 for an empty cell, and the panel is rebuilt only
            // when this list changes or a copy has left its cell.
            for (int i = 0; i < n; i++)
                now[i] = armor != null ? (armor.HaveAttachment(places[i]) ? armor.GetAttachedItem(places[i]) : 0) :
                    (stand != null && stand.HaveAttachment() ? stand.GetAttachedItem() : 0);
            bool same = now.Length == shown.Length;
            for (int i = 0; same && i < n; i++)
                same = now[i] == shown[i] && (cells[i] == null || cells[i].m_gridPos == new Vector2i(i % width, i / width));
            if (same) return;
            shown = now;
            Inv.RemoveAll();
            cells = new ItemDrop.ItemData[n];
            for (int i = 0; i < n; i++)
            {
                if (now[i] == 0 || ObjectDB.instance == null) continue;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(now[i]);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                // The panel holds copies: one each, never shown as equipped, and changing them
                // touches neither the object nor the player.
                ItemDrop.ItemData copy = drop.m_itemData.Clone();
                copy.m_stack = 1;
                copy.m_equipped = false;
                copy.m_dropPrefab = prefab;
                // Each item goes in its own cell, so an empty cell keeps its position.
                Inv.AddItem(copy, new Vector2i(i % width, i / width));
                cells[i] = copy;
            }
            // What fits may change with what is attached, so reasons from this frame are dropped.
            whyFrame = -1;
        }

        /// Dim what will not go in, the same way the crafting list dims what it cannot make.
        public static void Grey(InventoryElement el, ItemDrop.ItemData it)
        {
            if (el.m_icon == null) return;
            bool dim = Active && it != null && Why(it) != null;
            if (dim)
            {
                if (el.m_icon.color != Greyed) el.m_icon.color = Greyed;
                // Only icons dimmed here are ever set back to white. Icons tinted by anything else
                // are left alone.
                greyed.Add(el);
            }
            else if (greyed.Remove(el)) el.m_icon.color = Color.white;
        }
    }
}
