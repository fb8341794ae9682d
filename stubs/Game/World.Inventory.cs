// Stand-in for the game: the inventory side of loading a world (the item database, the inventory
// screen) and the world objects placed by the player.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using T = ItemDrop.ItemData.ItemType;

public static partial class World
{
    static void BuildObjectDB()
    {
        GameObject go = new GameObject("_ObjectDB");
        ObjectDB db = go.AddComponent<ObjectDB>();
        // Only the prefabs listed in InvParts.Items are registered, so this database holds
        // nineteen items, far fewer than the game's own database.
        foreach (var i in InvParts.Items)
        {
            GameObject p = new GameObject(i.prefab);
            if (i.attach) new GameObject("attach").transform.SetParent(p.transform, false);
            ItemDrop.ItemData d = p.AddComponent<ItemDrop>().m_itemData;
            d.m_shared.m_name = i.name;
            d.m_shared.m_description = i.name + "_description";
            d.m_shared.m_itemType = i.type;
            d.m_shared.m_maxStackSize = i.stack;
            d.m_shared.m_weight = i.weight;
            d.m_shared.m_maxQuality = i.quality;
            d.m_shared.m_equipDuration = i.equip;
            // Each item's only icon is a placeholder from Art, named after the prefab, where the
            // game shows drawn item art.
            d.m_shared.m_icons = new[] { InvParts.Art(i.prefab) };
            d.m_dropPrefab = p;
            Engine.MakePrefab(p);
            db.m_items.Add(p);
        }
        foreach (var e in InvParts.Effects)
        {
            // Each effect is a bare StatusEffect with only its object name, its name token and a
            // placeholder icon set; none of the other settings a game effect carries, such as its
            // duration or what it does to the player, are filled in here.
            StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = e.name;
            se.m_name = e.token;
            se.m_icon = InvParts.Art(e.name);
            db.m_StatusEffects.Add(se);
        }
    }

    // A fresh item from the database, not in any inventory yet.
    public static ItemDrop.ItemData Item(string prefab, int count = 1, int quality = 1)
    {
        ItemDrop.ItemData it = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        it.m_stack = count;
        it.m_quality = quality;
        return it;
    }

