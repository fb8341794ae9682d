// Stand-in for the game: loading a world. Load destroys the previous world's objects (not those
// kept with DontDestroyOnLoad) and builds what the game builds: the item database, the local
// player, the event system and the GUI canvas with the HUD, minimap, key hints, messages, the
// inventory screen, the pause menu with its Settings screen, and chat.
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Valheim.UI;

public static partial class World
{
    static TMP_FontAsset s_font;
    static readonly Color Ink = new Color(1f, 0.63f, 0.24f, 1f);   // the Settings screen's label yellow
    static readonly Color Shade = new Color(0f, 0f, 0f, 0.6f);
    static readonly Vector2 Mid = new Vector2(0.5f, 0.5f);

    public static void Load()
    {
        // Rather than loading a scene as the game does, Load clears the active scene's roots in
        // place and builds the new world into the same scene. Unity destroys an object only at the
        // end of the frame, so each root is deactivated first, which stops the old world from
        // updating next to the new one until then.
        foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
        {
            root.SetActive(false);
            Object.Destroy(root);
        }
        ZInput.Initialize();
        ZInput.ReleaseAll();
        if (RadialData.SO == null) RadialData.SO = ScriptableObject.CreateInstance<RadialDataSO>();
        BuildObjectDB();
        // The player updates before the screens, so a press that closes one is not also an action.
        BuildPlayer();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        GameObject gui = new GameObject("GUI", typeof(RectTransform));
        gui.layer = 5;
        gui.AddComponent<Canvas>();
        Transform canvas = gui.transform;
        BuildHud(canvas);
        BuildMinimap(canvas);
        BuildKeyHints(canvas);
        BuildMessageHud(canvas);
        BuildInventory(canvas);
        BuildMenu(canvas);
        BuildChat(canvas);
    }

    static void BuildPlayer()
    {
        GameObject go = new GameObject("Player");
        Player p = go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        // The guardian power is fixed to a bare Eikthyr effect with only its names and a
        // placeholder icon. A game character has a guardian power only after choosing one.
        p.m_guardianSE = ScriptableObject.CreateInstance<StatusEffect>();
        p.m_guardianSE.name = "GP_Eikthyr";
        p.m_guardianSE.m_name = "$se_eikthyr";
        p.m_guardianSE.m_icon = InvParts.Art("gp_eikthyr");
        // The starting inventory is a fixed list of items and counts. The game fills the inventory
        // from the saved character instead.
        foreach (var (item, n) in new[] { ("AxeBronze", 1), ("ShieldWood", 1), ("Torch", 1), ("Hammer", 1),
            ("CookedMeat", 5), ("Raspberry", 10), ("MeadHealthMinor", 3), ("Wood", 20), ("Stone", 10), ("HelmetLeather", 1) })
            p.GetInventory().AddItem(Item(item, n));
        p.EquipItem(p.GetInventory().GetItemAt(0, 0), false);
    }

    static void BuildHud(Transform canvas)
    {
        GameObject go = Stretch(GuiNode("Hud", canvas, Mid, Vector2.zero, Vector2.zero));
        Hud hud = go.AddComponent<Hud>();
        Transform root = (hud.m_rootObject = Stretch(GuiNode("hudroot", go.transform, Mid, Vector2.zero, Vector2.zero))).transform;
        Vector2 bl = Vector2.zero, bottom = new Vector2(0.5f, 0f), tl = new Vector2(0f, 1f), tr = Vector2.one;

        hud.m_healthPanel = Rt(GuiNode("HealthPanel", root, bl, new Vector2(40f, 40f), new Vector2(300f, 110f)));
        hud.m_healthPanel.gameObject.AddComponent<CanvasGroup>();
        GuiImage("healthicon", hud.m_healthPanel, bl, new Vector2(0f, 70f), new Vector2(32f, 32f), "health_icon", Color.white);
        GuiImage("foodicon", hud.m_healthPanel, bl, new Vector2(0f, 10f), new Vector2(28f, 28f), "food_icon", Color.white);
        hud.m_healthBarRoot = Bars(hud.m_healthPanel, "HealthBar", bl, new Vector2(42f, 66f), "border", new Color(0.8f, 0.2f, 0.15f),
            out hud.m_healthBarFast, out hud.m_healthBarSlow, out hud.m_healthText);
        hud.m_foodBarRoot = Rt(GuiNode("Food", hud.m_healthPanel, bl, new Vector2(42f, 0f), new Vector2(200f, 48f)));
        hud.m_foodIcons = new Image[3];
        hud.m_foodTime = new TMP_Text[3];
        for (int i = 0; i < 3; i++)
        {
            Image plate = GuiImage("food" + i, hud.m_foodBarRoot, bl, new Vector2(i * 52f, 2f), new Vector2(44f, 44f), "food_bkg", Shade);
            hud.m_foodIcons[i] = GuiImage("icon", plate.transform, Mid, Vector2.zero, new Vector2(36f, 36f), null, Color.white);
            hud.m_foodTime[i] = GuiText("time", plate.transform, new Vector2(1f, 0f), Vector2.zero, new Vector2(40f, 18f), "", 12f, Color.white);
        }

        hud.m_staminaBar2Root = Bars(root, "StaminaBar2", bottom, new Vector2(0f, 150f), "darken", new Color(1f, 0.8f, 0.2f),
            out hud.m_staminaBar2Fast, out hud.m_staminaBar2Slow, out hud.m_staminaText);
        hud.m_eitrBarRoot = Bars(root, "EitrBar", bottom, new Vector2(0f, 180f), "darken", new Color(0.55f, 0.45f, 0.95f),
            out hud.m_eitrBarFast, out hud.m_eitrBarSlow, out hud.m_eitrText);

        hud.m_gpRoot = Rt(GuiNode("GuardianPower", root, bl, new Vector2(40f, 170f), new Vector2(64f, 64f)));
        GuiImage("Bkg", hud.m_gpRoot, Mid, Vector2.zero, new Vector2(64f, 64f), "gp_bkg", Shade);
        hud.m_gpIcon = GuiImage("Icon", hud.m_gpRoot, Mid, Vector2.zero, new Vector2(52f, 52f), null, Color.white);
        hud.m_gpName = GuiText("Name", hud.m_gpRoot, new Vector2(0f, 0.5f), new Vector2(72f, 12f), new Vector2(240f, 24f), "", 16f, Color.white);
        hud.m_gpCooldown = GuiText("TimeText", hud.m_gpRoot, new Vector2(0f, 0.5f), new Vector2(72f, -12f), new Vector2(240f, 24f), "", 14f, Color.yellow);

        hud.m_statusEffectListRoot = Rt(GuiNode("StatusEffects", root, tr, new Vector2(-290f, -30f), new Vector2(64f, 64f)));
        hud.m_statusEffectListRoot.gameObject.AddComponent<CanvasGroup>();
        hud.m_statusEffectTemplate = Rt(GuiNode("StatusEffectTemplate", root, tr, Vector2.zero, new Vector2(64f, 64f)));
        hud.m_statusEffectTemplate.gameObject.SetActive(false);
        GuiImage("Icon", hud.m_statusEffectTemplate, Mid, Vector2.zero, new Vector2(48f, 48f), null, Color.white);
        Image cooldown = GuiImage("Cooldown", hud.m_statusEffectTemplate, Mid, Vector2.zero, new Vector2(56f, 56f), "cooldown", Shade);
        cooldown.type = Image.Type.Filled;
        cooldown.fillMethod = Image.FillMethod.Radial360;
        GuiText("TimeText", hud.m_statusEffectTemplate, new Vector2(0.5f, 0f), new Vector2(0f, -14f), new Vector2(64f, 20f), "", 14f, Color.white)
            .alignment = TextAlignmentOptions.Center;

        hud.m_crosshair = GuiImage("crosshair", root, Mid, Vector2.zero, new Vector2(20f, 20f), "crosshair", Color.white);
        hud.m_crosshairBow = GuiImage("crosshair_bow", root, Mid, Vector2.zero, new Vector2(40f, 40f), "crosshair_bow", Color.white);
        hud.m_crosshairBow.gameObject.SetActive(false);
        hud.m_hoverName = GuiText("HoverName", root, Mid, new Vector2(0f, -50f), new Vector2(700f, 60f), "", 20f, Color.white);
        hud.m_hoverName.alignment = TextAlignmentOptions.Top;
        hud.m_actionBarRoot = GuiNode("action_progress", root, Mid, new Vector2(0f, -130f), new Vector2(300f, 40f));
        hud.m_actionName = GuiText("ActionName", hud.m_actionBarRoot.transform, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(300f, 20f), "", 16f, Color.white);
        hud.m_actionName.alignment = TextAlignmentOptions.Center;
        hud.m_actionProgress = Bar(hud.m_actionBarRoot.transform, "bar", Color.white);
        hud.m_actionBarRoot.SetActive(false);

        BuildHotkeyBar(root);
        BuildRadial(root, hud);
        BuildPieceSelection(root, hud);
    }