    // An item dropped by a world object lands by the player, who picks it up at once.
    internal static void GiveBack(ItemDrop.ItemData item)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        int n = item.m_stack;
        if (p.GetInventory().AddItem(item)) p.ShowPickupMessage(item, n);
    }

    // Places an object a step in front of the player and returns what the player uses on it: the
    // chest, item stand or altar itself, the mannequin's first pedestal, the catapult's load point.
    // A chest gets the items; a stand or mannequin wears them; the altar asks for the first item,
    // as many as its count (two deer trophies when none is given).
    public static GameObject Spawn(string kind, params (string item, int count)[] items)
    {
        Player p = Player.m_localPlayer;
        GameObject go = new GameObject(kind);
        go.SetActive(false);
        go.transform.position = p.transform.position + p.m_lookDir.normalized * 1.5f;
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = "$piece_" + kind;
        GameObject use = go;
        switch (kind)
        {
            case "chest":
                Container c = go.AddComponent<Container>();
                foreach (var i in items) c.GetInventory().AddItem(Item(i.item, i.count));
                break;
            case "itemstand":
                go.AddComponent<ItemStand>();
                break;
            case "mannequin":
                ArmorStand a = go.AddComponent<ArmorStand>();
                var slots = new (VisSlot slot, T[] types)[]
                {
                    (VisSlot.Chest, new[] { T.Chest }), (VisSlot.Helmet, new[] { T.Helmet }), (VisSlot.Legs, new[] { T.Legs }),
                    (VisSlot.Shoulder, new[] { T.Shoulder }), (VisSlot.Utility, new[] { T.Utility }),
                    (VisSlot.HandRight, new[] { T.OneHandedWeapon, T.TwoHandedWeapon, T.Bow, T.Tool, T.Torch }),
                    (VisSlot.HandLeft, new[] { T.Shield, T.Torch }),
                };
                foreach (var s in slots)
                {
                    GameObject pedestal = new GameObject("pedestal_" + s.slot);
                    pedestal.transform.SetParent(go.transform, false);
                    var slot = new ArmorStand.ArmorStandSlot { m_switch = pedestal.AddComponent<Switch>(), m_slot = s.slot };
                    slot.m_supportedTypes.AddRange(s.types);
                    a.m_slots.Add(slot);
                }
                use = a.m_slots[0].m_switch.gameObject;
                break;
            case "altar":
                OfferingBowl bowl = go.AddComponent<OfferingBowl>();
                bowl.m_bossItem = ObjectDB.instance.GetItemPrefab(items.Length > 0 ? items[0].item : "TrophyDeer").GetComponent<ItemDrop>();
                bowl.m_bossItems = items.Length > 0 ? items[0].count : 2;
                break;
            case "catapult":
                GameObject load = new GameObject("LoadPoint");
                load.transform.SetParent(go.transform, false);
                go.AddComponent<Catapult>().m_loadPoint = load.AddComponent<Switch>();
                use = load;
                break;
        }
        go.SetActive(true);
        // A stand or mannequin takes the items as from a hand, not from the bag.
        foreach (var i in items)
        {
            ItemDrop.ItemData it = Item(i.item);
            if (kind == "itemstand") go.GetComponent<ItemStand>().UseItem(p, it);
            else if (kind == "mannequin")
                foreach (ArmorStand.ArmorStandSlot s in go.GetComponent<ArmorStand>().m_slots)
                    if (s.m_switch.UseItem(p, it)) break;
        }
        return use;
    }

    static void BuildInventory(Transform canvas)
    {
        GameObject root = InvParts.Node("InventoryGui", canvas, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        root.SetActive(false);
        InventoryGui gui = root.AddComponent<InventoryGui>();
        gui.m_inventoryRoot = Rt(InvParts.Node("root", root.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero));
        Transform inv = gui.m_inventoryRoot;

        GameObject drop = InvParts.Node("DropButton", inv, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        drop.AddComponent<Image>().color = Color.clear;
        gui.m_dropButton = drop.AddComponent<Button>();

        GameObject element = InvParts.SlotPrefab();
        GameObject ghost = InvParts.Node("DragItem", null, Vector2.zero, Vector2.zero, new Vector2(64f, 64f), Vector2.zero);
        InvParts.Img(InvParts.Node("icon", ghost.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero), null);
        InvParts.Text(InvParts.Node("amount", ghost.transform, Vector2.zero, new Vector2(1f, 0f), new Vector2(0f, 20f), Vector2.zero), "", 14f);
        Engine.MakePrefab(ghost);
        gui.m_dragItemPrefab = ghost;

        // The container above the bag, crafting to the right, info to the left.
        UIGroupHandler container = InvParts.Panel(inv, "Container", new Vector2(380f, 460f), new Vector2(680f, 320f));
        UIGroupHandler player = InvParts.Panel(inv, "Player", new Vector2(380f, 120f), new Vector2(680f, 320f));
        UIGroupHandler crafting = InvParts.Panel(inv, "Crafting", new Vector2(1080f, 120f), new Vector2(460f, 660f));
        UIGroupHandler info = InvParts.Panel(inv, "Info", new Vector2(40f, 120f), new Vector2(320f, 660f));
        gui.m_uiGroups = new[] { container, player, crafting, info };
        gui.m_container = Rt(container.gameObject);
        gui.m_player = Rt(player.gameObject);
        gui.m_crafting = Rt(crafting.gameObject);
        gui.m_info = Rt(info.gameObject);

        gui.m_playerGrid = InvParts.Grid(player, element, new Vector2(23f, -23f));
        gui.m_playerGrid.m_showBindings = true;
        gui.m_weight = InvParts.Box(player.transform, "Weight", new Vector2(1f, 0f));
        gui.m_armor = InvParts.Box(player.transform, "Armor", new Vector2(1f, 1f));
        gui.m_armor.text = "0";

        gui.m_containerGrid = InvParts.Grid(container, element, new Vector2(23f, -53f));
        gui.m_containerName = InvParts.Text(InvParts.Node("Name", container.transform, new Vector2(0f, 1f), new Vector2(1f, 1f),
            new Vector2(-46f, 30f), new Vector2(0f, -8f), new Vector2(0.5f, 1f)), "", 20f);
        gui.m_containerWeight = InvParts.Box(container.transform, "Weight", new Vector2(1f, 0f));
        gui.m_takeAllButton = InvParts.Btn(container.transform, "TakeAll", new Vector2(1f, 1f), new Vector2(-15f, -90f), "$inventory_take_all");
        gui.m_takeAllButton.gameObject.AddComponent<UIGamePad>().m_zinputKey = "JoyRStick";
        gui.m_stackAllButton = InvParts.Btn(container.transform, "StackAll", new Vector2(1f, 1f), new Vector2(-15f, -140f), "$inventory_stack_all");
        gui.m_stackAllButton.gameObject.AddComponent<UIGamePad>().m_zinputKey = "JoyLStick";
        container.gameObject.SetActive(false);

        GameObject repair = InvParts.Node("RepairSimple", crafting.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(60f, 60f), new Vector2(15f, -15f), new Vector2(0f, 1f));
        InvParts.Img(repair, InvParts.Art("repair"));
        gui.m_craftButton = InvParts.Btn(crafting.transform, "CraftButton", new Vector2(0.5f, 0f), new Vector2(0f, 20f), "$inventory_craft");
        crafting.m_defaultElement = gui.m_craftButton.gameObject;
        // The recipe list: a scroll view holding more than it shows.
        GameObject recipes = InvParts.Node("RecipeList", crafting.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
            new Vector2(220f, 480f), new Vector2(15f, -90f), new Vector2(0f, 1f));
        ScrollRect list = recipes.AddComponent<ScrollRect>();
        list.viewport = Rt(recipes);
        list.content = Rt(InvParts.Node("Content", recipes.transform, new Vector2(0f, 1f), Vector2.one,
            new Vector2(0f, 960f), Vector2.zero, new Vector2(0.5f, 1f)));
        info.m_defaultElement = InvParts.Btn(info.transform, "Trophies", new Vector2(0.5f, 1f), new Vector2(0f, -20f), "$inventory_trophies").gameObject;

        GameObject[] panels = new GameObject[5];
        string[] names = { "Trophies", "Achievements", "Skills", "Texts", "Variants" };
        for (int i = 0; i < 5; i++)
        {
            panels[i] = InvParts.Node(names[i] + "Panel", inv, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            panels[i].SetActive(false);
        }
        gui.m_trophiesPanel = panels[0];
        gui.m_achievementsPanel = panels[1];
        gui.m_skillsDialog = panels[2];
        gui.m_textsDialog = panels[3];
        gui.m_variantDialog = panels[4];

        GameObject split = InvParts.Node("SplitDialog", inv, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        InvParts.Img(split, null).color = Color.clear;
        InvParts.Img(InvParts.Node("blur", split.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero), null).color = new Color(0f, 0f, 0f, 0.5f);
        GameObject box = InvParts.Node("Bkg", split.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(420f, 200f), Vector2.zero);
        InvParts.Img(box, InvParts.Art("panel_bkg"));
        SplitDialog dialog = split.AddComponent<SplitDialog>();
        dialog.m_active = true;
        GameObject slider = InvParts.Node("Slider", box.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(360f, 30f), new Vector2(0f, 20f));
        dialog.m_splitSlider = slider.AddComponent<Slider>();
        dialog.m_splitSlider.wholeNumbers = true;
        dialog.m_okButton = InvParts.Btn(box.transform, "Ok", new Vector2(0.5f, 0f), new Vector2(-60f, 20f), "$menu_ok");
        dialog.m_cancelButton = InvParts.Btn(box.transform, "Cancel", new Vector2(0.5f, 0f), new Vector2(60f, 20f), "$menu_cancel");
        dialog.m_defaultElement = slider;
        split.SetActive(false);
        gui.m_splitDialog = dialog;

        gui.m_inventoryRoot.gameObject.SetActive(false);
        root.SetActive(true);
    }

    // The item and effect tables, and small builders for the screens above.
    static class InvParts
    {
        // Prefab name, item name, kind, stack size, weight, top quality, seconds to equip, whether it
        // has an attach point (for item stands and mannequins).
        public static readonly (string prefab, string name, T type, int stack, float weight, int quality, float equip, bool attach)[] Items =
        {
            ("Wood", "$item_wood", T.Material, 50, 2f, 1, 0f, false),
            ("Stone", "$item_stone", T.Material, 50, 2f, 1, 0f, false),
            ("Resin", "$item_resin", T.Material, 50, 0.3f, 1, 0f, false),
            ("RawMeat", "$item_boar_meat", T.Material, 20, 1f, 1, 0f, false),
            ("Raspberry", "$item_raspberries", T.Consumable, 50, 0.1f, 1, 0f, false),
            ("Mushroom", "$item_mushroomcommon", T.Consumable, 50, 0.1f, 1, 0f, false),
            ("CookedMeat", "$item_boar_meat_cooked", T.Consumable, 20, 1f, 1, 0f, false),
            ("MeadHealthMinor", "$item_mead_hp_minor", T.Consumable, 10, 1f, 1, 0f, false),
            ("MaceBronze", "$item_mace_bronze", T.OneHandedWeapon, 1, 2.5f, 4, 0.6f, true),
            ("AxeBronze", "$item_axe_bronze", T.OneHandedWeapon, 1, 2f, 4, 0.6f, true),
            ("Torch", "$item_torch", T.Torch, 1, 1f, 1, 0f, true),
            ("Bow", "$item_bow", T.Bow, 1, 1f, 4, 0.6f, true),
            ("ShieldWood", "$item_shield_wood", T.Shield, 1, 4f, 3, 0.6f, true),
            ("Hammer", "$item_hammer", T.Tool, 1, 2f, 1, 0f, true),
            ("HelmetLeather", "$item_helmet_leather", T.Helmet, 1, 1f, 4, 1f, true),
            ("ArmorLeatherChest", "$item_chest_leather", T.Chest, 1, 5f, 4, 1f, false),
            ("ArmorLeatherLegs", "$item_legs_leather", T.Legs, 1, 5f, 4, 1f, false),
            ("CapeDeerHide", "$item_cape_deerhide", T.Shoulder, 1, 1f, 4, 1f, true),
            ("TrophyDeer", "$item_trophy_deer", T.Trophy, 20, 0.5f, 1, 0f, true),
        };

        // Named as the game names them; the plug-in sorts them into helpful and harmful by m_name.
        public static readonly (string name, string token)[] Effects =
        {
            ("Rested", "$se_resting"), ("Shelter", "$se_shelter"), ("Wet", "$se_wet"), ("Cold", "$se_cold"),
            ("Poison", "$se_poison"), ("Burning", "$se_burning"), ("Potion_health_minor", "$se_mead_hp"),
        };

        // A panel placed in screen pixels from the bottom left, with its art, its selection frame and
        // its gamepad group.
        public static UIGroupHandler Panel(Transform parent, string name, Vector2 at, Vector2 size)
        {
            GameObject go = Node(name, parent, Vector2.zero, Vector2.zero, size, at, Vector2.zero);
            Img(Node("Bkg", go.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero), Art("panel_bkg"));
            GameObject frame = Node("selected_frame", go.transform, Vector2.zero, Vector2.one, new Vector2(8f, 8f), Vector2.zero);
            Img(frame, Art("selected_frame"));
            frame.SetActive(false);
            UIGroupHandler g = go.AddComponent<UIGroupHandler>();
            g.m_enableWhenActive = frame;
            return g;
        }

        public static InventoryGrid Grid(UIGroupHandler panel, GameObject element, Vector2 at)
        {
            GameObject go = Node("Grid", panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, at, new Vector2(0f, 1f));
            InventoryGrid grid = go.AddComponent<InventoryGrid>();
            grid.m_elementPrefab = element;
            grid.m_uiGroup = panel;
            panel.m_defaultElement = go;
            return grid;
        }

        // A small labelled box in a panel corner, with its own art; returns its text.
        public static TMP_Text Box(Transform panel, string name, Vector2 corner)
        {
            GameObject go = Node(name, panel, corner, corner, new Vector2(70f, 60f),
                new Vector2(-15f, corner.y > 0f ? -15f : 15f), corner);
            Img(Node("bkg", go.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero), Art(name.ToLower()));
            return Text(Node("Text", go.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero), "0", 18f);
        }

        // One slot: background, selection frame, icon, equipped mark, amount, quality, hotbar number.
        public static GameObject SlotPrefab()
        {
            GameObject go = Node("Element", null, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(64f, 64f), Vector2.zero, new Vector2(0.5f, 0.5f));
            Img(go, Art("item_slot"));
            go.AddComponent<Button>().transition = Selectable.Transition.None;
            InventoryElement el = go.AddComponent<InventoryElement>();
            el.m_tooltip = go.AddComponent<UITooltip>();
            Vector2 zero = Vector2.zero, one = Vector2.one;
            el.m_selected = Node("selected", go.transform, zero, one, new Vector2(6f, 6f), zero);
            Img(el.m_selected, Art("slot_selected"));
            el.m_selected.SetActive(false);
            el.m_icon = Img(Node("icon", go.transform, zero, one, new Vector2(-12f, -12f), zero), null);
            el.m_equiped = Img(Node("equiped", go.transform, zero, one, zero, zero), Art("equiped"));
            el.m_amount = Text(Node("amount", go.transform, zero, new Vector2(1f, 0f), new Vector2(-8f, 18f), new Vector2(0f, 3f), new Vector2(0.5f, 0f)), "", 14f);
            el.m_amount.alignment = TextAlignmentOptions.BottomRight;
            el.m_quality = Text(Node("quality", go.transform, one, one, new Vector2(20f, 18f), new Vector2(-3f, -3f), one), "", 14f);
            el.m_quality.alignment = TextAlignmentOptions.TopRight;
            TMP_Text binding = Text(Node("binding", go.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(20f, 18f),
                new Vector2(3f, -3f), new Vector2(0f, 1f)), "", 14f);
            binding.enabled = false;
            Engine.MakePrefab(go);
            return go;
        }

        // A RectTransform object: anchors, size, position and pivot (the anchors' middle when not given).
        public static GameObject Node(string name, Transform parent, Vector2 min, Vector2 max, Vector2 size, Vector2 pos, Vector2? pivot = null)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.pivot = pivot ?? (min + max) * 0.5f;
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return go;
        }

        public static Image Img(GameObject go, Sprite sprite)
        {
            Image img = go.AddComponent<Image>();
            img.sprite = sprite;
            return img;
        }

        public static TMP_Text Text(GameObject go, string text, float size)
        {
            TMP_Text t = go.AddComponent<TextMeshProUGUI>();
            t.text = text;
            t.fontSize = size;
            t.enableWordWrapping = false;
            return t;
        }

        public static Button Btn(Transform parent, string name, Vector2 anchor, Vector2 pos, string label)
        {
            GameObject go = Node(name, parent, anchor, anchor, new Vector2(110f, 40f), pos);
            Img(go, Art("button"));
            Text(Node("Text", go.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero), Localization.instance.Localize(label), 16f)
                .alignment = TextAlignmentOptions.Center;
            return go.AddComponent<Button>();
        }

        // A sprite with the given name, sliced two pixels in from each edge.
        public static Sprite Art(string name)
        {
            // Every call makes a new 8 by 8 texture and sprite, so two calls with the same name
            // give two distinct sprites that share only their name. The game's sprites are drawn
            // art assets, and the same name gives the same asset.
            Sprite s = Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(2f, 2f, 2f, 2f));
            s.name = name;
            return s;
        }
    }
}