    // A bar root with its art ("bkg" and the named frame), fast and slow bars and a value text.
    static RectTransform Bars(Transform parent, string name, Vector2 anchor, Vector2 pos, string frame, Color fill,
        out GuiBar fast, out GuiBar slow, out TMP_Text text)
    {
        RectTransform rt = Rt(GuiNode(name, parent, anchor, pos, new Vector2(248f, 28f)));
        rt.gameObject.AddComponent<CanvasGroup>();
        Stretch(GuiImage("bkg", rt, Mid, Vector2.zero, Vector2.zero, "bar_bkg", Shade).gameObject);
        Image art = GuiImage(frame, rt, Mid, Vector2.zero, Vector2.zero, "bar_" + frame, new Color(0.5f, 0.4f, 0.3f));
        Stretch(art.gameObject);
        art.type = Image.Type.Sliced;
        slow = Bar(rt, "slow", new Color(fill.r, fill.g, fill.b, 0.5f));
        fast = Bar(rt, "fast", fill);
        text = GuiText("Text", rt, new Vector2(0f, 0.5f), new Vector2(8f, 0f), new Vector2(60f, 24f), "", 16f, Color.white);
        return rt;
    }

    // A bar inset in its parent, filled from the left.
    static GuiBar Bar(Transform parent, string name, Color fill)
    {
        GameObject go = GuiNode(name, parent, Mid, Vector2.zero, Vector2.zero);
        RectTransform rt = Rt(go);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = new Vector2(-8f, -8f);
        GuiBar bar = go.AddComponent<GuiBar>();
        Vector2 left = new Vector2(0f, 0.5f);
        bar.m_bar = GuiImage("bar", rt, left, Vector2.zero, new Vector2(0f, 20f), "bar_fill", fill).rectTransform;
        bar.m_bar.anchorMin = new Vector2(0f, 0f);
        bar.m_bar.anchorMax = new Vector2(0f, 1f);
        bar.m_bar.sizeDelta = Vector2.zero;
        return bar;
    }

    static void BuildHotkeyBar(Transform root)
    {
        GameObject go = GuiNode("HotKeyBar", root, new Vector2(0f, 1f), new Vector2(40f, -30f), new Vector2(560f, 70f));
        HotkeyBar bar = go.AddComponent<HotkeyBar>();
        for (int i = 0; i < 8; i++)
        {
            Image bkg = GuiImage("element" + i, go.transform, new Vector2(0f, 1f), new Vector2(i * 70f, 0f), new Vector2(64f, 64f), "slot_bkg", Shade);
            GameObject sel = GuiImage("selected", bkg.transform, Mid, Vector2.zero, new Vector2(70f, 70f), "selected_frame", Color.yellow).gameObject;
            sel.SetActive(false);
            bar.m_selection.Add(sel);
            bar.m_icons.Add(GuiImage("icon", bkg.transform, Mid, Vector2.zero, new Vector2(52f, 52f), null, Color.white));
            GuiText("binding", bkg.transform, new Vector2(0f, 1f), new Vector2(4f, -2f), new Vector2(20f, 18f), (i + 1).ToString(), 12f, Color.white);
            bar.m_amounts.Add(GuiText("amount", bkg.transform, new Vector2(1f, 0f), new Vector2(-4f, 2f), new Vector2(40f, 18f), "", 12f, Color.white));
        }
    }

    static void BuildRadial(Transform root, Hud hud)
    {
        GameObject go = GuiNode("Radial", root, Mid, Vector2.zero, new Vector2(600f, 600f));
        hud.m_radialMenu = go.AddComponent<RadialBase>();
        GameObject elements = GuiNode("Elements", go.transform, Mid, Vector2.zero, new Vector2(10f, 10f));
        string[] names = { "Emotes", "Consumables", "Hotbar", "Equipment", "Build", "Map pins", "Throwables", "Favourites" };
        for (int i = 0; i < names.Length; i++)
        {
            float a = i * Mathf.PI * 2f / names.Length;
            Image e = GuiImage(names[i], elements.transform, Mid, new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * 200f, new Vector2(80f, 80f), "radial_element", Shade);
            e.gameObject.AddComponent<CanvasGroup>();
            e.gameObject.AddComponent<RadialMenuElement>();
        }
        go.SetActive(false);
    }

    static void BuildPieceSelection(Transform root, Hud hud)
    {
        GameObject go = GuiNode("BuildHud", root, Mid, new Vector2(0f, 60f), new Vector2(820f, 520f));
        go.SetActive(false);
        BuildUi ui = hud.m_buildUi = go.AddComponent<BuildUi>();
        GuiImage("bkg", go.transform, Mid, Vector2.zero, new Vector2(820f, 520f), "panel_bkg", Shade);
        GameObject search = GuiNode("Search", go.transform, new Vector2(0.5f, 1f), new Vector2(0f, -30f), new Vector2(400f, 36f));
        GuiImage("bkg", search.transform, Mid, Vector2.zero, new Vector2(400f, 36f), "input_bkg", Shade);
        ui.m_searchField = search.AddComponent<TMP_InputField>();
        GameObject list = GuiNode("Pieces", go.transform, Mid, new Vector2(0f, -30f), new Vector2(780f, 420f));
        ScrollRect scroll = list.AddComponent<ScrollRect>();
        scroll.viewport = Rt(list);
        scroll.content = Rt(GuiNode("Content", list.transform, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(780f, 480f)));
        string[] pieces = { "Workbench", "Wood wall", "Wood floor", "Wood door", "Wood stair", "Wood roof", "Campfire", "Bed", "Chest", "Item stand", "Sign", "Torch" };
        for (int i = 0; i < pieces.Length; i++)
        {
            string piece = pieces[i];
            Button b = GuiButton(piece, scroll.content, new Vector2(0f, 1f), new Vector2(20f + (i % 5) * 152f, -20f - (i / 5) * 152f), new Vector2(140f, 140f), piece);
            b.onClick.AddListener(() => ui.OnPiecePicked(piece));
            ui.m_pieces.Add(b);
        }
    }

    static void BuildMinimap(Transform canvas)
    {
        GameObject go = Stretch(GuiNode("Minimap", canvas, Mid, Vector2.zero, Vector2.zero));
        Minimap map = go.AddComponent<Minimap>();
        map.m_smallRoot = GuiNode("small", go.transform, Vector2.one, new Vector2(-20f, -20f), new Vector2(240f, 240f));
        GuiImage("bkg", map.m_smallRoot.transform, Mid, Vector2.zero, new Vector2(240f, 240f), "map_frame", Shade);
        map.m_mapImageSmall = GuiNode("map", map.m_smallRoot.transform, Mid, Vector2.zero, new Vector2(220f, 220f)).AddComponent<RawImage>();
        map.m_largeRoot = Stretch(GuiNode("large", go.transform, Mid, Vector2.zero, Vector2.zero));
        map.m_largeRoot.SetActive(false);
    }

    static void BuildKeyHints(Transform canvas)
    {
        GameObject go = Stretch(GuiNode("KeyHints", canvas, Mid, Vector2.zero, Vector2.zero));
        KeyHints kh = go.AddComponent<KeyHints>();
        kh.m_combatHints = Hints(kh, go.transform, "CombatHints", "JoyAttack", "Attack", "JoyBlock", "Block", "JoyDodge", "Dodge",
            "JoyJump", "Jump", "JoyUse", "Use", "JoyCrouch", "Sneak");
        kh.m_buildHints = Hints(kh, go.transform, "BuildHints", "JoyAttack", "Place", "JoySecondaryAttack", "Remove", "JoyBuildMenu", "Build menu");
        kh.m_radialHints = Hints(kh, go.transform, "RadialHints", "JoyButtonA", "Select", "JoyButtonB", "Close");
        kh.m_inventoryHints = Hints(kh, go.transform, "InventoryHints", "JoyButtonA", "Select", "JoyButtonX", "Use", "JoyButtonB", "Close");
        kh.m_inventoryWithContainerHints = Hints(kh, go.transform, "InventoryWithContainerHints", "JoyButtonA", "Select",
            "JoyButtonX", "Take", "JoyButtonY", "Take all", "JoyButtonB", "Close");
    }

    // A hint set at the bottom right: a row of texts under a horizontal layout group.
    static GameObject Hints(KeyHints kh, Transform parent, string name, params string[] pairs)
    {
        GameObject go = GuiNode(name, parent, new Vector2(1f, 0f), new Vector2(-40f, 40f), new Vector2(900f, 30f));
        go.SetActive(false);
        GameObject row = GuiNode("Gamepad", go.transform, Mid, Vector2.zero, new Vector2(900f, 30f));
        row.AddComponent<HorizontalLayoutGroup>();
        row.AddComponent<ContentSizeFitter>();
        int n = pairs.Length / 2;
        for (int i = 0; i < n; i++)
        {
            TMP_Text t = GuiText("Text - " + pairs[i * 2 + 1], row.transform, new Vector2(0f, 0.5f), new Vector2(i * (900f / n), 0f),
                new Vector2(900f / n, 30f), "", 16f, Color.white);
            kh.m_hints.Add(new KeyHints.Hint { m_text = t, m_action = pairs[i * 2], m_label = pairs[i * 2 + 1] });
        }
        return go;
    }

    static void BuildMessageHud(Transform canvas)
    {
        GameObject go = Stretch(GuiNode("MessageHud", canvas, Mid, Vector2.zero, Vector2.zero));
        MessageHud mh = go.AddComponent<MessageHud>();
        Vector2 tl = new Vector2(0f, 1f);
        mh.m_messageIcon = GuiImage("icon", go.transform, tl, new Vector2(40f, -130f), new Vector2(36f, 36f), null, Color.white);
        mh.m_messageIcon.enabled = false;
        mh.m_messageText = GuiText("TopLeftMessage", go.transform, tl, new Vector2(84f, -130f), new Vector2(600f, 36f), "", 18f, Color.white);
        mh.m_messageCenterText = GuiText("CenterMessage", go.transform, Mid, new Vector2(0f, 220f), new Vector2(1000f, 50f), "", 24f, Color.white);
        mh.m_messageCenterText.alignment = TextAlignmentOptions.Center;
    }

    static void BuildMenu(Transform canvas)
    {
        GameObject go = Stretch(GuiNode("Menu", canvas, Mid, Vector2.zero, Vector2.zero));
        Menu menu = go.AddComponent<Menu>();
        menu.m_root = Stretch(GuiNode("MenuRoot", go.transform, Mid, Vector2.zero, Vector2.zero));
        menu.m_root.SetActive(false);
        Transform root = menu.m_root.transform;
        Image blur = Stretch(GuiImage("blur", root, Mid, Vector2.zero, Vector2.zero, null, new Color(0f, 0f, 0f, 0.4f)).gameObject).GetComponent<Image>();
        blur.material = new Material(Shader.Find("Custom/UI/Blur")) { name = "BlurMaterial" };

        menu.m_menuDialog = GuiNode("MenuDialog", root, Mid, new Vector2(-300f, 0f), new Vector2(360f, 420f));
        GuiImage("bkg", menu.m_menuDialog.transform, Mid, Vector2.zero, new Vector2(360f, 420f), "panel_bkg", Shade);
        menu.m_continueButton = MenuButton(menu.m_menuDialog.transform, "Continue", 0, menu.Hide);
        MenuButton(menu.m_menuDialog.transform, "Settings", 1, menu.OnSettings);
        MenuButton(menu.m_menuDialog.transform, "Logout", 2, () => menu.OnDialog(menu.m_logoutDialog));
        MenuButton(menu.m_menuDialog.transform, "Quit", 3, () => menu.OnDialog(menu.m_quitDialog));
        menu.m_quitDialog = Dialog(root, "QuitDialog", "Quit the game?", menu);
        menu.m_logoutDialog = Dialog(root, "LogoutDialog", "Log out?", menu);

        menu.m_gamepadRoot = GuiNode("GamepadRoot", root, Mid, new Vector2(300f, 0f), new Vector2(700f, 520f));
        GuiImage("bkg", menu.m_gamepadRoot.transform, Mid, Vector2.zero, new Vector2(700f, 520f), "panel_bkg", Shade);
        Map(menu.m_gamepadRoot.transform);

        // The Settings screen: the controller tab with the layout and the controller picture.
        GameObject settings = GuiNode("Settings", go.transform, Mid, Vector2.zero, new Vector2(1100f, 760f));
        settings.SetActive(false);
        GamepadSettings gs = settings.AddComponent<GamepadSettings>();
        GuiImage("bkg", settings.transform, Mid, Vector2.zero, new Vector2(1100f, 760f), "panel_bkg", new Color(0f, 0f, 0f, 0.85f));
        Image tab = GuiImage("TabContent", settings.transform, Mid, new Vector2(0f, -30f), new Vector2(1060f, 660f), "panel_interior_bkg_128", new Color(0.45f, 0.35f, 0.25f));
        tab.type = Image.Type.Sliced;
        Vector2 top = new Vector2(0.5f, 1f);
        GuiText("Title", settings.transform, top, new Vector2(0f, -14f), new Vector2(400f, 40f), "Settings", 28f, Ink).alignment = TextAlignmentOptions.Center;
        GuiText("Tab", settings.transform, top, new Vector2(-400f, -60f), new Vector2(200f, 30f), "Gamepad", 20f, Ink);
        GuiText("LayoutLabel", tab.transform, top, new Vector2(-300f, -30f), new Vector2(300f, 30f), "Controller layout", 18f, Ink);
        gs.m_controllerLayoutText = GuiText("LayoutValue", tab.transform, top, new Vector2(100f, -30f), new Vector2(300f, 30f), "", 18f, Color.white);
        Map(GuiNode("Picture", tab.transform, Mid, new Vector2(0f, -40f), new Vector2(700f, 520f)).transform);
        Engine.MakePrefab(settings);
        menu.m_settingsPrefab = settings;
    }

    static Button MenuButton(Transform parent, string label, int row, UnityEngine.Events.UnityAction onClick)
    {
        Button b = GuiButton(label, parent, new Vector2(0.5f, 1f), new Vector2(0f, -40f - row * 80f), new Vector2(300f, 60f), label);
        b.onClick.AddListener(onClick);
        return b;
    }

    static Transform Dialog(Transform root, string name, string question, Menu menu)
    {
        GameObject go = GuiNode(name, root, Mid, Vector2.zero, new Vector2(500f, 240f));
        GuiImage("bkg", go.transform, Mid, Vector2.zero, new Vector2(500f, 240f), "panel_bkg", Shade);
        GuiText("Text", go.transform, new Vector2(0.5f, 1f), new Vector2(0f, -30f), new Vector2(460f, 40f), question, 20f, Color.white)
            .alignment = TextAlignmentOptions.Center;
        Button yes = GuiButton("Yes", go.transform, new Vector2(0f, 0f), new Vector2(40f, 30f), new Vector2(180f, 60f), "Yes");
        yes.onClick.AddListener(menu.Hide);
        Button no = GuiButton("No", go.transform, new Vector2(0f, 0f), new Vector2(280f, 30f), new Vector2(180f, 60f), "No");
        no.onClick.AddListener(() => { go.SetActive(false); menu.m_menuDialog.SetActive(true); });
        go.SetActive(false);
        return go.transform;
    }

    // The controller picture: a label and a glyph per entry, in two columns.
    static void Map(Transform parent)
    {
        GameObject go = Stretch(GuiNode("GamepadMap", parent, Mid, Vector2.zero, Vector2.zero));
        GamepadMap map = go.AddComponent<GamepadMap>();
        string[] fields = { "joyButton0", "joyButton1", "joyButton2", "joyButton3", "joyButton4", "joyButton5", "joyButton6",
            "joyButton7", "joyButton8", "joyButton9", "joyAxis9", "joyAxis10", "joyAxis9And10", "joyAxis1And2",
            "joyAxis4And5", "joyAxis6And7", "joyAxis6Left", "joyAxis6Right", "joyAxis6LeftRight", "joyAxis7Up", "joyAxis7Down" };
        for (int i = 0; i < fields.Length; i++)
        {
            Vector2 at = new Vector2(i < 11 ? 20f : 360f, -20f - (i % 11) * 44f);
            GameObject entry = GuiNode(fields[i], go.transform, new Vector2(0f, 1f), at, new Vector2(320f, 40f));
            var e = new GamepadMap.Entry
            {
                m_button = GuiText("Button", entry.transform, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(90f, 36f), "", 18f, Color.white),
                m_label = GuiText("Label", entry.transform, new Vector2(0f, 0.5f), new Vector2(96f, 0f), new Vector2(224f, 36f), "", 18f, Color.white),
            };
            string physical = null;
            for (int k = 0; k < GamepadMap.Buttons.GetLength(0); k++) if (GamepadMap.Buttons[k, 0] == fields[i]) physical = GamepadMap.Buttons[k, 1];
            if (physical != null) e.m_button.text = ZInput.instance.GetBoundKeyString(physical);
            typeof(GamepadMap).GetField(fields[i]).SetValue(map, e);
        }
    }

    static void BuildChat(Transform canvas)
    {
        GameObject go = Stretch(GuiNode("Chat", canvas, Mid, Vector2.zero, Vector2.zero));
        Chat chat = go.AddComponent<Chat>();
        chat.m_chatWindow = GuiNode("ChatWindow", go.transform, Vector2.zero, new Vector2(40f, 260f), new Vector2(600f, 300f));
        GuiImage("bkg", chat.m_chatWindow.transform, Mid, Vector2.zero, new Vector2(600f, 300f), "chat_bkg", Shade);
        GuiNode("Input", chat.m_chatWindow.transform, new Vector2(0.5f, 0f), new Vector2(0f, 10f), new Vector2(580f, 36f)).AddComponent<GuiInputField>();
        chat.m_chatWindow.SetActive(false);
    }

    // A UI object anchored and pivoted at one point of its parent.
    static GameObject GuiNode(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        GameObject go = InvParts.Node(name, parent, anchor, anchor, size, pos, anchor);
        go.layer = 5;
        return go;
    }

    static GameObject Stretch(GameObject go)
    {
        RectTransform rt = Rt(go);
        rt.anchorMin = rt.anchoredPosition = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        return go;
    }

    static RectTransform Rt(GameObject go) => (RectTransform)go.transform;

    static Image GuiImage(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, string sprite, Color color)
    {
        Image img = InvParts.Img(GuiNode(name, parent, anchor, pos, size), sprite != null ? InvParts.Art(sprite) : null);
        img.color = color;
        return img;
    }

    static TMP_Text GuiText(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, string text, float fontSize, Color color)
    {
        TMP_Text t = InvParts.Text(GuiNode(name, parent, anchor, pos, size), text, fontSize);
        if (s_font == null)
        {
            // The font is an empty TextMeshPro asset that carries only the game font's name and a
            // distance-field material. Unlike the game's font asset it holds no glyphs. It is
            // created once and shared by every text built through GuiText.
            s_font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            s_font.name = "AveriaSansLibre-Bold SDF";
            s_font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "AveriaSansLibre-Bold SDF Material" };
        }
        t.font = s_font;
        t.fontSharedMaterial = s_font.material;
        t.color = color;
        return t;
    }

    // A button with its art, a localized label, the game's pad parts, and a gamepad hint.
    static Button GuiButton(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, string label)
    {
        Image img = GuiImage(name, parent, anchor, pos, size, "button", new Color(0.3f, 0.25f, 0.2f));
        img.type = Image.Type.Sliced;
        GameObject go = img.gameObject;
        TMP_Text text = GuiText("Text", go.transform, Mid, Vector2.zero, size, label, 20f, Color.white);
        text.alignment = TextAlignmentOptions.Center;
        text.gameObject.AddComponent<Localize>().m_text = label;
        Button b = go.AddComponent<Button>();
        go.AddComponent<UIGamePad>().m_hint = GuiImage("gamepad_hint", go.transform, new Vector2(0f, 0.5f), new Vector2(-30f, 0f), new Vector2(24f, 24f), "hint", Color.white).gameObject;
        go.AddComponent<UIInputHint>().m_gamepadHint = go.GetComponent<UIGamePad>().m_hint;
        return b;
    }
}
