/*
 * Runs a one-time controller setup: a small plaque slides onto the HUD once the player is free,
 * and Y opens a window with an animated four-card splash, then a hotbar-style step and a
 * HUD-layout step. Every choice is previewed live by writing config entries; a snapshot taken on
 * opening lets Cancel put them back, while Confirm keeps them and sets the seen flag so the plaque
 * stops appearing. Tick advances the plaque, input and animations by one frame's unscaled time,
 * and LateCheck cancels the window once its context is gone. All state is static, so a single
 * plaque and a single window exist at a time. Alongside this, the class finds and measures the
 * label of the game's controller picture so other texts can be drawn in a matching Body style.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ControllerPro
{
    /// <summary>
    /// Holds no instances: plaque, window, splash animations and body-text styling all share the
    /// static fields below. Builders (BuildPlaque, Build, FillSplash, Fill) create objects once or
    /// rebuild them on each step change. Tick, SplashTick and the splashAnims callbacks then only
    /// move, fade or scale those objects.
    /// </summary>
    internal static class HudPick
    {
        /// <summary>
        /// Seconds the plaque needs to slide fully in or out. AnimMore also uses it as the
        /// cross-fade length at each end of a scene.
        /// </summary>
        private const float SlideTime = 0.25f;
        /// <summary>
        /// How far the plaque starts above its resting place. At plaqueK 0 it sits at y = -PlaqueY
        /// + 20 = -8, and it eases down to -28.
        /// </summary>
        private const float SlideFrom = 20f;
        private const float PlaqueY = 28f;
        private const float PlaqueH = 78f;
        /// <summary>
        /// Size and gap of each pick card. Three cards come to 3 × 280 + 2 × 14 = 868 wide, and
        /// adding Side on both ends gives the 924-wide window that Build asks for.
        /// </summary>
        private const float CardW = 280f;
        private const float CardH = 270f;
        private const float CardGap = 14f;
        private const float Side = 28f;
        /// <summary>
        /// Top offset of the cards container inside the pick window. SplashParts restores it after
        /// the splash has moved the container.
        /// </summary>
        private const float CardsTop = -96f;
        /// <summary>
        /// Size of the small "screen" each card draws its hotbar or HUD sketch into. Bar fits its
        /// hotbar into 240 × 128 of it, and Wire lays its boxes out in these units.
        /// </summary>
        private const float WireW = 256f;
        private const float WireH = 144f;
        private const float NoteH = 36f;
        private const float NoteBottom = 28f;
        private const float NoteGap = 24f;
        private const float SplashTop = -176f;
        private const float SplashGapY = 28f;
        private const float ButtonH = 46f;
        private const float ButtonGap = 26f;
        private const float ButtonBottom = 26f;
        private const float LogoSize = 64f;
        private const float SplashGap = 34f;
        private const float SplashMargin = 36f;
        private const float PillarGap = 14f;
        private const float BoxPad = 28f;
        private const float SplashPic = 256f;
        /// <summary>
        /// Vertical place of the caption under each splash animation, relative to the centre of the
        /// screen area.
        /// </summary>
        private const float LabelY = -102f;
        private const float PillarW = 280f;
        private const float PillarH = 364f;
        /// <summary>
        /// Bag demo slots are 30 units wide and sit 34 apart, which leaves a 4-unit gutter. BagAt
        /// and BagSlotOf build on these.
        /// </summary>
        private const float BagSlot = 30f;
        private const float BagPitch = 34f;
        /// <summary>
        /// Loop length in seconds of the hotbar and inventory demos. Loop turns their time into a
        /// 0–100 percentage, so 1 percent is 0.06 s.
        /// </summary>
        private const float HudSecs = 6f;
        private const float FaceRestAlpha = 1f;

        /// <summary>
        /// True while the pick window is up. Tick reads it to choose between driving the window and
        /// driving the plaque.
        /// </summary>
        public static bool Open;
        /// <summary>
        /// Recomputed in every Tick: true only while the plaque is showing and LT is not held. It
        /// is the condition for Y opening the window from the plaque.
        /// </summary>
        public static bool TakesY;
        /// <summary>
        /// Whether the window was opened from the settings window. This decides the first step, how
        /// far B can go back, what LateCheck requires, and whether Close shows settings again.
        /// </summary>
        private static bool fromSettings;
        /// <summary>
        /// Set by Close and cleared by Tick once A, B and Y are all released. Blocking stays true
        /// until then.
        /// </summary>
        private static bool releaseWait;
        /// <summary>
        /// 0 is the splash, 1 the hotbar choice, 2 the layout choice. Fill and Drive branch on it.
        /// </summary>
        private static int step;
        /// <summary>
        /// Index into Presets/PresetNames/PresetLines for the layout step. bar below indexes the
        /// three Bars arrays.
        /// </summary>
        private static int sel;
        private static int bar;
        private static GameObject plaque;
        private static GameObject root;
        private static RectTransform panel;
        private static RectTransform cards;
        private static TMP_Text title;
        private static TMP_Text stepText;
        private static TMP_Text note;
        private static string lastWhy;
        /// <summary>
        /// Once the plaque has been shown, it reappears as soon as it is free again and skips the
        /// two-second wait.
        /// </summary>
        private static bool shownOnce;
        /// <summary>
        /// Slide progress of the plaque, from 0 (hidden) to 1 (in place). It is eased before use.
        /// </summary>
        private static float plaqueK;
        private static CanvasGroup plaqueFade;
        /// <summary>
        /// The game label whose font, colour and size Body texts copy. While it is null, texts wait
        /// in bodyWaiting.
        /// </summary>
        private static TMP_Text bodyLike;
        /// <summary>
        /// bodyUnits is the label's size in HUD units. bodyNextTry throttles FindBody to one
        /// attempt per second.
        /// </summary>
        private static float bodyUnits, bodyNextTry;
        private static bool bodyMeasured, bodyMissLogged;
        private static TMP_Text plaqueName;
        private static TMP_Text plaquePrompt;
        /// <summary>
        /// Left edge of the plaque's texts: 8 without an icon, 80 with one. PlaqueWidth adds the
        /// text width to it.
        /// </summary>
        private static float plaqueTextX;
        private static RectTransform plaquePanel;
        private static Texture2D icon;
        private static bool iconTried;
        /// <summary>
        /// Boxed values of the Touched entries taken when the window opens. Null means there is
        /// nothing to put back; Confirm and Cancel both clear it.
        /// </summary>
        private static object[] before;
        private static Sprite fadeBand;
        private static Image frameSrc;
        /// <summary>
        /// FindFrame searches only once; a failed search leaves frameSrc null and the cards without
        /// a frame.
        /// </summary>
        private static bool frameLooked;
        /// <summary>
        /// Copy of the inventory slot's selection highlight. It is re-parented onto whichever card
        /// or pillar has focus.
        /// </summary>
        private static GameObject focusFx;
        private static float splashStart;
        private static GameObject logoGo;
        private static GameObject beginBtn;
        private static GameObject noteBand;
        /// <summary>
        /// Title position as the shell placed it, captured once, so the splash can move the title
        /// and the pick steps can put it back.
        /// </summary>
        private static Vector2 titleHome;
        private static bool titleHomeSet;
        /// <summary>
        /// Index of the splash card in focus, 0 to 3. splashCardStart is when it got focus, in
        /// unscaled seconds.
        /// </summary>
        private static int splashCur;
        private static float splashCardStart;
        /// <summary>
        /// Becomes true once the last splash card is reached and stays so until the splash is
        /// rebuilt. Y only starts setup when it is set.
        /// </summary>
        private static bool beginShown;
        private static bool splashRefilled;
        private static GameObject splashDim;
        private static GameObject splashBlur;
        private static GameObject cardWindow;
        private static bool artLogged;
        private static Sprite ring;
        /// <summary>
        /// Target parent and focus state shared by Wire, box and boxPx. Wire sets both before
        /// drawing any box.
        /// </summary>
        private static Transform boxIn;
        private static bool boxLit;
        private static Sprite rounded;

        /// <summary>
        /// Frame in which the window closed, so Blocking also covers the rest of that frame.
        /// </summary>
        private static int closedFrame = -1;
        /// <summary>
        /// When PlaqueWanted last turned true, or -1 while it is false. Tick uses it for the
        /// two-second delay before the first showing.
        /// </summary>
        private static float freeSince = -1f;
        /// <summary>
        /// The three preset arrays run in parallel: config values, display names and one-line
        /// descriptions, all indexed by sel. The Bars arrays below do the same for bar.
        /// </summary>
        private static readonly string[] Presets = new string[] { "Vanilla", "BottomHUD", "ActionRPG" };
        private static readonly string[] PresetNames = new string[] { "Vanilla", "Bottom HUD", "Action RPG" };
        private static readonly string[] PresetLines = new string[] { "The game's own HUD. Hotbar bottom right.", "Health bottom left, hotbar bottom centre, map bottom right.", "Health top left, hotbar bottom left, map bottom right." };
        private static readonly string[] Bars = new string[] { "Cross", "CompactCross", "Row" };
        private static readonly string[] BarNames = new string[] { "Cross", "Compact cross", "Row" };
        private static readonly string[] BarLines = new string[] { "Two crosses: the D-pad, and LT with the face buttons.", "The same two crosses, shorter.", "Two rows of four, side by side." };
        /// <summary>
        /// Texts that asked for the Body look before any game label was found. They are styled and
        /// the list cleared once bodyLike is set.
        /// </summary>
        private static readonly List<TMP_Text> bodyWaiting = new List<TMP_Text>();
        /// <summary>
        /// Drive ignores the frame in which the window opened, so the Y press that opened it does
        /// nothing more.
        /// </summary>
        private static int openedFrame = -1;
        /// <summary>
        /// How much larger the focus highlight is than a slot. Build replaces this default with the
        /// measured difference.
        /// </summary>
        private static Vector2 focusOver = new Vector2(8f, 8f);
        /// <summary>
        /// One callback per splash card, each given its card's elapsed seconds by SplashTick.
        /// FillSplash clears and refills it.
        /// </summary>
        private static readonly List<Action<float>> splashAnims = new List<Action<float>>();
        /// <summary>
        /// Splash cards already visited. A visited card loses its dark veil even after focus moves
        /// on.
        /// </summary>
        private static readonly bool[] splashSeen = new bool[4];
        private static readonly List<RectTransform> pillars = new List<RectTransform>();
        private static readonly List<GameObject> veils = new List<GameObject>();
        private static readonly List<Image> progress = new List<Image>();
        /// <summary>
        /// Frame at which SplashTick rebuilds the splash once, or -1 when no rebuild is pending.
        /// </summary>
        private static int splashRefillAt = -1;
        /// <summary>
        /// windowArt holds the pick panel's own layers, which are hidden during the splash and
        /// copied into its card window. windowDim holds the root's other children, which
        /// SplashParts always turns off.
        /// </summary>
        private static readonly List<GameObject> windowArt = new List<GameObject>();
        private static readonly List<GameObject> windowDim = new List<GameObject>();
        /// <summary>
        /// Equip progress fills yellow while filling and turns blue once equipped.
        /// </summary>
        private static readonly Color EquipYellow = new Color(1f, 0.82f, 0.26f, 0.55f);
        private static readonly Color EquipBlue = new Color(0.3764706f, 0.65882355f, 0.8980392f, 0.76f);
        /// <summary>
        /// Seconds given to each of the five scenes of the last splash card. AnimMore relies on one
        /// entry per scene, and the sum, 13.5 s, is MoreTotal.
        /// </summary>
        private static readonly float[] MoreSecs = new float[] { 2.2f, 1.8f, 3.5f, 2.5f, 3.5f };
        /// <summary>
        /// Items and stack counts for the eight sample slots in the hotbar cards: D-pad side first,
        /// then face side. Only counts above 1 are printed, so the 3 and the 6 show.
        /// </summary>
        private static readonly string[] SampleItems = new string[] { "MaceBronze", "MeadHealthMinor", "AxeBronze", "Torch", "Bow", "CookedMeat", "ShieldWood", "Hammer" };
        private static readonly int[] SampleCounts = new int[] { 0, 3, 0, 0, 0, 6, 0, 0 };
        /// <summary>
        /// Both lists follow the order up, down, left, right. This matches the arm offsets used for
        /// the crosses, so button v labels slot v.
        /// </summary>
        private static readonly string[] PadButtons = new string[] { "JoyDPadUp", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight" };
        private static readonly string[] FaceButtons = new string[] { "JoyButtonY", "JoyButtonA", "JoyButtonX", "JoyButtonB" };
        // The HUD sketches' boxes, told apart by colour: red is the health, yellow the stamina, brown the food,
        // grey the map's frame with its dark fill, pale grey the slots.
        private static readonly Color Red = new Color(0.75f, 0.22f, 0.17f);
        private static readonly Color Stam = new Color(0.95f, 0.76f, 0.2f);
        private static readonly Color Food = new Color(0.54f, 0.42f, 0.23f);
        private static readonly Color MapFill = new Color(0.17f, 0.17f, 0.17f);
        private static readonly Color MapEdge = new Color(0.35f, 0.35f, 0.35f);
        private static readonly Color Slot = new Color(0.85f, 0.85f, 0.85f);

        /// <summary>
        /// True while the window is open, for the rest of the frame it closed in, and until A, B
        /// and Y have been let go after closing.
        /// </summary>
        public static bool Blocking
        {
            get { return Open || Time.frameCount == closedFrame || releaseWait; }
        }

        /// <summary>
        /// Tests each condition in order and stops at the first that fails, naming it in why.
        /// Returns true with why empty only when the player is alive and playing, the HUD is shown,
        /// and no menu, map, bag, trader, text box, chat or window is open. A missing seen setting
        /// counts as done.
        /// </summary>
        private static bool PlaqueWanted(out string why)
        {
            why = "";
            if (Plugin.HudPickSeen == null || Plugin.HudPickSeen.Value) { why = "done"; return false; }
            if (!Plugin.Enabled.Value || !ZInput.IsGamepadActive()) { why = "not on the controller"; return false; }
            Player player = Player.m_localPlayer;
            if (player == null) { why = "no player"; return false; }
            if (player.IsDead()) { why = "dead"; return false; }
            if (player.InIntro()) { why = "landing"; return false; }
            if (Hud.instance == null || Hud.IsUserHidden()) { why = "HUD hidden"; return false; }
            if (Hud.instance.m_rootObject == null || !Hud.instance.m_rootObject.activeInHierarchy) { why = "HUD switched off"; return false; }
            if (InventoryGui.IsVisible()) { why = "bag"; return false; }
            if (Menu.IsVisible()) { why = "menu"; return false; }
            if (Minimap.IsOpen()) { why = "map"; return false; }
            if (ModSettings.Open || Open) { why = "a window"; return false; }
            if (TextInput.IsVisible() || StoreGui.IsVisible()) { why = "text input or trader"; return false; }
            if (Chat.instance != null && Chat.instance.HasFocus()) { why = "chat"; return false; }
            return true;
        }

        /// <summary>
        /// Clears releaseWait first, so the release of all three buttons ends Blocking in the same
        /// frame. Then it tries to find and measure the body label. While the window is open it
        /// drives input and the splash and keeps the plaque hidden; otherwise it eases the plaque
        /// in or out and lets Y open the window.
        /// </summary>
        public static void Tick()
        {
            if (releaseWait && !Core.RawHeld("JoyButtonA") && !Core.RawHeld("JoyButtonB") && !Core.RawHeld("JoyButtonY"))
                releaseWait = false;
            BodyRetry();
            MeasureBody();
            if (Open)
            {
                Drive();
                TakesY = false;
                plaqueK = 0f;
                Slide();
                // Drive may have confirmed or cancelled, which closes the window, so the splash is
                // only ticked if it is still open.
                if (Open) SplashTick();
                return;
            }
            string why;
            bool free = PlaqueWanted(out why);
            // Logs only when the reason changes, and only until setup is done, so the log is not
            // written every frame.
            if (why != lastWhy)
            {
                lastWhy = why;
                if (Plugin.HudPickSeen != null && !Plugin.HudPickSeen.Value)
                    Plugin.Log.LogInfo("HUD pick: plaque " + (free ? "free to show" : "held back: " + why));
            }
            if (!free) freeSince = -1f;
            else if (freeSince < 0f) freeSince = Time.unscaledTime;
            // The first showing needs two seconds of unbroken freedom. With freeSince at 10.0 the
            // plaque stays hidden at 11.5 and appears at 12.0. After that, shownOnce lets it
            // appear at once.
            bool show = free && (shownOnce || Time.unscaledTime - freeSince >= 2f);
            if (show) shownOnce = true;
            if (show && plaque == null) BuildPlaque();
            // Moves plaqueK by frame time / 0.25 s, so a full slide takes a quarter second: at 60
            // fps that is about 0.067 per frame, or 15 frames.
            plaqueK = Mathf.MoveTowards(plaqueK, show ? 1f : 0f, Time.unscaledDeltaTime / SlideTime);
            Slide();
            // While LT is held, TakesY is false and Y does not open the window from the plaque.
            TakesY = show && !Core.RawHeld("JoyLTrigger");
            // Opening from the plaque starts at the splash, step 0.
            if (TakesY && Core.RawDown("JoyButtonY") && InventoryGui.instance != null) Show(false);
        }

        /// <summary>
        /// Applies plaqueK to the plaque with a smoothstep: it switches the object off below 0.001,
        /// fades it and slides it down by SlideFrom. At plaqueK 0.5, k is 0.5, alpha 0.5 and y -18.
        /// The width is re-measured each time, and the panel is resized only when it is off by more
        /// than half a unit.
        /// </summary>
        private static void Slide()
        {
            if (plaque == null) return;
            bool visible = plaqueK > 0.001f;
            if (plaque.activeSelf != visible) plaque.SetActive(visible);
            if (!visible) return;
            float k = plaqueK * plaqueK * (3f - 2f * plaqueK);
            if (plaqueFade != null) plaqueFade.alpha = k;
            float width = PlaqueWidth();
            if (plaquePanel != null && Mathf.Abs(plaquePanel.sizeDelta.x - width) > 0.5f)
            {
                plaquePanel.sizeDelta = new Vector2(width, PlaqueH);
                ((RectTransform)plaque.transform).sizeDelta = plaquePanel.sizeDelta;
            }
            ((RectTransform)plaque.transform).anchoredPosition = new Vector2(0f, -PlaqueY + SlideFrom * (1f - k));
        }

        /// <summary>
        /// Gives x the game label's look at once if the label is known or can be found now.
        /// Otherwise it queues x once, to be styled when FindBody or MeasureBody sets bodyLike.
        /// </summary>
        public static void BodyLook(TMP_Text x)
        {
            if (x == null) return;
            if (bodyLike == null) FindBody();
            if (bodyLike == null) { if (!bodyWaiting.Contains(x)) bodyWaiting.Add(x); return; }
            BodyOn(x);
        }

        /// <summary>
        /// Only searches while someone is waiting. FindBody itself throttles to once per second.
        /// </summary>
        public static void BodyRetry()
        {
            if (bodyLike == null && bodyWaiting.Count > 0) FindBody();
        }

        /// <summary>
        /// Prefers the saved measured size once it exceeds 0.05, otherwise the size found by
        /// FindBody, then turns HUD units into pixels with the current HUD scale.
        /// </summary>
        public static float BodyPx() { float v = Plugin.BodySeen != null && Plugin.BodySeen.Value > 0.05f ? Plugin.BodySeen.Value : bodyUnits; return v * TextStyle.HudScale(); }

        /// <summary>
        /// Measures the controller picture's first label while the pause menu's gamepad page is on
        /// screen, once per showing: leaving the page clears bodyMeasured. On-screen size is
        /// fontSize × |lossy Y scale|, so 20 at 0.75 gives 15 px; with a HUD scale of 1.5 that is
        /// 10 units. The result is saved when it differs from the stored value by more than 0.05.
        /// </summary>
        private static void MeasureBody()
        {
            Menu m = Menu.instance;
            GameObject gamepadRoot = m != null ? m.m_gamepadRoot : null;
            if (gamepadRoot == null || !Menu.IsVisible() || !gamepadRoot.activeInHierarchy) { bodyMeasured = false; return; }
            if (bodyMeasured) return;
            System.Type gamepadMap = AccessTools.TypeByName("Valheim.SettingsGui.GamepadMap") ?? AccessTools.TypeByName("GamepadMap");
            TMP_Text body = gamepadMap != null ? MapLabel(gamepadRoot.GetComponentInChildren(gamepadMap, false), gamepadMap) : null;
            if (body == null || !body.gameObject.activeInHierarchy) return;
            float px = body.fontSize * Mathf.Abs(body.transform.lossyScale.y);
            // Below 4 px the label is treated as not yet laid out, and the next frame tries again.
            if (px < 4f) return;
            bodyMeasured = true;
            // A label whose scene is not valid belongs to a prefab rather than the live menu, so
            // the live one found here replaces it.
            if (bodyLike == null || !bodyLike.gameObject.scene.IsValid())
            {
                bodyLike = body;
                foreach (TMP_Text x in bodyWaiting) if (x != null) BodyOn(x);
                bodyWaiting.Clear();
            }
            float hudScale = TextStyle.HudScale(), units = hudScale > 0.0001f ? px / hudScale : 0f;
            if (units > 0f && Mathf.Abs(Plugin.BodySeen.Value - units) > 0.05f)
            {
                Plugin.BodySeen.Value = units;
                Plugin.Log.LogInfo("Text styles: the controller picture's labels are " + units.ToString("0.00") + " HUD units, " + px.ToString("0.0") + " px on screen ('" + body.text + "', " + body.fontSize + "); Body drawn at that size");
            }
        }

        /// <summary>
        /// Copies font, material, style, colour and spacing from bodyLike, which must be set. It
        /// switches off auto-sizing and hands sizing to a BodySize component, added only if x lacks
        /// one.
        /// </summary>
        private static void BodyOn(TMP_Text x)
        {
            x.font = bodyLike.font;
            x.fontSharedMaterial = bodyLike.fontSharedMaterial;
            x.fontStyle = bodyLike.fontStyle;
            x.color = bodyLike.color;
            x.characterSpacing = bodyLike.characterSpacing;
            x.enableAutoSizing = false;
            BodySize fit = x.GetComponent<BodySize>();
            if (fit == null) fit = x.gameObject.AddComponent<BodySize>();
            fit.Fit();
        }

        /// <summary>
        /// Reads the field joyButton0 from the map component by reflection, then the Label property
        /// of that value. It returns null if the component, field, property or a TMP_Text value is
        /// missing.
        /// </summary>
        private static TMP_Text MapLabel(Component map, System.Type mapType)
        {
            FieldInfo first = AccessTools.Field(mapType, "joyButton0");
            object part = first != null && map != null ? first.GetValue(map) : null;
            PropertyInfo label = part != null ? AccessTools.Property(part.GetType(), "Label") : null;
            return label != null ? label.GetValue(part, null) as TMP_Text : null;
        }

        /// <summary>
        /// Looks in three places, stopping at the first hit: the pause menu's gamepad page, the
        /// settings prefab, then any loaded controller-picture object. It runs at most once per
        /// second. A missing label logs once and retries, and any exception clears bodyLike so the
        /// next second retries too.
        /// </summary>
        private static void FindBody()
        {
            if (Time.unscaledTime < bodyNextTry) return;
            bodyNextTry = Time.unscaledTime + 1f;
            string where = "";
            try
            {
            System.Type map = AccessTools.TypeByName("Valheim.SettingsGui.GamepadMap") ?? AccessTools.TypeByName("GamepadMap");
            Menu m = Menu.instance;
            GameObject gamepadRoot = m != null ? m.m_gamepadRoot : null;
            if (map != null && gamepadRoot != null)
            {
                bodyLike = MapLabel(gamepadRoot.GetComponentInChildren(map, true), map);
                where = "the pause menu";
            }
            if (bodyLike == null && map != null && m != null && m.m_settingsPrefab != null)
            {
                bodyLike = MapLabel(m.m_settingsPrefab.GetComponentInChildren(map, true), map);
                where = "the Settings screen";
            }
            if (bodyLike == null && map != null)
            {
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(map))
                {
                    bodyLike = MapLabel(o as Component, map);
                    if (bodyLike != null) { where = "a loaded controller picture"; break; }
                }
            }
            if (bodyLike == null)
            {
                if (!bodyMissLogged) { bodyMissLogged = true; Plugin.Log.LogInfo("Body text: the controller picture's labels are not loaded yet; trying again each second"); }
                return;
            }
            // A label with no usable scale, or one on a prefab outside any scene, takes the HUD
            // scale as its scale, so bodyUnits equals fontSize. A live label at fontSize 18 with
            // scale 1.2 and HUD scale 1.2 also gives 18.
            float k = Mathf.Abs(bodyLike.transform.lossyScale.y);
            if (k < 0.0001f || !bodyLike.gameObject.scene.IsValid()) k = TextStyle.HudScale();
            float hudScale = TextStyle.HudScale();
            bodyUnits = hudScale > 0.0001f ? bodyLike.fontSize * k / hudScale : bodyLike.fontSize;
            Plugin.Log.LogInfo("Body text: from " + where + ", '" + bodyLike.text + "' " + (bodyLike.font != null ? bodyLike.font.name : "-") + " " + bodyLike.fontSize + " (" + bodyUnits.ToString("0.00") + " HUD units) " + bodyLike.color + " " + bodyLike.fontStyle + "; " + bodyWaiting.Count + " waiting texts styled");
            foreach (TMP_Text x in bodyWaiting) if (x != null) BodyOn(x);
            bodyWaiting.Clear();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Body text: " + e.Message); bodyLike = null; }
        }

        /// <summary>
        /// Wraps the button's glyph in a size tag. Invariant culture keeps the number in a form
        /// like 1.5 even where the system culture writes decimals with a comma.
        /// </summary>
        private static string HintGlyph(string button)
        {
            return "<size=" + Plugin.GlyphSize.Value.ToString(CultureInfo.InvariantCulture) + ">" + Hints.Glyph(button) + "</size>";
        }

        /// <summary>
        /// Builds the plaque once from the shared shell, under the HUD root so it hides with the
        /// HUD. It hides every shell child but the inner panel, and drops layers wholly covered by
        /// a later opaque one. It then lays out an optional 62-unit icon followed by the name and
        /// the Y prompt. The width is set after the texts exist, and the plaque is left inactive
        /// for Slide to show.
        /// </summary>
        private static void BuildPlaque()
        {
            Hud hud = Hud.instance;
            InventoryGui gui = InventoryGui.instance;
            if (hud == null || hud.m_rootObject == null || gui == null) return;
            RectTransform inner;
            TMP_Text shellTitle;
            plaque = Favorites.Shell(gui, "ControllerPro_HudPickPlaque", new Vector2(420f, PlaqueH), "", out inner, out shellTitle);
            plaqueFade = plaque.AddComponent<CanvasGroup>();
            // The plaque takes no raycasts or focus, so it never catches pointer or navigation
            // input.
            plaqueFade.blocksRaycasts = false;
            plaqueFade.interactable = false;
            plaque.transform.SetParent(hud.m_rootObject.transform, false);
            foreach (Transform child in plaque.transform)
                if (child != inner) child.gameObject.SetActive(false);
            HideCovered(inner, shellTitle);
            Image back = plaque.GetComponent<Image>();
            if (back != null) back.enabled = false;
            if (shellTitle != null) shellTitle.gameObject.SetActive(false);
            RectTransform plaqueRt = (RectTransform)plaque.transform;
            // Anchored and pivoted at top centre, so y -PlaqueY hangs it below the top edge of the
            // HUD.
            plaqueRt.anchorMin = plaqueRt.anchorMax = plaqueRt.pivot = new Vector2(0.5f, 1f);
            plaqueRt.sizeDelta = inner.sizeDelta;
            plaqueRt.anchoredPosition = new Vector2(0f, -PlaqueY);
            inner.anchorMin = inner.anchorMax = inner.pivot = new Vector2(0.5f, 0.5f);
            inner.anchoredPosition = Vector2.zero;
            plaque.SetActive(true);
            TMP_Text like = gui.m_weight != null ? gui.m_weight : gui.m_containerName;
            Vector2 left = new Vector2(0f, 0.5f);
            Texture2D pic = Icon();
            float textX = 8f;
            if (pic != null)
            {
                GameObject iconGo = Hints.New("icon", inner);
                RawImage raw = iconGo.AddComponent<RawImage>();
                raw.texture = pic;
                raw.raycastTarget = false;
                Hints.Place(iconGo, left, left, left, new Vector2(textX, 0f), new Vector2(62f, 62f));
                // The icon takes 62 units plus a 10-unit gap, so the texts start at 80.
                textX += 72f;
            }
            TMP_Text name = Hints.Text(Hints.New("name", inner), like, 18f, Color.white, TextAlignmentOptions.BottomLeft);
            Hints.Place(name.gameObject, left, left, left, new Vector2(textX, 15f), new Vector2(320f, 24f));
            name.text = "Controller Support Plus";
            TextStyle.Apply(name, TextStyle.Kind.Header);
            TMP_Text prompt = Hints.Text(Hints.New("prompt", inner), like, 18f, Color.white, TextAlignmentOptions.TopLeft);
            Hints.Place(prompt.gameObject, left, left, left, new Vector2(textX, -15f), new Vector2(320f, 26f));
            TextStyle.Apply(prompt, TextStyle.Kind.Body);
            prompt.text = HintGlyph("JoyButtonY") + "  Begin Setup";
            plaqueName = name;
            plaquePrompt = prompt;
            plaqueTextX = textX;
            plaquePanel = inner;
            float width = PlaqueWidth();
            inner.sizeDelta = new Vector2(width, PlaqueH);
            plaqueRt.sizeDelta = inner.sizeDelta;
            plaque.SetActive(false);
            Plugin.Log.LogInfo("HUD pick: plaque built, " + width + " wide, picture " + (pic != null ? "loaded" : "not found"));
        }

        /// <summary>
        /// Text start plus the wider of name and prompt plus 14 of padding: with the icon and a
        /// 200-wide prompt, 80 + 200 + 14 = 294. Returns 0 until both texts exist.
        /// </summary>
        private static float PlaqueWidth()
        {
            if (plaqueName == null || plaquePrompt == null) return 0f;
            return plaqueTextX + Mathf.Max(plaqueName.GetPreferredValues(plaqueName.text).x, plaquePrompt.GetPreferredValues(plaquePrompt.text).x) + 14f;
        }

        /// <summary>
        /// Hides each active image layer that a later sibling, drawn above it, covers completely.
        /// Covering means at least as large with the same anchors; opaque means alpha above 0.99
        /// and, for sliced images, a filled centre. Only anchors and sizes are compared, not
        /// positions.
        /// </summary>
        private static void HideCovered(RectTransform parent, TMP_Text skip)
        {
            List<Image> layers = new List<Image>();
            foreach (Transform child in parent)
            {
                if (skip != null && child == skip.transform) continue;
                Image img = child.GetComponent<Image>();
                if (img != null && child.gameObject.activeSelf) layers.Add(img);
            }
            for (int i = 0; i < layers.Count; i++)
            {
                for (int j = i + 1; j < layers.Count; j++)
                {
                    Image over = layers[j];
                    RectTransform under = layers[i].rectTransform;
                    RectTransform top = over.rectTransform;
                    bool opaque = over.color.a > 0.99f && (over.type != Image.Type.Sliced || over.fillCenter);
                    bool covers = top.anchorMin == under.anchorMin && top.anchorMax == under.anchorMax && top.sizeDelta.x >= under.sizeDelta.x && top.sizeDelta.y >= under.sizeDelta.y;
                    if (opaque && covers)
                    {
                        layers[i].gameObject.SetActive(false);
                        Plugin.Log.LogInfo("HUD pick: plaque layer '" + layers[i].name + "' is covered by '" + over.name + "': left out");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Tries to load only once and caches the result, null included. It reads the embedded
        /// resource first, looping because a single Read may return fewer bytes, and falls back to
        /// icon.png beside the plugin's assembly. LoadImage resizes the 2×2 placeholder to the
        /// PNG's size; a failed decode or any exception leaves null.
        /// </summary>
        public static Texture2D Icon()
        {
            if (iconTried) return icon;
            iconTried = true;
            try
            {
                byte[] data = null;
                using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("ControllerPro.icon.png"))
                {
                    if (stream != null)
                    {
                        data = new byte[stream.Length];
                        int read = 0;
                        while (read < data.Length)
                        {
                            int n = stream.Read(data, read, data.Length - read);
                            if (n <= 0) break;
                            read += n;
                        }
                    }
                }
                if (data == null)
                {
                    string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "icon.png");
                    if (!File.Exists(path)) return null;
                    data = File.ReadAllBytes(path);
                }
                icon = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!ImageConversion.LoadImage(icon, data)) icon = null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("HUD pick: picture not loaded: " + e.Message);
                icon = null;
            }
            return icon;
        }

        /// <summary>
        /// Opening from settings starts at the hotbar step and skips the splash.
        /// </summary>
        public static void OpenFromSettings()
        {
            Show(true);
        }

        /// <summary>
        /// Builds the window on first use and moves it next to the HUD root under the same parent,
        /// stretched over it. It snapshots the touched settings before anything is previewed. An
        /// unknown saved style or preset gives IndexOf -1, which clamps to the first entry. The
        /// panel is centred in screen pixels and filled for the starting step.
        /// </summary>
        private static void Show(bool settings)
        {
            InventoryGui gui = InventoryGui.instance;
            Hud hud = Hud.instance;
            if (gui == null || hud == null || hud.m_rootObject == null) return;
            if (root == null) Build(gui);
            if (root == null) return;
            Transform parent = hud.m_rootObject.transform.parent;
            if (root.transform.parent != parent)
            {
                root.transform.SetParent(parent, false);
                RectTransform rootRt = (RectTransform)root.transform;
                rootRt.anchorMin = Vector2.zero;
                rootRt.anchorMax = Vector2.one;
                rootRt.pivot = new Vector2(0.5f, 0.5f);
                rootRt.anchoredPosition = Vector2.zero;
                rootRt.sizeDelta = Vector2.zero;
            }
            fromSettings = settings;
            if (settings) ModSettings.HideForPick(true);
            Snapshot();
            Open = true;
            step = settings ? 1 : 0;
            openedFrame = Time.frameCount;
            bar = Math.Max(0, Array.IndexOf(Bars, Plugin.HotbarStyle.Value));
            sel = Math.Max(0, Array.IndexOf(Presets, Plugin.HudPreset.Value));
            root.SetActive(true);
            // Last sibling, so it draws above everything else under that parent.
            root.transform.SetAsLastSibling();
            panel.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, panel.position.z);
            Fill();
            Plugin.Log.LogInfo("HUD pick: opened" + (settings ? " from the Settings window" : " from the plaque"));
        }

        /// <summary>
        /// The settings the window may change, in a fixed order. Snapshot, Revert and Preview rely
        /// on index 0 being the preset and index 1 the hotbar style.
        /// </summary>
        private static ConfigEntryBase[] Touched()
        {
            return new ConfigEntryBase[] { Plugin.HudPreset, Plugin.HotbarStyle, Plugin.ResourceStyle, Plugin.BottomBarSide, Plugin.RpgMap, Plugin.ShowMinimap, Plugin.BuffStyle, Plugin.BuffPos, Plugin.FeedStyle, Plugin.EquipProgress };
        }

        private static void Snapshot()
        {
            ConfigEntryBase[] entries = Touched();
            before = new object[entries.Length];
            for (int i = 0; i < entries.Length; i++)
                before[i] = entries[i] != null ? entries[i].BoxedValue : null;
        }

        /// <summary>
        /// Writes back only the entries whose value differs from the snapshot. It does nothing when
        /// before is null, as it is after Confirm or Cancel.
        /// </summary>
        private static void Revert()
        {
            if (before == null) return;
            ConfigEntryBase[] entries = Touched();
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i] != null && !object.Equals(entries[i].BoxedValue, before[i]))
                    entries[i].BoxedValue = before[i];
            }
            for (int i = 1; i < entries.Length; i++)
            {
                if (entries[i] != null && !object.Equals(entries[i].BoxedValue, before[i]))
                    entries[i].BoxedValue = before[i];
            }
        }

        /// <summary>
        /// Decides what the HUD shows for the current step. Step 2 shows the chosen preset and any
        /// other step the saved one; step 0 shows the saved hotbar and steps 1 and 2 the chosen
        /// bar. At step 1 with bar 2, HotbarStyle becomes Row while the preset stays as saved. Each
        /// entry is written only when it differs.
        /// </summary>
        private static void Preview()
        {
            string preset = step == 2 ? Presets[sel] : before != null ? (string)before[0] : Plugin.HudPreset.Value;
            string hot = step == 0 && before != null ? (string)before[1] : Bars[bar];
            if (Plugin.HudPreset.Value != preset) Plugin.HudPreset.Value = preset;
            if (Plugin.HotbarStyle.Value != hot) Plugin.HotbarStyle.Value = hot;
        }

        /// <summary>
        /// closedFrame and releaseWait are set only if the window was actually open, so closing an
        /// already closed window leaves Blocking alone. The settings window is shown again only
        /// when the pick hid it.
        /// </summary>
        private static void Close()
        {
            if (Open)
            {
                closedFrame = Time.frameCount;
                releaseWait = true;
            }
            Open = false;
            if (root != null) root.SetActive(false);
            if (fromSettings) ModSettings.HideForPick(false);
            fromSettings = false;
        }

        private static void Cancel()
        {
            Revert();
            before = null;
            Plugin.Log.LogInfo("HUD pick: left without confirming, the HUD put back as it was");
            Close();
        }

        /// <summary>
        /// Keeps the window only while the mod is on, the gamepad is active and a player exists.
        /// From settings the settings window must still be open; from the plaque neither the menu
        /// nor the bag may be visible. Otherwise it cancels, reverting the preview.
        /// </summary>
        public static void LateCheck()
        {
            if (!Open) return;
            bool stay = Plugin.Enabled.Value && ZInput.IsGamepadActive() && Player.m_localPlayer != null && (fromSettings ? ModSettings.Open : !Menu.IsVisible() && !InventoryGui.IsVisible());
            if (!stay) Cancel();
        }

        /// <summary>
        /// Reads presses for this frame. Left and right come from the D-pad or left stick, A moves
        /// on and B moves back. On the splash, Y starts setup only after the last card has been
        /// reached, A steps through the cards, and B cancels. On the choice steps, left and right
        /// cycle three options with wrap-around, A advances and confirms on step 2, and B steps
        /// back no further than the step the window opened at, then cancels.
        /// </summary>
        private static void Drive()
        {
            if (Time.frameCount == openedFrame) return;
            int dir = Core.RawDown("JoyDPadLeft") || Core.RawDown("JoyLStickLeft") ? -1 : Core.RawDown("JoyDPadRight") || Core.RawDown("JoyLStickRight") ? 1 : 0;
            bool ok = Core.RawDown("JoyButtonA");
            bool back = Core.RawDown("JoyButtonB");
            if (step == 0)
            {
                if (Core.RawDown("JoyButtonY") && beginShown)
                {
                    step = 1;
                    Preview();
                    Fill();
                    return;
                }
                if (dir != 0) { SplashGo(splashCur + dir); return; }
                if (ok && splashCur < 3) { SplashGo(splashCur + 1); return; }
                if (back) Cancel();
                return;
            }
            if (dir != 0)
            {
                // Adding 3 before the modulo keeps the index non-negative: from 0 going left, (0 -
                // 1 + 3) % 3 is 2.
                if (step == 1) bar = (bar + dir + 3) % 3;
                else sel = (sel + dir + 3) % 3;
                Preview();
                Fill();
                return;
            }
            if (ok && step < 2)
            {
                step++;
                Preview();
                Fill();
                return;
            }
            if (ok) { Confirm(); return; }
            // From settings the lowest step is 1, so B there cancels instead of showing the
            // splash.
            if (back && step > (fromSettings ? 1 : 0))
            {
                step--;
                Preview();
                Fill();
                return;
            }
            if (back) Cancel();
        }

        /// <summary>
        /// Writes the final choice, drops the snapshot so nothing can revert it, and sets the seen
        /// flag, after which PlaqueWanted always answers done. The plaque is also hidden at once
        /// rather than sliding out.
        /// </summary>
        private static void Confirm()
        {
            Preview();
            before = null;
            Plugin.HudPickSeen.Value = true;
            Plugin.Log.LogInfo("HUD pick: " + Presets[sel] + " with the " + Bars[bar] + " hotbar");
            Close();
            plaqueK = 0f;
            Slide();
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Controller setup applied", 0, null, false);
        }

        /// <summary>
        /// Creates the window once from the shared shell: it notes the shell's panel layers and
        /// root siblings for SplashParts and WindowArt, adds a full-screen dim behind everything,
        /// the step line, an empty cards container and the bottom note band. It clones the bag
        /// slot's selection highlight for card focus, measuring how much it overhangs a slot. It
        /// then looks for a card frame and builds the splash logo and button, leaving the root
        /// inactive.
        /// </summary>
        private static void Build(InventoryGui gui)
        {
            TMP_Text shellTitle;
            root = Favorites.Shell(gui, "ControllerPro_HudPick", new Vector2(924f, PickH), "Choose your HUD layout", out panel, out shellTitle);
            title = shellTitle;
            windowArt.Clear();
            windowDim.Clear();
            foreach (Transform child in panel)
                if (shellTitle == null || child != shellTitle.transform) windowArt.Add(child.gameObject);
            foreach (Transform child in root.transform)
                if (child != panel) windowDim.Add(child.gameObject);
            splashDim = Hints.New("splashDim", root.transform);
            Hints.Img(splashDim, null, new Color(0f, 0f, 0f, 0.75f));
            Hints.Place(splashDim, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            splashDim.transform.SetAsFirstSibling();
            splashDim.SetActive(false);
            splashBlur = null;
            root.SetActive(true);
            TMP_Text like = gui.m_weight != null ? gui.m_weight : gui.m_containerName;
            Vector2 top = new Vector2(0.5f, 1f);
            stepText = Hints.Text(Hints.New("step", panel), like, 16f, ModSettings.Grey(), TextAlignmentOptions.Center);
            Hints.Place(stepText.gameObject, top, top, top, new Vector2(0f, -50f), new Vector2(600f, 22f));
            // Zero width with a top-centre anchor: the cards and pillars are placed around its
            // centre line.
            cards = Hints.Place(Hints.New("cards", panel), top, top, top, new Vector2(0f, CardsTop), new Vector2(0f, CardH));
            Image band = Hints.Img(Hints.New("noteBand", panel), FadeBand(), new Color(0f, 0f, 0f, 0.55f));
            Hints.Place(band.gameObject, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, NoteBottom), new Vector2(-24f, NoteH));
            noteBand = band.gameObject;
            note = Hints.Text(Hints.New("note", band.transform), like, 16f, ModSettings.Grey(), TextAlignmentOptions.Center);
            Hints.Place(note.gameObject, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            note.text = "You can change this any time in Controller Support Plus Settings.";
            TextStyle.Apply(stepText, TextStyle.Kind.Hint);
            TextStyle.Apply(note, TextStyle.Kind.Hint);
            GameObject slotPrefab = gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
            InventoryElement element = slotPrefab != null ? slotPrefab.GetComponent<InventoryElement>() : null;
            RectTransform slotRt = slotPrefab != null ? slotPrefab.transform as RectTransform : null;
            if (element != null && element.m_selected != null)
            {
                focusFx = UnityEngine.Object.Instantiate(element.m_selected, panel, false);
                focusFx.name = "cp_cardFocus";
                focusFx.SetActive(false);
                foreach (Graphic g in focusFx.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
                RectTransform selectedRt = element.m_selected.transform as RectTransform;
                if (selectedRt != null && slotRt != null && slotRt.rect.width > 1f)
                    focusOver = new Vector2(selectedRt.rect.width - slotRt.rect.width, selectedRt.rect.height - slotRt.rect.height);
                Plugin.Log.LogInfo("HUD pick: the bag slot's focus frame for the cards (" + focusOver + " larger than the slot)");
            }
            else
            {
                Plugin.Log.LogWarning("HUD pick: the bag slot's focus frame was not found");
            }
            FindFrame();
            BuildSplashExtras(gui);
            root.SetActive(false);
        }

        /// <summary>
        /// Builds and caches a 256 × 4 white strip whose alpha rises from 0 at both ends to full 64
        /// pixels in, smoothed. At x = 32 the linear value 0.5 stays 0.5 after smoothing, giving
        /// alpha 128.
        /// </summary>
        private static Sprite FadeBand()
        {
            if (fadeBand != null) return fadeBand;
            Texture2D tex = new Texture2D(256, 4, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[1024];
            for (int x = 0; x < 256; x++)
            {
                float k = Mathf.Clamp01(Mathf.Min(x, 255 - x) / 64f);
                k = k * k * (3f - 2f * k);
                for (int y = 0; y < 4; y++)
                    pixels[y * 256 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(k * 255f));
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            fadeBand = Sprite.Create(tex, new Rect(0f, 0f, 256f, 4f), new Vector2(0.5f, 0.5f), 100f);
            return fadeBand;
        }

        /// <summary>
        /// Searches the settings prefab once. A layer named TabContent, or one whose sprite name
        /// contains panel_interior, wins outright. Otherwise sliced images with borders and at
        /// least 200 × 100 are scored: gold colour 4, hollow 2, a frame-like name 1. Only gold and
        /// hollow ones can win, and the first wins a tie. A gold image named frame with a filled
        /// centre still counts as hollow and scores 7.
        /// </summary>
        private static void FindFrame()
        {
            if (frameLooked) return;
            frameLooked = true;
            try
            {
                Menu menu = Menu.instance;
                GameObject settings = menu != null ? menu.m_settingsPrefab : null;
                if (settings == null)
                {
                    Plugin.Log.LogWarning("HUD pick: the Settings screen is not loaded, no frame for the cards");
                    return;
                }
                foreach (Image img in settings.GetComponentsInChildren<Image>(true))
                {
                    if (img.sprite != null && (img.name == "TabContent" || img.sprite.name.Contains("panel_interior")))
                    {
                        frameSrc = img;
                        break;
                    }
                }
                if (frameSrc != null)
                {
                    Plugin.Log.LogInfo("HUD pick: card frame from the Settings screen's group panel '" + frameSrc.name + "' (" + frameSrc.sprite.name + ", " + frameSrc.type + ", border " + frameSrc.sprite.border + ")");
                    return;
                }
                string seen = "";
                int best = 0;
                int listed = 0;
                foreach (Image candidate in settings.GetComponentsInChildren<Image>(true))
                {
                    if (candidate.sprite == null || candidate.type != Image.Type.Sliced) continue;
                    if (candidate.sprite.border.sqrMagnitude <= 0f) continue;
                    Rect r = candidate.rectTransform.rect;
                    if (r.width < 200f || r.height < 100f) continue;
                    Color col = candidate.color;
                    bool gold = col.r > 0.6f && col.g > 0.35f && col.g < 0.9f && col.b < 0.45f && col.a > 0.3f;
                    string words = (candidate.name + " " + candidate.sprite.name).ToLowerInvariant();
                    bool named = words.Contains("frame") || words.Contains("border") || words.Contains("outline");
                    bool hollow = !candidate.fillCenter || named;
                    int score = (gold ? 4 : 0) + (hollow ? 2 : 0) + (named ? 1 : 0);
                    // Only the first 30 candidates go into the log line, to keep it bounded.
                    // Scoring still sees every one.
                    if (listed < 30)
                    {
                        listed++;
                        seen = seen + " | " + candidate.name + " (" + candidate.sprite.name + ", " + (int)r.width + "x" + (int)r.height + ", " + col + ", centre " + (candidate.fillCenter ? "filled" : "empty") + ", score " + score + ")";
                    }
                    if (gold && hollow && score > best)
                    {
                        best = score;
                        frameSrc = candidate;
                    }
                }
                Plugin.Log.LogInfo("HUD pick: Settings screen frame candidates:" + seen);
                Plugin.Log.LogInfo("HUD pick: card frame " + (frameSrc != null ? "copied from '" + frameSrc.name + "' (" + frameSrc.sprite.name + ")" : "not found: the cards have none (see the candidates above)"));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("HUD pick: frame: " + e.Message);
                frameSrc = null;
            }
        }

        /// <summary>
        /// Lets other windows give a card the same frame, searching for it first if needed.
        /// </summary>
        public static void FrameOn(Transform t)
        {
            FindFrame();
            CardFrame(t);
        }

        /// <summary>
        /// Stretches a copy of the found frame sprite, with its type, material, pixel scale and
        /// centre fill, over the whole card. Without a frame it adds nothing.
        /// </summary>
        private static void CardFrame(Transform card)
        {
            if (frameSrc == null) return;
            Image frame = Hints.Img(Hints.New("frame", card), frameSrc.sprite, frameSrc.color);
            frame.type = frameSrc.type;
            frame.material = frameSrc.material;
            frame.pixelsPerUnitMultiplier = frameSrc.pixelsPerUnitMultiplier;
            frame.fillCenter = frameSrc.fillCenter;
            Hints.Place(frame.gameObject, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        }

        /// <summary>
        /// Rebuilds the cards for the current step. The focus highlight is first moved back to the
        /// panel so destroying the old cards does not take it with them. Step 0 hands over to the
        /// splash. Steps 1 and 2 lay out three 280-wide cards from x = -434, 294 apart, each with a
        /// sketch, a dark backdrop, a name (60% alpha when not focused) and a description, then set
        /// the title and step line.
        /// </summary>
        private static void Fill()
        {
            if (cards == null) return;
            if (focusFx != null)
            {
                focusFx.SetActive(false);
                focusFx.transform.SetParent(panel, false);
            }
            for (int i = cards.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(cards.GetChild(i).gameObject);
            InventoryGui gui = InventoryGui.instance;
            TMP_Text like = gui != null ? (gui.m_weight != null ? gui.m_weight : gui.m_containerName) : null;
            if (step == 0)
            {
                FillSplash(like);
                return;
            }
            SplashParts(false);
            bool layouts = step == 2;
            int count = 3;
            int chosen = layouts ? sel : bar;
            float width = count * CardW + (count - 1) * CardGap;
            // The panel fits the row: 868 + 2 × 28 = 924 wide, PickH tall.
            panel.sizeDelta = new Vector2(width + 2f * Side, PickH);
            Vector2 topLeft = new Vector2(0f, 1f);
            for (int k = 0; k < count; k++)
            {
                bool focus = k == chosen;
                GameObject card = Hints.New("card" + k, cards);
                Hints.Place(card, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), topLeft, new Vector2(-width * 0.5f + k * (CardW + CardGap), 0f), new Vector2(CardW, CardH));
                Image bg = Hints.Img(Hints.New("bg", card.transform), null, new Color(0f, 0f, 0f, 0.2f));
                Hints.Place(bg.gameObject, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
                CardFrame(card.transform);
                if (focus && focusFx != null)
                {
                    RectTransform fx = (RectTransform)focusFx.transform;
                    fx.SetParent(card.transform, false);
                    fx.anchorMin = fx.anchorMax = fx.pivot = new Vector2(0.5f, 0.5f);
                    fx.anchoredPosition = Vector2.zero;
                    fx.sizeDelta = new Vector2(CardW, CardH) + focusOver;
                    focusFx.SetActive(true);
                }
                if (layouts) Wire(card.transform, Presets[k], Bars[bar], focus);
                else Bar(card.transform, Bars[k], focus);
                Transform screen = card.transform.Find("screen");
                Image frame = Hints.Img(Hints.New("frame", card.transform), null, new Color(0f, 0f, 0f, 0.5f));
                Hints.Place(frame.gameObject, topLeft, topLeft, topLeft, Vector2.zero, new Vector2(CardW, 156f));
                // The dark backdrop takes the screen's sibling index, pushing the screen after it
                // so the screen draws on top. Without a screen it goes to index 1, just above the
                // card background.
                frame.transform.SetSiblingIndex(screen != null ? screen.GetSiblingIndex() : 1);
                if (screen != null)
                {
                    Image screenBg = screen.GetComponent<Image>();
                    if (screenBg != null) screenBg.enabled = false;
                    RectTransform screenRt = (RectTransform)screen;
                    screenRt.anchoredPosition = new Vector2(12f, -6f);
                    SnapToPixel(screenRt);
                }
                TMP_Text name = Hints.Text(Hints.New("name", card.transform), like, 20f, Color.white, TextAlignmentOptions.TopLeft);
                Hints.Place(name.gameObject, topLeft, topLeft, topLeft, new Vector2(12f, -174f), new Vector2(256f, 28f));
                TextStyle.Apply(name, TextStyle.Kind.Header);
                if (!focus) name.color = new Color(name.color.r, name.color.g, name.color.b, 0.6f);
                name.text = layouts ? PresetNames[k] : BarNames[k];
                TMP_Text line = Hints.Text(Hints.New("line", card.transform), like, 16f, Color.white, TextAlignmentOptions.TopLeft);
                Hints.Place(line.gameObject, topLeft, topLeft, topLeft, new Vector2(12f, -200f), new Vector2(256f, 60f));
                TextStyle.Apply(line, TextStyle.Kind.Body);
                line.enableWordWrapping = true;
                line.text = layouts ? PresetLines[k] : BarLines[k];
            }
            if (title != null) title.text = layouts ? "Choose your HUD layout" : "Choose your hotbar";
            // Layout step example with bar 1: "Step 2 of 2  ·  Compact cross hotbar".
            stepText.text = "Step " + step + " of 2" + (layouts ? "  ·  " + BarNames[bar] + " hotbar" : "");
        }

        private static float SplashH
        {
            get { return 842f; }
        }

        /// <summary>
        /// Fixed height of the window during the two choice steps.
        /// </summary>
        private static float PickH
        {
            get { return 454f; }
        }

        /// <summary>
        /// Seconds per splash card before it moves on by itself. The last entry is MoreTotal, one
        /// full pass of its five scenes. A new array is built on each read.
        /// </summary>
        private static float[] SplashDur
        {
            get
            {
                float[] durations = new float[] { 4.8f, 3.9f, 5.4f, 0f };
                durations[3] = MoreTotal;
                return durations;
            }
        }

        /// <summary>
        /// First runs any pending one-time rebuild. Otherwise cards 0 to 2 advance on their own
        /// once their time is up, while the last card stays. Each animation is then posed: the
        /// focused card at its elapsed time, every other card at a fixed 0.4 s. The focused card's
        /// bar fills with elapsed / duration, so card 1 after 1.95 s of its 3.9 s is half full.
        /// </summary>
        public static void SplashTick()
        {
            // Only an earlier FillSplash sets splashRefillAt, and splashRefilled is never cleared
            // here, so this rebuild runs at most once.
            if (splashRefillAt > 0 && Time.frameCount >= splashRefillAt && Open && step == 0)
            {
                splashRefillAt = -1;
                splashRefilled = true;
                Fill();
                return;
            }
            if (!Open || step != 0 || splashAnims.Count == 0) return;
            float[] durations = SplashDur;
            float dur = durations[Mathf.Min(splashCur, durations.Length - 1)];
            if (splashCur < 3 && Time.unscaledTime - splashCardStart >= dur)
            {
                SplashGo(splashCur + 1);
                dur = durations[Mathf.Min(splashCur, durations.Length - 1)];
            }
            // The last card's time runs on, so its scenes loop.
            float elapsed = splashCur < 3 ? Mathf.Min(Time.unscaledTime - splashCardStart, dur) : Time.unscaledTime - splashCardStart;
            for (int i = 0; i < splashAnims.Count; i++)
            {
                try
                {
                    splashAnims[i](i == splashCur ? elapsed : 0.4f);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("HUD pick: splash animation " + i + ": " + e.Message);
                    // A callback that throws is swapped for an empty one, so it logs once instead
                    // of every frame.
                    splashAnims[i] = u => { };
                }
                if (i < progress.Count && progress[i] != null)
                    progress[i].fillAmount = i == splashCur ? Mathf.Clamp01(elapsed / durations[Mathf.Min(i, durations.Length - 1)]) : 0f;
            }
        }

        /// <summary>
        /// Clamps to 0–3, restarts the card clock and marks the card seen. Reaching card 3 reveals
        /// Begin Setup until the splash is rebuilt. Veils stay only on unseen cards other than the
        /// current one, so jumping from 0 to 2 leaves card 1 veiled. The focus highlight moves onto
        /// the current pillar, sized to it plus the overhang, and drawn above its content.
        /// </summary>
        private static void SplashGo(int i)
        {
            splashCur = Mathf.Clamp(i, 0, 3);
            splashCardStart = Time.unscaledTime;
            splashSeen[splashCur] = true;
            if (splashCur == 3) beginShown = true;
            for (int v = 0; v < veils.Count; v++)
            {
                if (veils[v] != null) veils[v].SetActive(!splashSeen[v] && v != splashCur);
            }
            if (beginBtn != null) beginBtn.SetActive(beginShown);
            RectTransform pillar = splashCur < pillars.Count ? pillars[splashCur] : null;
            if (focusFx != null)
            {
                if (pillar != null)
                {
                    RectTransform fx = (RectTransform)focusFx.transform;
                    fx.SetParent(pillar, false);
                    fx.anchorMin = fx.anchorMax = fx.pivot = new Vector2(0.5f, 0.5f);
                    fx.anchoredPosition = Vector2.zero;
                    fx.sizeDelta = pillar.rect.size + focusOver;
                    fx.SetAsLastSibling();
                }
                focusFx.SetActive(pillar != null);
            }
        }

        /// <summary>
        /// Adds the logo, shown only when the icon loaded, and a Begin Setup button copied from the
        /// first button of the quit dialog, else the logout dialog, else the menu's continue
        /// button. Components found by type name are removed from the copy, its click handlers
        /// replaced and navigation switched off, and its first active text becomes the Y label
        /// while the others hide. Without any source, beginBtn stays null, which SplashGo and
        /// SplashParts allow.
        /// </summary>
        private static void BuildSplashExtras(InventoryGui gui)
        {
            Vector2 top = new Vector2(0.5f, 1f);
            Vector2 bottom = new Vector2(0.5f, 0f);
            Texture2D pic = Icon();
            logoGo = Hints.New("logo", panel);
            RawImage raw = logoGo.AddComponent<RawImage>();
            raw.texture = pic;
            raw.raycastTarget = false;
            raw.enabled = pic != null;
            Hints.Place(logoGo, top, top, top, new Vector2(0f, -22f), new Vector2(76f, 76f));
            Menu menu = Menu.instance;
            Button source = null;
            if (menu != null)
            {
                foreach (Transform dialog in new Transform[] { menu.m_quitDialog, menu.m_logoutDialog })
                {
                    if (dialog == null || source != null) continue;
                    Button[] buttons = dialog.GetComponentsInChildren<Button>(true);
                    if (buttons.Length > 0) source = buttons[0];
                }
            }
            if (source == null && menu != null) source = menu.m_continueButton;
            if (source == null)
            {
                Plugin.Log.LogWarning("HUD pick: no game button to copy for Begin Setup");
                return;
            }
            beginBtn = UnityEngine.Object.Instantiate(source.gameObject, panel, false);
            beginBtn.name = "cp_beginSetup";
            beginBtn.SetActive(true);
            foreach (Component part in beginBtn.GetComponentsInChildren<Component>(true))
            {
                if (part == null) continue;
                string typeName = part.GetType().Name;
                if (typeName == "UIGamePad" || typeName == "UIInputHint" || typeName == "Localize")
                    UnityEngine.Object.Destroy(part);
            }
            Button button = beginBtn.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            Navigation nav = button.navigation;
            nav.mode = Navigation.Mode.None;
            button.navigation = nav;
            TMP_Text label = null;
            foreach (TMP_Text text in beginBtn.GetComponentsInChildren<TMP_Text>(true))
            {
                if (label == null && text.gameObject.activeSelf) label = text;
                else text.gameObject.SetActive(false);
            }
            if (label != null)
            {
                label.enableAutoSizing = false;
                label.enableWordWrapping = false;
                label.alignment = TextAlignmentOptions.Center;
                label.text = HintGlyph("JoyButtonY") + "  Begin Setup";
                RectTransform labelRt = label.rectTransform;
                labelRt.anchorMin = Vector2.zero;
                labelRt.anchorMax = Vector2.one;
                labelRt.offsetMin = Vector2.zero;
                labelRt.offsetMax = Vector2.zero;
            }
            RectTransform buttonRt = (RectTransform)beginBtn.transform;
            buttonRt.anchorMin = buttonRt.anchorMax = buttonRt.pivot = bottom;
            buttonRt.sizeDelta = new Vector2(240f, ButtonH);
            buttonRt.anchoredPosition = new Vector2(0f, ButtonBottom);
        }

        /// <summary>
        /// Searches the bag's split dialog and the menu for the first graphic whose shader or
        /// object name contains "blur", ignoring case, and logs every match. It copies that object
        /// into the target without its children or raycasts, stretched over the parent at unit
        /// scale. It returns null when nothing matches or an exception occurs.
        /// </summary>
        private static GameObject GameBlur(InventoryGui gui, Transform into)
        {
            try
            {
                List<Transform> searched = new List<Transform>();
                if (gui != null && gui.m_splitDialog != null) searched.Add(gui.m_splitDialog.transform);
                Menu menu = Menu.instance;
                if (menu != null) searched.Add(menu.transform);
                string seen = "";
                Graphic found = null;
                foreach (Transform place in searched)
                {
                    foreach (Graphic g in place.GetComponentsInChildren<Graphic>(true))
                    {
                        Material mat = g.material;
                        string shader = mat != null && mat.shader != null ? mat.shader.name : "";
                        string name = g.name;
                        if (shader.IndexOf("blur", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("blur", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            seen = seen + " | " + name + " (" + g.GetType().Name + ", shader " + shader + ", " + g.color + ")";
                            if (found == null) found = g;
                        }
                    }
                }
                Plugin.Log.LogInfo("HUD pick: blur candidates:" + (seen == "" ? " none" : seen));
                if (found == null) return null;
                GameObject copy = UnityEngine.Object.Instantiate(found.gameObject, into, false);
                copy.name = "cp_splashBlur";
                for (int i = copy.transform.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.Destroy(copy.transform.GetChild(i).gameObject);
                foreach (Graphic g in copy.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
                RectTransform copyRt = (RectTransform)copy.transform;
                copyRt.anchorMin = Vector2.zero;
                copyRt.anchorMax = Vector2.one;
                copyRt.pivot = new Vector2(0.5f, 0.5f);
                copyRt.anchoredPosition = Vector2.zero;
                copyRt.sizeDelta = Vector2.zero;
                copyRt.localScale = Vector3.one;
                Plugin.Log.LogInfo("HUD pick: splash blur copied from '" + found.name + "'");
                return copy;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("HUD pick: blur: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Switches the window between the splash look and the pick look: logo, button, dim, blur
        /// and card window belong to the splash, while the note band, panel layers and panel image
        /// belong to the pick steps. Root siblings and the root image are hidden in both. The
        /// title's first position is captured once, and when leaving the splash the title, step
        /// line and cards go back to their places.
        /// </summary>
        private static void SplashParts(bool splash)
        {
            if (logoGo != null) logoGo.SetActive(splash);
            if (beginBtn != null) beginBtn.SetActive(splash);
            if (noteBand != null) noteBand.SetActive(!splash);
            foreach (GameObject art in windowArt)
                if (art != null) art.SetActive(!splash);
            foreach (GameObject dim in windowDim)
                if (dim != null) dim.SetActive(false);
            if (splashDim != null) splashDim.SetActive(splash);
            if (cardWindow != null) cardWindow.SetActive(splash);
            if (splashBlur != null) splashBlur.SetActive(splash);
            Image panelImg = panel != null ? panel.GetComponent<Image>() : null;
            if (panelImg != null) panelImg.enabled = !splash;
            Image rootImg = root != null ? root.GetComponent<Image>() : null;
            if (rootImg != null) rootImg.enabled = false;
            if (title != null)
            {
                RectTransform titleRt = title.rectTransform;
                if (!titleHomeSet)
                {
                    titleHomeSet = true;
                    titleHome = titleRt.anchoredPosition;
                }
                if (!splash) titleRt.anchoredPosition = titleHome;
            }
            if (!splash)
            {
                if (stepText != null) ((RectTransform)stepText.transform).anchoredPosition = new Vector2(0f, -50f);
                if (cards != null)
                {
                    cards.anchoredPosition = new Vector2(0f, CardsTop);
                    cards.localScale = Vector3.one;
                }
            }
        }

        /// <summary>
        /// Rebuilds the splash: it resets all per-card lists and flags and sizes four pillars to
        /// fit the screen. Each pillar gets a frame, a masked screen with its animation and a
        /// 3-unit progress bar, a name, a line and a veil. It finishes by focusing card 0 and
        /// posing it once. The first build asks for one rebuild two frames later.
        /// </summary>
        private static void FillSplash(TMP_Text like)
        {
            splashAnims.Clear();
            pillars.Clear();
            veils.Clear();
            progress.Clear();
            beginShown = false;
            for (int i = 0; i < splashSeen.Length; i++) splashSeen[i] = false;
            splashStart = Time.unscaledTime;
            SplashParts(true);
            RectTransform rootRt = (RectTransform)root.transform;
            // Before layout the root may have no size yet, so 1920 × 1080 stands in.
            float screenW = rootRt.rect.width > 10f ? rootRt.rect.width : 1920f;
            float screenH = rootRt.rect.height > 10f ? rootRt.rect.height : 1080f;
            float head = 138f;
            float room = screenH - 72f - head - 68f - ButtonH - 56f;
            // Scale fits the pillar height into the room left after header, button and margins,
            // and the row into the width, capped at 1.15 and floored at 0.7. On 1920 × 1080: room
            // 700 gives 1.92, width gives 1750 / 1120 = 1.56, so 1.15 and pillars of 322 × 418.6.
            // On 1280 × 720: min(340 / 364, 1110 / 1120) is about 0.934.
            float scale = Mathf.Min(1.15f, room / PillarH, (screenW - 72f - 42f - 56f) / 1120f);
            scale = Mathf.Max(0.7f, scale);
            float pillarW = PillarW * scale;
            float pillarH = PillarH * scale;
            float rowW = 4f * pillarW + 3f * PillarGap;
            float windowW = rowW + 2f * BoxPad;
            float windowH = pillarH + 2f * BoxPad;
            float height = head + SplashGap + windowH + SplashGap + ButtonH;
            // With scale 1.15 the window is 4 × 322 + 42 + 56 = 1386 wide and 138 + 34 + 474.6 +
            // 34 + 46 = 726.6 tall. It is never narrower than 600.
            panel.sizeDelta = new Vector2(Mathf.Max(windowW, 600f), height);
            panel.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, panel.position.z);
            Vector2 top = new Vector2(0.5f, 1f);
            Vector2 topLeft = new Vector2(0f, 1f);
            if (logoGo != null) Hints.Place(logoGo, top, top, top, Vector2.zero, new Vector2(LogoSize, LogoSize));
            if (title != null)
            {
                title.rectTransform.anchoredPosition = new Vector2(titleHome.x, -74f);
                title.text = "Welcome to Controller Support Plus";
            }
            ((RectTransform)stepText.transform).anchoredPosition = new Vector2(0f, -114f);
            stepText.text = "The ideal controller experience in one single package.";
            cards.anchoredPosition = new Vector2(0f, -(head + SplashGap + BoxPad));
            cards.localScale = Vector3.one;
            if (beginBtn != null) ((RectTransform)beginBtn.transform).anchoredPosition = Vector2.zero;
            // A card window from an earlier build is destroyed before the new one is made.
            if (cardWindow != null) UnityEngine.Object.Destroy(cardWindow);
            cardWindow = Hints.New("cardWindow", panel);
            Hints.Place(cardWindow, top, top, top, new Vector2(0f, -(head + SplashGap)), new Vector2(windowW, windowH));
            // Taking the cards' index puts the card window just before the cards container, so the
            // pillars draw over it.
            cardWindow.transform.SetSiblingIndex(cards.GetSiblingIndex());
            WindowArt(cardWindow.transform);
            string[] names = new string[] { "Controller Hotbar", "Inventory", "HUD layouts", "More improvements" };
            string[] lines = new string[] { "Eight items on the D-pad and LT with the face buttons, one press away.", "A controller cursor, and better controls to manage your items.", "Three layouts made for the controller.", "A classic action RPG button layout, and smaller touches you can switch on or off." };
            for (int t = 0; t < 4; t++)
            {
                GameObject pillar = Hints.New("pillar" + t, cards);
                pillars.Add((RectTransform)pillar.transform);
                Hints.Place(pillar, top, top, topLeft, new Vector2(-rowW * 0.5f + t * (pillarW + PillarGap), 0f), new Vector2(pillarW, pillarH));
                Image bg = Hints.Img(Hints.New("bg", pillar.transform), null, new Color(0f, 0f, 0f, 0.2f));
                Hints.Place(bg.gameObject, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
                CardFrame(pillar.transform);
                GameObject content = Hints.New("content", pillar.transform);
                // Content is laid out at the unscaled 280 × 364 and then scaled, so every offset
                // below stays in fixed design units at any screen size.
                RectTransform contentRt = Hints.Place(content, topLeft, topLeft, topLeft, Vector2.zero, new Vector2(PillarW, PillarH));
                contentRt.localScale = new Vector3(scale, scale, 1f);
                GameObject screen = Hints.New("screen", content.transform);
                Hints.Img(screen, null, new Color(0f, 0f, 0f, 0.5f));
                Hints.Place(screen, topLeft, topLeft, topLeft, Vector2.zero, new Vector2(PillarW, SplashPic));
                screen.AddComponent<RectMask2D>();
                Image fillBar = Hints.Img(Hints.New("progress", screen.transform), Hints.Solid(), ModSettings.Yellow());
                Hints.Place(fillBar.gameObject, Vector2.zero, new Vector2(1f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(0f, 3f));
                fillBar.type = Image.Type.Filled;
                fillBar.fillMethod = Image.FillMethod.Horizontal;
                fillBar.fillOrigin = 0;
                fillBar.fillAmount = 0f;
                progress.Add(fillBar);
                if (t == 0) AnimHotbar(screen.transform, like);
                else if (t == 1) AnimInventory(screen.transform, like);
                else if (t == 2) AnimHud(screen.transform, screen.transform, like);
                else AnimMore(screen.transform, like);
                // Moved last so the progress bar draws over the animation that was just added.
                fillBar.transform.SetAsLastSibling();
                TMP_Text name = Hints.Text(Hints.New("name", content.transform), like, 20f, Color.white, TextAlignmentOptions.TopLeft);
                Hints.Place(name.gameObject, topLeft, topLeft, topLeft, new Vector2(12f, -268f), new Vector2(256f, 28f));
                TextStyle.Apply(name, TextStyle.Kind.Header);
                name.text = names[t];
                TMP_Text line = Hints.Text(Hints.New("line", content.transform), like, 16f, Color.white, TextAlignmentOptions.TopLeft);
                Hints.Place(line.gameObject, topLeft, topLeft, topLeft, new Vector2(12f, -294f), new Vector2(256f, 70f));
                TextStyle.Apply(line, TextStyle.Kind.Body);
                line.enableWordWrapping = true;
                line.text = lines[t];
                GameObject veil = Hints.New("veil", pillar.transform);
                Hints.Img(veil, null, new Color(0f, 0f, 0f, 0.55f));
                Hints.Place(veil, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
                veils.Add(veil);
            }
            Plugin.Log.LogInfo("HUD pick: splash on a " + (int)screenW + " x " + (int)screenH + " screen, cards x" + scale.ToString("0.00") + " (" + (int)pillarW + " x " + (int)pillarH + ")");
            SplashGo(0);
            SplashTick();
            if (!splashRefilled) splashRefillAt = Time.frameCount + 2;
        }

        /// <summary>
        /// Copies each panel layer except the title into the card window with the same anchors,
        /// size and scale, switched on and ignoring raycasts. Only the first call logs the layers.
        /// </summary>
        private static void WindowArt(Transform t)
        {
            foreach (GameObject art in windowArt)
            {
                if (art == null) continue;
                if (title != null && art == title.gameObject) continue;
                GameObject copy = UnityEngine.Object.Instantiate(art, t, false);
                copy.SetActive(true);
                RectTransform from = (RectTransform)art.transform;
                RectTransform to = (RectTransform)copy.transform;
                to.anchorMin = from.anchorMin;
                to.anchorMax = from.anchorMax;
                to.pivot = from.pivot;
                to.anchoredPosition = from.anchoredPosition;
                to.sizeDelta = from.sizeDelta;
                to.localScale = from.localScale;
                if (!artLogged)
                    Plugin.Log.LogInfo("HUD pick: splash window layer '" + art.name + "' anchors " + from.anchorMin + "-" + from.anchorMax + " size " + from.sizeDelta);
                foreach (Graphic g in copy.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            }
            artLogged = true;
        }

        /// <summary>
        /// Time as a percentage of a looping period: t = 7.5 with a 6 s period gives 1.5 / 6, so
        /// 25.
        /// </summary>
        private static float Loop(float t, float secs)
        {
            return t % secs / secs * 100f;
        }

        /// <summary>
        /// Smoothstep on a value clamped to 0–1, so inputs outside that range give 0 or 1.
        /// </summary>
        private static float Ease(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Returns 0 before inStart and after outEnd, eases up to 1 by inEnd, holds 1 through
        /// outStart, then eases back to 0 by outEnd. An equal start and end give an instant step;
        /// inEnd equal to outStart gives no hold: Window(p, 5, 7, 7, 10) is 0.5 at p = 6 and 0.5
        /// again at 8.5.
        /// </summary>
        private static float Window(float p, float inStart, float inEnd, float outStart, float outEnd)
        {
            if (p < inStart || p > outEnd) return 0f;
            if (p < inEnd) return Ease((p - inStart) / Mathf.Max(0.001f, inEnd - inStart));
            if (p <= outStart) return 1f;
            return 1f - Ease((p - outStart) / Mathf.Max(0.001f, outEnd - outStart));
        }

        /// <summary>
        /// Each row is time, x, y, scale, alpha, with times ascending. Before the first row it
        /// returns that row; between two rows it eases from one to the next; after the last it
        /// holds the last. Going from 1.12 at 28 to 1 at 30, p = 29 eases halfway to 1.06.
        /// </summary>
        private static Vector4 Keys(float[,] k, float p)
        {
            int count = k.GetLength(0);
            if (p <= k[0, 0]) return new Vector4(k[0, 1], k[0, 2], k[0, 3], k[0, 4]);
            for (int i = 0; i < count - 1; i++)
            {
                if (p > k[i + 1, 0]) continue;
                float e = Ease((p - k[i, 0]) / Mathf.Max(0.0001f, k[i + 1, 0] - k[i, 0]));
                return new Vector4(Mathf.Lerp(k[i, 1], k[i + 1, 1], e), Mathf.Lerp(k[i, 2], k[i + 1, 2], e), Mathf.Lerp(k[i, 3], k[i + 1, 3], e), Mathf.Lerp(k[i, 4], k[i + 1, 4], e));
            }
            return new Vector4(k[count - 1, 1], k[count - 1, 2], k[count - 1, 3], k[count - 1, 4]);
        }

        /// <summary>
        /// A centred label 240 wide and size + 14 tall. It takes the Hint style only when asked.
        /// </summary>
        private static TMP_Text AnimText(Transform parent, TMP_Text like, string text, Vector2 at, float size, bool hint)
        {
            Vector2 mid = new Vector2(0.5f, 0.5f);
            TMP_Text label = Hints.Text(Hints.New("text", parent), like, size, Color.white, TextAlignmentOptions.Center);
            Hints.Place(label.gameObject, mid, mid, mid, at, new Vector2(240f, size + 14f));
            if (hint) TextStyle.Apply(label, TextStyle.Kind.Hint);
            label.text = text;
            return label;
        }

        /// <summary>
        /// Ignores null and writes the colour only when alpha differs by more than 0.002, so steady
        /// poses do not reassign it every frame.
        /// </summary>
        private static void Alpha(Graphic g, float alpha)
        {
            if (g == null) return;
            Color col = g.color;
            if (Mathf.Abs(col.a - alpha) > 0.002f)
            {
                col.a = alpha;
                g.color = col;
            }
        }

        /// <summary>
        /// Builds and caches a 64 × 64 ring: fully opaque between about radius 26.5 and 30.5 from
        /// the centre, fading over one pixel on each side.
        /// </summary>
        private static Sprite Ring()
        {
            if (ring != null) return ring;
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[4096];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dist = Mathf.Sqrt((x - 31.5f) * (x - 31.5f) + (y - 31.5f) * (y - 31.5f));
                    float k = Mathf.Clamp01(31.5f - dist) * Mathf.Clamp01(dist - 25.5f);
                    pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(k * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            ring = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            return ring;
        }

        /// <summary>
        /// Stacks the slot layers in drawing order: dark plate, a fill rising from the bottom, the
        /// item icon at 85% if one is found, a white flash and a thin border. It returns handles to
        /// each layer for the animations.
        /// </summary>
        private static DemoSlot MakeSlot(Transform parent, Vector2 at, float size, string item)
        {
            Vector2 mid = new Vector2(0.5f, 0.5f);
            DemoSlot slot = new DemoSlot();
            GameObject go = Hints.New("slot", parent);
            slot.rt = Hints.Place(go, mid, mid, mid, at, new Vector2(size, size));
            slot.bg = Hints.Img(go, Hints.Plate(), new Color(0f, 0f, 0f, 0.5f));
            slot.fill = Hints.Img(Hints.New("fill", go.transform), Hints.Plate(), EquipYellow);
            Hints.Place(slot.fill.gameObject, Vector2.zero, Vector2.one, mid, Vector2.zero, Vector2.zero);
            slot.fill.type = Image.Type.Filled;
            slot.fill.fillMethod = Image.FillMethod.Vertical;
            slot.fill.fillOrigin = 0;
            slot.fill.fillAmount = 0f;
            Sprite sprite = ItemIcon(item);
            if (sprite != null)
            {
                Image iconImg = Hints.Img(Hints.New("icon", go.transform), sprite, Color.white);
                iconImg.preserveAspect = true;
                Hints.Place(iconImg.gameObject, mid, mid, mid, Vector2.zero, new Vector2(size * 0.85f, size * 0.85f));
            }
            slot.flash = Hints.Img(Hints.New("flash", go.transform), Hints.Plate(), new Color(1f, 1f, 1f, 0f));
            Hints.Place(slot.flash.gameObject, Vector2.zero, Vector2.one, mid, Vector2.zero, Vector2.zero);
            slot.border = Hints.Img(Hints.New("border", go.transform), Hints.Box(), new Color(1f, 1f, 1f, 0.28f));
            slot.border.type = Image.Type.Sliced;
            Hints.Place(slot.border.gameObject, Vector2.zero, Vector2.one, mid, Vector2.zero, Vector2.zero);
            return slot;
        }

        /// <summary>
        /// Looks the item up by prefab name in ObjectDB. It returns null for an empty name, a
        /// missing prefab or item, or any exception while getting the icon.
        /// </summary>
        private static Sprite ItemIcon(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            try
            {
                return drop != null ? drop.m_itemData.GetIcon() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Poses an equip over percentage time p. Before start or from end on the fill is empty;
        /// from start to done it rises in yellow; from done to end it is full and blue. A flash
        /// fades over the 8 points after done. With start 8 and done 22: p 15 is half full yellow,
        /// p 26 is full blue with flash 0.8 × (1 - 4/8) = 0.4.
        /// </summary>
        private static void EquipAt(DemoSlot s, float p, float start, float done, float end)
        {
            if (p < start || p >= end)
            {
                s.fill.fillAmount = 0f;
            }
            else if (p < done)
            {
                s.fill.color = EquipYellow;
                s.fill.fillAmount = (p - start) / (done - start);
            }
            else
            {
                s.fill.color = EquipBlue;
                s.fill.fillAmount = 1f;
            }
            Alpha(s.flash, p >= done && p < done + 8f ? 0.8f * (1f - (p - done) / 8f) : 0f);
        }

        /// <summary>
        /// Draws two crosses of slots at x ±104 with arms 64 out, D-pad side first and face side
        /// second, plus the D-pad, face and LT glyphs. The loop equips slot 0 from 8 to 22 percent
        /// and swaps to slot 6 from 50 to 64, and slot 6 shows equipped before 22. LT is held from
        /// 38 to 76, which brightens the face side. Captions swap between D-pad and LT.
        /// </summary>
        private static void AnimHotbar(Transform screen, TMP_Text like)
        {
            Vector2 mid = new Vector2(0.5f, 0.5f);
            GameObject hotbar = Hints.New("hotbar", screen);
            RectTransform hotbarRt = Hints.Place(hotbar, mid, mid, mid, new Vector2(0f, 18f), new Vector2(400f, 190f));
            float scale = 0.58f;
            hotbarRt.localScale = new Vector3(scale, scale, 1f);
            string[] items = new string[] { "MaceBronze", "MeadHealthMinor", "ShieldWood", "Torch", "Bow", "CookedMeat", "AxeBronze", "Hammer" };
            Vector2[] arms = new Vector2[] { new Vector2(0f, 64f), new Vector2(0f, -64f), new Vector2(-64f, 0f), new Vector2(64f, 0f) };
            DemoSlot[] slots = new DemoSlot[8];
            for (int i = 0; i < 8; i++)
            {
                slots[i] = MakeSlot(hotbar.transform, new Vector2(i < 4 ? -104f : 104f, 0f) + arms[i % 4], 54f, items[i]);
                slots[i].border.enabled = false;
            }
            TMP_Text dpad = AnimText(hotbar.transform, like, Hints.DpadGlyph(), new Vector2(-104f, 0f), 24f, false);
            Vector2[] faceAt = new Vector2[] { new Vector2(104f, 15.5f), new Vector2(104f, -15.5f), new Vector2(88.5f, 0f), new Vector2(119.5f, 0f) };
            TMP_Text[] faceGlyphs = new TMP_Text[4];
            for (int l = 0; l < 4; l++)
                faceGlyphs[l] = AnimText(hotbar.transform, like, Hints.Glyph(FaceButtons[l]), faceAt[l], 14f, false);
            TMP_Text lt = AnimText(hotbar.transform, like, Hints.Glyph("JoyLTrigger"), new Vector2(0f, -64f), 20f, false);
            TMP_Text padCap = AnimText(screen, like, Hints.DpadGlyph() + "  Quick slots", new Vector2(0f, LabelY), 16f, true);
            TMP_Text ltCap = AnimText(screen, like, "Hold " + Hints.Glyph("JoyLTrigger") + "  Quick slots", new Vector2(0f, LabelY), 16f, true);
            splashAnims.Add(t =>
            {
                float p = Loop(t, HudSecs);
                EquipAt(slots[0], p, 8f, 22f, 64f);
                // An end of 101 lies past the loop's 100, so slot 6 stays equipped until the loop
                // wraps.
                EquipAt(slots[6], p, 50f, 64f, 101f);
                if (p < 22f)
                {
                    slots[6].fill.color = EquipBlue;
                    slots[6].fill.fillAmount = 1f;
                }
                float held = Window(p, 38f, 42f, 72f, 76f);
                for (int o = 4; o < 8; o++)
                {
                    slots[o].bg.color = Color.Lerp(new Color(0f, 0f, 0f, 0.5f), new Color(1f, 1f, 1f, 0.1f), held);
                    Alpha(slots[o].border, 0.28f + 0.42f * held);
                }
                for (int f = 0; f < 4; f++)
                    Alpha(faceGlyphs[f], 0.3f + 0.7f * held);
                float ltScale = 1f - 0.12f * held;
                lt.transform.localScale = new Vector3(ltScale, ltScale, 1f);
                float press = 1f - 0.25f * Window(p, 5f, 7f, 7f, 10f);
                dpad.transform.localScale = new Vector3(press, press, 1f);
                Alpha(padCap, Mathf.Max(Window(p, 2f, 5f, 34f, 38f), Window(p, 80f, 84f, 100f, 100f)));
                Alpha(ltCap, Window(p, 38f, 42f, 72f, 76f));
            });
        }

        /// <summary>
        /// Grid position of column c, row r: columns run from x -85 in steps of 34, rows from y 48
        /// downward. BagAt(5, 2) is (85, -20).
        /// </summary>
        private static Vector2 BagAt(int c, int r)
        {
            return new Vector2(-85f + c * BagPitch, 48f - r * BagPitch);
        }

        /// <summary>
        /// Clones the game's bag slot so the demo looks like the real bag. It switches off
        /// interactive behaviours, hides every child object referenced by any InventoryElement
        /// field and all texts, darkens all images except those under the selection highlight, then
        /// scales the clone to 30 units: a 64-wide slot gets 30 / 64 = 0.469. Without a prefab it
        /// falls back to a MakeSlot plate.
        /// </summary>
        private static GameObject BagSlotOf(Transform parent, Vector2 at)
        {
            Vector2 mid = new Vector2(0.5f, 0.5f);
            InventoryGui gui = InventoryGui.instance;
            GameObject prefab = gui != null && gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
            if (prefab == null) return MakeSlot(parent, at, BagSlot, null).rt.gameObject;
            GameObject slot = UnityEngine.Object.Instantiate(prefab, parent, false);
            slot.name = "bagSlot";
            slot.SetActive(true);
            foreach (Graphic g in slot.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            foreach (MonoBehaviour behaviour in slot.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour is InventoryElement || behaviour is Selectable || behaviour.GetType().Name == "UITooltip")
                    behaviour.enabled = false;
            }
            InventoryElement element = slot.GetComponent<InventoryElement>();
            if (element != null)
            {
                foreach (FieldInfo field in typeof(InventoryElement).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    object value = field.GetValue(element);
                    GameObject part = value is GameObject ? (GameObject)value : value is Component ? ((Component)value).gameObject : null;
                    if (part != null && part != slot && part.transform.IsChildOf(slot.transform)) part.SetActive(false);
                }
            }
            foreach (TMP_Text text in slot.GetComponentsInChildren<TMP_Text>(true)) text.gameObject.SetActive(false);
            GameObject selected = element != null ? element.m_selected : null;
            foreach (Image img in slot.GetComponentsInChildren<Image>(true))
            {
                if (selected == null || !img.transform.IsChildOf(selected.transform))
                    img.color = new Color(0f, 0f, 0f, 0.5f);
            }
            RectTransform slotRt = (RectTransform)slot.transform;
            float width = slotRt.rect.width > 1f ? slotRt.rect.width : 64f;
            slotRt.anchorMin = slotRt.anchorMax = slotRt.pivot = mid;
            slotRt.anchoredPosition = at;
            slotRt.localScale = new Vector3(BagSlot / width, BagSlot / width, 1f);
            return slot;
        }

        /// <summary>
        /// Builds a 6 × 3 bag whose highlight objects are listed in row-major order, nine items on
        /// keyed tracks and a controller cursor. Each moves row holds from column/row, moved
        /// column/row and sorted column/row. Only item 0 is carried: picked at 10–12 percent, moved
        /// until 28 while enlarged 1.12, dropped at 30. All items jump to their sorted places at
        /// 52, fade out from 85 to 90, jump home at 91 and fade back in from 95.
        /// </summary>
        private static void AnimInventory(Transform screen, TMP_Text like)
        {
            List<GameObject> hoverFrames = new List<GameObject>();
            List<Vector2> slotAt = new List<Vector2>();
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 6; c++)
                {
                    GameObject bagSlot = BagSlotOf(screen, BagAt(c, r));
                    InventoryElement element = bagSlot.GetComponent<InventoryElement>();
                    hoverFrames.Add(element != null ? element.m_selected : null);
                    slotAt.Add(BagAt(c, r));
                }
            }
            string[] itemNames = new string[] { "Wood", "Stone", "Resin", "RawMeat", "Wood", "Raspberry", "Mushroom", "AxeBronze", "Torch" };
            int[,] moves = new int[,] { { 0, 0, 5, 2, 2, 0 }, { 2, 0, 2, 0, 4, 0 }, { 5, 0, 5, 0, 5, 0 }, { 1, 1, 1, 1, 0, 1 }, { 3, 1, 3, 1, 3, 0 }, { 0, 2, 0, 2, 1, 1 }, { 4, 2, 4, 2, 2, 1 }, { 2, 2, 2, 2, 0, 0 }, { 5, 1, 5, 1, 1, 0 } };
            Vector2 mid = new Vector2(0.5f, 0.5f);
            List<RectTransform> itemRts = new List<RectTransform>();
            List<float[,]> keys = new List<float[,]>();
            List<Image> imgs = new List<Image>();
            for (int i = 0; i < itemNames.Length; i++)
            {
                Sprite sprite = ItemIcon(itemNames[i]);
                Image img = Hints.Img(Hints.New("item", screen), sprite, Color.white);
                img.preserveAspect = true;
                img.enabled = sprite != null;
                RectTransform itemRt = Hints.Place(img.gameObject, mid, mid, mid, Vector2.zero, new Vector2(25.5f, 25.5f));
                Vector2 from = BagAt(moves[i, 0], moves[i, 1]);
                Vector2 moved = BagAt(moves[i, 2], moves[i, 3]);
                Vector2 sorted = BagAt(moves[i, 4], moves[i, 5]);
                bool carried = i == 0;
                List<float[]> rows = new List<float[]>();
                rows.Add(new float[] { 0f, from.x, from.y, 1f, 1f });
                rows.Add(new float[] { 10f, from.x, from.y, 1f, 1f });
                if (carried)
                {
                    rows.Add(new float[] { 12f, from.x, from.y, 1.12f, 1f });
                    rows.Add(new float[] { 28f, moved.x, moved.y, 1.12f, 1f });
                    rows.Add(new float[] { 30f, moved.x, moved.y, 1f, 1f });
                }
                rows.Add(new float[] { 52f, moved.x, moved.y, 1f, 1f });
                rows.Add(new float[] { 52.3f, sorted.x, sorted.y, 1f, 1f });
                rows.Add(new float[] { 85f, sorted.x, sorted.y, 1f, 1f });
                rows.Add(new float[] { 90f, sorted.x, sorted.y, 1f, 0f });
                rows.Add(new float[] { 91f, from.x, from.y, 1f, 0f });
                rows.Add(new float[] { 95f, from.x, from.y, 1f, 0f });
                rows.Add(new float[] { 100f, from.x, from.y, 1f, 1f });
                float[,] track = new float[rows.Count, 5];
                for (int u = 0; u < rows.Count; u++)
                    for (int v = 0; v < 5; v++)
                        track[u, v] = rows[u][v];
                itemRts.Add(itemRt);
                keys.Add(track);
                imgs.Add(img);
            }
            float cursorScale = 0.75f;
            GameObject cursor = Hints.New("cursor", screen);
            RectTransform cRt = Hints.Place(cursor, mid, mid, mid, Vector2.zero, new Vector2(BagSlot, BagSlot));
            cRt.localScale = new Vector3(cursorScale, cursorScale, 1f);
            Image shade = Hints.Img(Hints.New("shade", cursor.transform), Hints.Ring(), new Color(0f, 0f, 0f, 0.7f));
            Hints.Place(shade.gameObject, mid, mid, mid, Vector2.zero, new Vector2(BagSlot, BagSlot));
            Image cRing = Hints.Img(Hints.New("ring", cursor.transform), Hints.Ring(), Color.white);
            Hints.Place(cRing.gameObject, mid, mid, mid, Vector2.zero, new Vector2(26f, 26f));
            Image cDot = Hints.Img(Hints.New("dot", cursor.transform), Hints.Disc(), Color.white);
            Hints.Place(cDot.gameObject, mid, mid, mid, Vector2.zero, new Vector2(5f, 5f));
            CanvasGroup cGroup = cursor.AddComponent<CanvasGroup>();
            cGroup.blocksRaycasts = false;
            Vector2 rest = BagAt(1, 0);
            Vector2 pick = BagAt(0, 0);
            Vector2 drop = BagAt(5, 2);
            // The cursor rests, moves to the item at 10, dips to 0.8 for a click at 11, carries it
            // to the drop at 28, clicks again at 29, then fades out, returns home and fades in, in
            // step with the items.
            float[,] cursorKeys = new float[,]
            {
                { 0f, rest.x, rest.y, 1f, 1f },
                { 6f, rest.x, rest.y, 1f, 1f },
                { 10f, pick.x, pick.y, 1f, 1f },
                { 11f, pick.x, pick.y, 0.8f, 1f },
                { 12f, pick.x, pick.y, 1f, 1f },
                { 28f, drop.x, drop.y, 1f, 1f },
                { 29f, drop.x, drop.y, 0.8f, 1f },
                { 30f, drop.x, drop.y, 1f, 1f },
                { 85f, drop.x, drop.y, 1f, 1f },
                { 90f, drop.x, drop.y, 1f, 0f },
                { 95f, rest.x, rest.y, 1f, 0f },
                { 100f, rest.x, rest.y, 1f, 1f }
            };
            TMP_Text stickCap = AnimText(screen, like, Hints.Glyph("JoyLStick") + "  Controller cursor", new Vector2(0f, LabelY), 16f, true);
            GameObject sortStep = Hints.New("sortStep", screen);
            Hints.Place(sortStep, mid, mid, mid, new Vector2(0f, LabelY), new Vector2(200f, 30f));
            CanvasGroup sortGroup = sortStep.AddComponent<CanvasGroup>();
            AnimText(sortStep.transform, like, Hints.Glyph("JoyLStick"), new Vector2(-40f, 0f), 16f, true);
            Image lsFill = HoldRing(sortStep.transform, new Vector2(-40f, 0f), 26f);
            AnimText(sortStep.transform, like, "Hold · Sort", new Vector2(18f, 0f), 16f, true);
            splashAnims.Add(t =>
            {
                float p = Loop(t, HudSecs);
                for (int n = 0; n < itemRts.Count; n++)
                {
                    Vector4 key = Keys(keys[n], p);
                    itemRts[n].anchoredPosition = new Vector2(key.x, key.y);
                    itemRts[n].localScale = new Vector3(key.z, key.z, 1f);
                    Alpha(imgs[n], key.w);
                }
                Vector4 cur = Keys(cursorKeys, p);
                cRt.anchoredPosition = new Vector2(cur.x, cur.y);
                cGroup.alpha = cur.w;
                // Hover goes to the nearest slot within 17 units of the cursor, and only while the
                // cursor is more than half visible.
                int hover = -1;
                float nearest = 17f;
                for (int s = 0; s < slotAt.Count; s++)
                {
                    float dist = Vector2.Distance(slotAt[s], new Vector2(cur.x, cur.y));
                    if (dist < nearest)
                    {
                        nearest = dist;
                        hover = s;
                    }
                }
                for (int f = 0; f < hoverFrames.Count; f++)
                {
                    if (hoverFrames[f] == null) continue;
                    bool on = f == hover && cur.w > 0.5f;
                    if (hoverFrames[f].activeSelf != on) hoverFrames[f].SetActive(on);
                }
                // The dot grows and the ring shrinks as the cursor settles: full snap within 3
                // units, none beyond 11. At 7 units snap is 0.5, the dot half size and the ring
                // 1.125 times its size, times the click scale.
                float snap = hover >= 0 ? 1f - Mathf.Clamp01((nearest - 3f) / 8f) : 0f;
                float ringScale = (1f + 0.25f * (1f - snap)) * cur.z;
                cRing.transform.localScale = new Vector3(ringScale, ringScale, 1f);
                shade.transform.localScale = new Vector3(ringScale, ringScale, 1f);
                cDot.transform.localScale = new Vector3(snap, snap, 1f);
                Alpha(stickCap, Window(p, 2f, 5f, 30f, 34f));
                sortGroup.alpha = Window(p, 34f, 37f, 86f, 90f);
                // The hold ring fills from 38 to 51 percent, just before the sort jump at 52.
                lsFill.fillAmount = Mathf.Clamp01((p - 38f) / 13f);
            });
        }

        /// <summary>
        /// Stacks a dark shade ring, a faint track and a radial fill starting at the top (origin 2)
        /// and running clockwise. It returns the fill at 0 for the caller to advance.
        /// </summary>
        private static Image HoldRing(Transform parent, Vector2 at, float size)
        {
            Vector2 mid = new Vector2(0.5f, 0.5f);
            Image shade = Hints.Img(Hints.New("holdShade", parent), Hints.Ring(), new Color(0f, 0f, 0f, 0.7f));
            Hints.Place(shade.gameObject, mid, mid, mid, at, new Vector2(size + 4f, size + 4f));
            Image track = Hints.Img(Hints.New("holdTrack", parent), Hints.Ring(), new Color(1f, 1f, 1f, 0.25f));
            Hints.Place(track.gameObject, mid, mid, mid, at, new Vector2(size, size));
            Image fill = Hints.Img(Hints.New("holdFill", parent), Hints.Ring(), Color.white);
            Hints.Place(fill.gameObject, mid, mid, mid, at, new Vector2(size, size));
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Radial360;
            fill.fillOrigin = 2;
            fill.fillClockwise = true;
            fill.fillAmount = 0f;
            return fill;
        }

        /// <summary>
        /// 2.2 + 1.8 + 3.5 + 2.5 + 3.5 = 13.5 s, one pass through the last card's scenes.
        /// </summary>
        private static float MoreTotal
        {
            get
            {
                float total = 0f;
                foreach (float secs in MoreSecs) total += secs;
                return total;
            }
        }

        /// <summary>
        /// Builds five scenes on the last card, each a CanvasGroup with a run callback taking
        /// percentage time within that scene. The combined callback picks the current scene from
        /// MoreSecs, cross-fades it in and out over SlideTime at each end, and runs only that
        /// scene. At t = 5 s, scenes 0 and 1 end at 4.0, so scene 2 is current at (5 - 4) / 3.5 =
        /// 28.6% and fully visible.
        /// </summary>
        private static void AnimMore(Transform screen, TMP_Text like)
        {
            Vector2 mid = new Vector2(0.5f, 0.5f);
            List<CanvasGroup> scenes = new List<CanvasGroup>();
            List<Action<float>> runs = new List<Action<float>>();
            Func<CanvasGroup> newScene = () =>
            {
                GameObject go = Hints.New("scene", screen);
                Hints.Place(go, Vector2.zero, Vector2.one, mid, Vector2.zero, Vector2.zero);
                CanvasGroup group = go.AddComponent<CanvasGroup>();
                group.alpha = 0f;
                group.blocksRaycasts = false;
                scenes.Add(group);
                return group;
            };

            // Scene 1: two B glyphs and the bumper pair, each labelled. A tap pulse hits rows 0
            // and 2 from 20 to 32 percent, while row 1 is held with a ring filling from 22 to 68.
            Transform s1 = newScene().transform;
            Vector2 leftMid = new Vector2(0f, 0.5f);
            float[] rowY = new float[] { 56f, 16f, -24f };
            string[] words = new string[] { "Dodge", "Hold · Sneak", "Forsaken power" };
            RectTransform[] press = new RectTransform[3];
            Image fillRing = null;
            Image trackRing = null;
            for (int g = 0; g < 2; g++)
            {
                GameObject glyph = Hints.New("glyph", s1);
                press[g] = Hints.Place(glyph, mid, mid, mid, new Vector2(-79f, rowY[g]), new Vector2(34f, 34f));
                if (g == 1)
                {
                    trackRing = Hints.Img(Hints.New("track", glyph.transform), Hints.Ring(), new Color(1f, 1f, 1f, 0.15f));
                    Hints.Place(trackRing.gameObject, mid, mid, mid, Vector2.zero, new Vector2(32.7f, 32.7f));
                    fillRing = Hints.Img(Hints.New("fill", glyph.transform), Hints.Ring(), Color.white);
                    Hints.Place(fillRing.gameObject, mid, mid, mid, Vector2.zero, new Vector2(32.7f, 32.7f));
                    fillRing.type = Image.Type.Filled;
                    fillRing.fillMethod = Image.FillMethod.Radial360;
                    fillRing.fillOrigin = 2;
                    fillRing.fillClockwise = true;
                    fillRing.fillAmount = 0f;
                }
                TMP_Text key = Hints.Text(Hints.New("key", glyph.transform), like, Plugin.GlyphSize.Value, Color.white, TextAlignmentOptions.Center);
                Hints.Place(key.gameObject, mid, mid, mid, new Vector2(-0.1f, 1.05f), new Vector2(34f, 34f));
                key.text = Hints.Glyph("JoyButtonB");
            }
            string bumperText = Hints.Glyph("JoyLBumper") + " + " + Hints.Glyph("JoyRBumper");
            TMP_Text bumpers = Hints.Text(Hints.New("bumpers", s1), like, Plugin.GlyphSize.Value, Color.white, TextAlignmentOptions.Center);
            float bumperW = bumpers.GetPreferredValues(bumperText).x;
            // The bumper text is sized to its own width and left-aligned at x -96, like the B
            // glyphs. The words start after the wider of 34 and that width.
            press[2] = Hints.Place(bumpers.gameObject, mid, mid, mid, new Vector2(-96f + bumperW * 0.5f, rowY[2] + 1.05f), new Vector2(bumperW + 4f, 34f));
            bumpers.text = bumperText;
            float wordX = -96f + Mathf.Max(34f, bumperW) + 12f;
            for (int o = 0; o < 3; o++)
            {
                TMP_Text word = Hints.Text(Hints.New("word", s1), like, 16f, Color.white, TextAlignmentOptions.MidlineLeft);
                Hints.Place(word.gameObject, mid, mid, leftMid, new Vector2(wordX, rowY[o]), new Vector2(160f, 30f));
                TextStyle.Apply(word, TextStyle.Kind.Hint);
                word.text = words[o];
            }
            runs.Add(q =>
            {
                float tap = 1f - 0.15f * Window(q, 20f, 24f, 24f, 32f);
                float hold = 1f - 0.1f * Window(q, 20f, 23f, 70f, 74f);
                press[0].localScale = new Vector3(tap, tap, 1f);
                press[2].localScale = new Vector3(tap, tap, 1f);
                press[1].localScale = new Vector3(hold, hold, 1f);
                float ringK = Window(q, 20f, 22f, 74f, 80f);
                Alpha(trackRing, 0.15f * ringK);
                Alpha(fillRing, ringK);
                fillRing.fillAmount = Mathf.Clamp01((q - 22f) / 46f);
            });

            // Scene 2: three effect icons drawn in two styles. The upper row is a plain plate; the
            // lower row has a coloured frame and a triangle on top for the debuff or at the bottom
            // for buffs. The sizes come from Buffs: x for the box, y for the icon, z and w for the
            // triangle. This scene has no animation.
            Transform s2 = newScene().transform;
            Vector4 sizes = Buffs.DemoSizes();
            string[] effects = new string[] { "Rested", "Shelter", "Wet" };
            bool[] debuff = new bool[] { false, false, true };
            string[] styles = new string[] { "Slim", "Compact" };
            float[] styleY = new float[] { 46f, -10f };
            float pitch = sizes.x * 1.1f;
            float startX = -28f + pitch * 0.5f;
            for (int z = 0; z < 2; z++)
            {
                for (int b = 0; b < 3; b++)
                {
                    GameObject buff = Hints.New("buff", s2);
                    RectTransform buffRt = Hints.Place(buff, mid, mid, mid, new Vector2(startX + b * (pitch + 10f), styleY[z]), new Vector2(sizes.x, sizes.x));
                    buffRt.localScale = new Vector3(1.1f, 1.1f, 1f);
                    if (z == 0) Hints.Img(buff, Hints.Plate(), new Color(0f, 0f, 0f, 0.5f));
                    else Hints.Img(buff, null, new Color(0f, 0f, 0f, 0.5f));
                    Sprite sprite = StatusIcon(effects[b]);
                    if (sprite != null)
                    {
                        Image iconImg = Hints.Img(Hints.New("icon", buff.transform), sprite, Color.white);
                        iconImg.preserveAspect = true;
                        Hints.Place(iconImg.gameObject, mid, mid, mid, Vector2.zero, new Vector2(sizes.y, sizes.y));
                    }
                    if (z == 1)
                    {
                        Color col = Buffs.DemoColor(debuff[b] ? 1 : 0);
                        Image frame = Hints.Img(Hints.New("frame", buff.transform), Buffs.DemoFrame(), col);
                        frame.type = Image.Type.Sliced;
                        Hints.Place(frame.gameObject, Vector2.zero, Vector2.one, mid, Vector2.zero, Vector2.zero);
                        Image mark = Hints.Img(Hints.New("mark", buff.transform), Buffs.DemoTriangle(debuff[b]), col);
                        Vector2 markEdge = new Vector2(0.5f, debuff[b] ? 1f : 0f);
                        Hints.Place(mark.gameObject, markEdge, markEdge, markEdge, Vector2.zero, new Vector2(sizes.z, sizes.w));
                    }
                }
                TMP_Text style = Hints.Text(Hints.New("style", s2), like, 16f, Color.white, TextAlignmentOptions.MidlineRight);
                Hints.Place(style.gameObject, mid, mid, new Vector2(1f, 0.5f), new Vector2(-44f, styleY[z]), new Vector2(90f, 30f));
                TextStyle.Apply(style, TextStyle.Kind.Hint);
                style.text = styles[z];
            }
            AnimText(s2, like, "Buffs and debuffs", new Vector2(0f, LabelY), 16f, true);
            runs.Add(q => { });

            // Scene 3: three pickup rows arrive at 8, 34 and 60 percent, each easing in from 40
            // units right over 5 points. Each later arrival pushes older rows up 32, and only the
            // newest row is highlighted. At q 40, row 0 is pushed to y 2 and row 1 sits at -30,
            // highlighted.
            Transform s3 = newScene().transform;
            string[] feedItems = new string[] { "Wood", "Stone", "Resin" };
            float[] arrive = new float[] { 8f, 34f, 60f };
            Color hi = new Color(1f, 0.8f, 0.3f);
            Color plain = Color.white;
            List<RectTransform> rows = new List<RectTransform>();
            List<CanvasGroup> fades = new List<CanvasGroup>();
            List<TMP_Text> texts = new List<TMP_Text>();
            Vector2 right = new Vector2(1f, 0.5f);
            for (int j = 0; j < feedItems.Length; j++)
            {
                GameObject row = Hints.New("row", s3);
                RectTransform rowRt = Hints.Place(row, right, right, right, new Vector2(0f, -30f), new Vector2(220f, 28f));
                Image band = Hints.Img(Hints.New("band", row.transform), FadeBand(), new Color(0f, 0f, 0f, 0.8f));
                Hints.Place(band.gameObject, right, right, mid, Vector2.zero, new Vector2(440f, 28f));
                Sprite feedSprite = ItemIcon(feedItems[j]);
                if (feedSprite != null)
                {
                    Image feedIcon = Hints.Img(Hints.New("icon", row.transform), feedSprite, Color.white);
                    feedIcon.preserveAspect = true;
                    Hints.Place(feedIcon.gameObject, right, right, right, new Vector2(-6f, 0f), new Vector2(22f, 22f));
                }
                TMP_Text text = Hints.Text(Hints.New("name", row.transform), like, 15f, plain, TextAlignmentOptions.MidlineRight);
                Hints.Place(text.gameObject, right, right, right, new Vector2(-34f, 0f), new Vector2(150f, 28f));
                text.text = feedItems[j];
                CanvasGroup fade = row.AddComponent<CanvasGroup>();
                fade.alpha = 0f;
                rows.Add(rowRt);
                fades.Add(fade);
                texts.Add(text);
            }
            TMP_Text feedCap = AnimText(s3, like, "Pickup feed", new Vector2(0f, LabelY), 16f, true);
            runs.Add(q =>
            {
                for (int a = 0; a < rows.Count; a++)
                {
                    float inK = Ease((q - arrive[a]) / 5f);
                    float pushed = 0f;
                    for (int d = a + 1; d < rows.Count; d++)
                        pushed += Ease((q - arrive[d]) / 5f);
                    bool newest = q >= arrive[a] && (a == rows.Count - 1 || q < arrive[a + 1]);
                    fades[a].alpha = inK;
                    rows[a].anchoredPosition = new Vector2(40f * (1f - inK), -30f + pushed * 32f);
                    texts[a].color = newest ? hi : plain;
                }
                Alpha(feedCap, Window(q, 4f, 8f, 100f, 100f));
            });

            // Scene 4: a crosshair dot with a hold ring filling from 12 to 72 percent.
            Transform s4 = newScene().transform;
            Image crosshair = Hints.Img(Hints.New("crosshair", s4), Hints.Disc(), Color.white);
            Hints.Place(crosshair.gameObject, mid, mid, mid, new Vector2(0f, 16f), new Vector2(6f, 6f));
            Image radial = HoldRing(s4, new Vector2(0f, 16f), 44f);
            TMP_Text radialCap = AnimText(s4, like, "Radial equip ring", new Vector2(0f, LabelY), 16f, true);
            runs.Add(q =>
            {
                radial.fillAmount = Mathf.Clamp01((q - 12f) / 60f);
                Alpha(radialCap, Window(q, 4f, 8f, 100f, 100f));
            });

            // Scene 5: a D-pad cross of four items that fade into action icons while LT is held,
            // from 44 to 50 percent to the end, with the captions swapping at the same time.
            Transform s5 = newScene().transform;
            Vector2[] arms = new Vector2[] { new Vector2(0f, 64f), new Vector2(0f, -64f), new Vector2(-64f, 0f), new Vector2(64f, 0f) };
            string[] padItems = new string[] { "MaceBronze", "MeadHealthMinor", "ShieldWood", "Torch" };
            GameObject dpad = Hints.New("dpad", s5);
            RectTransform dpadRt = Hints.Place(dpad, mid, mid, mid, new Vector2(16f, 22f), new Vector2(200f, 200f));
            dpadRt.localScale = new Vector3(0.5f, 0.5f, 1f);
            List<CanvasGroup> itemFade = new List<CanvasGroup>();
            List<Image> actions = new List<Image>();
            List<DemoSlot> slots = new List<DemoSlot>();
            for (int f = 0; f < 4; f++)
            {
                DemoSlot slot = MakeSlot(dpad.transform, arms[f], 54f, padItems[f]);
                slot.border.enabled = false;
                Transform iconT = slot.rt.Find("icon");
                itemFade.Add(iconT != null ? iconT.gameObject.AddComponent<CanvasGroup>() : null);
                Sprite actionIcon = Favorites.DemoActionIcon(f);
                Image action = Hints.Img(Hints.New("action", slot.rt), actionIcon, new Color(1f, 1f, 1f, 0f));
                action.preserveAspect = true;
                action.enabled = actionIcon != null;
                Hints.Place(action.gameObject, mid, mid, mid, Vector2.zero, new Vector2(40f, 40f));
                actions.Add(action);
                slots.Add(slot);
            }
            AnimText(dpad.transform, like, Hints.DpadGlyph(), Vector2.zero, 24f, false);
            TMP_Text lt = AnimText(s5, like, Hints.Glyph("JoyLTrigger"), new Vector2(-72f, 22f), 26f, false);
            TMP_Text itemsCap = AnimText(s5, like, Hints.DpadGlyph() + "  Items", new Vector2(0f, LabelY), 16f, true);
            TMP_Text actionsCap = AnimText(s5, like, "Hold " + Hints.Glyph("JoyLTrigger") + " + " + Hints.DpadGlyph() + "  Actions", new Vector2(0f, LabelY), 16f, true);
            runs.Add(q =>
            {
                float held = Window(q, 44f, 50f, 100f, 100f);
                for (int b = 0; b < 4; b++)
                {
                    if (itemFade[b] != null) itemFade[b].alpha = 1f - held;
                    Alpha(actions[b], held);
                    slots[b].bg.color = Color.Lerp(new Color(0f, 0f, 0f, 0.5f), new Color(1f, 1f, 1f, 0.1f), held);
                }
                Alpha(lt, 0.3f + 0.7f * held);
                float ltScale = 1f - 0.12f * held;
                lt.transform.localScale = new Vector3(ltScale, ltScale, 1f);
                Alpha(itemsCap, 1f - held);
                Alpha(actionsCap, held);
            });

            splashAnims.Add(t =>
            {
                float into = t % MoreTotal;
                float start = 0f;
                int cur = 0;
                // Walks the cumulative durations to find the scene holding the time. The length -
                // 1 guard keeps cur in range even at the wrap edge.
                while (cur < MoreSecs.Length - 1 && into >= start + MoreSecs[cur])
                {
                    start += MoreSecs[cur];
                    cur++;
                }
                float p = (into - start) / MoreSecs[cur] * 100f;
                for (int e = 0; e < scenes.Count; e++)
                {
                    // Fade width in percent of each scene's own length: 0.25 s of 3.5 s is 7.14
                    // points, so alpha reaches 1 by 7.14% and falls from 92.86%.
                    float edgeW = SlideTime / MoreSecs[e] * 100f;
                    float alpha = e == cur ? Mathf.Min(1f, Mathf.Min(p / edgeW, (100f - p) / edgeW)) : 0f;
                    scenes[e].alpha = Mathf.Clamp01(alpha);
                    if (e == cur) runs[e](p);
                }
            });
        }

        /// <summary>
        /// Returns the icon of the first status effect whose name contains the given word, ignoring
        /// case. Returns null when ObjectDB or its list is not ready or nothing matches.
        /// </summary>
        private static Sprite StatusIcon(string name)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_StatusEffects == null) return null;
            foreach (StatusEffect effect in db.m_StatusEffects)
            {
                if (effect != null && effect.m_icon != null && effect.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                    return effect.m_icon;
            }
            return null;
        }

        /// <summary>
        /// Draws all three HUD layouts on one backdrop styled like a bag slot, then cross-fades
        /// between them. Each pieces entry holds, per layout, x, y, width and height from the
        /// bottom-left; the entry after the seven coloured pieces places the hotbar. The hotbar is
        /// two small crosses of 7-unit slots.
        /// </summary>
        private static void AnimHud(Transform card, Transform screen, TMP_Text like)
        {
            Vector2 mid = new Vector2(0.5f, 0.5f);
            Vector2 corner = Vector2.zero;
            Image back = Hints.Img(Hints.New("panel", screen), null, new Color(0f, 0f, 0f, 0.5f));
            SlotLook(back);
            Hints.Place(back.gameObject, mid, mid, mid, new Vector2(0f, 12f), new Vector2(236f, WireH));
            float scale = Mathf.Min(0.9f, 248f / 270f);
            float[][,] pieces = new float[][,]
            {
                new float[,] { { 6f, 6f, 6f, 34f }, { 6f, 6f, 6f, 34f }, { 6f, 114f, 60f, 5f } },
                new float[,] { { 15f, 6f, 7f, 7f }, { 15f, 6f, 7f, 7f }, { 6f, 122f, 7f, 7f } },
                new float[,] { { 15f, 15f, 7f, 7f }, { 15f, 15f, 7f, 7f }, { 15f, 122f, 7f, 7f } },
                new float[,] { { 15f, 24f, 7f, 7f }, { 15f, 24f, 7f, 7f }, { 24f, 122f, 7f, 7f } },
                new float[,] { { 106f, 32f, 28f, 3f }, { 106f, 36f, 28f, 3f }, { 106f, 32f, 28f, 3f } },
                new float[,] { { 204f, 99f, 30f, 30f }, { 204f, 6f, 30f, 30f }, { 204f, 6f, 30f, 30f } },
                new float[,] { { 205f, 100f, 28f, 28f }, { 205f, 7f, 28f, 28f }, { 205f, 7f, 28f, 28f } },
                new float[,] { { 182f, 6f, 52f, 23f }, { 94f, 6f, 52f, 23f }, { 6f, 6f, 52f, 23f } }
            };
            Color[] colors = new Color[] { Red, Food, Food, Food, Stam, MapEdge, MapFill };
            float[,] cross = new float[,] { { 1f, 2f }, { 0f, 1f }, { 2f, 1f }, { 1f, 0f } };
            CanvasGroup[] layouts = new CanvasGroup[3];
            for (int i = 0; i < 3; i++)
            {
                GameObject layout = Hints.New("layout" + i, back.transform);
                RectTransform layoutRt = Hints.Place(layout, mid, mid, mid, Vector2.zero, new Vector2(240f, 135f));
                layoutRt.localScale = new Vector3(scale, scale, 1f);
                layouts[i] = layout.AddComponent<CanvasGroup>();
                layouts[i].alpha = i == 0 ? 1f : 0f;
                for (int m = 0; m < colors.Length; m++)
                {
                    Image piece = Hints.Img(Hints.New("piece", layout.transform), Rounded(), colors[m]);
                    piece.type = Image.Type.Sliced;
                    Hints.Place(piece.gameObject, corner, corner, corner, new Vector2(pieces[m][i, 0], pieces[m][i, 1]), new Vector2(pieces[m][i, 2], pieces[m][i, 3]));
                }
                GameObject hotbar = Hints.New("hotbar", layout.transform);
                float[,] hotbarAt = pieces[colors.Length];
                Hints.Place(hotbar, corner, corner, corner, new Vector2(hotbarAt[i, 0], hotbarAt[i, 1]), new Vector2(52f, 23f));
                for (int half = 0; half < 2; half++)
                {
                    for (int r = 0; r < 4; r++)
                    {
                        Image slot = Hints.Img(Hints.New("slot", hotbar.transform), Rounded(), Slot);
                        slot.type = Image.Type.Sliced;
                        Hints.Place(slot.gameObject, corner, corner, corner, new Vector2(half * 29f + cross[r, 0] * 8f, cross[r, 1] * 8f), new Vector2(7f, 7f));
                    }
                }
            }
            TMP_Text[] names = new TMP_Text[3];
            for (int u = 0; u < 3; u++)
                names[u] = AnimText(screen, like, PresetNames[u], new Vector2(0f, LabelY), 16f, true);
            splashAnims.Add(t =>
            {
                // Runs once over 5.4 s, matching this card's duration, and holds at the end.
                // Layout 2 fades in from 14 to 26 percent and layout 3 from 54 to 66. At t = 1.08
                // s, p is 20 and layouts 1 and 2 are each at 0.5.
                float p = Mathf.Min(100f, t / 5.4f * 100f);
                float second = p < 14f ? 0f : p < 26f ? Ease((p - 14f) / 12f) : 1f;
                float third = p < 54f ? 0f : p < 66f ? Ease((p - 54f) / 12f) : 1f;
                layouts[0].alpha = 1f - second;
                layouts[1].alpha = second * (1f - third);
                layouts[2].alpha = third;
                Alpha(names[0], 1f - second);
                Alpha(names[1], second * (1f - third));
                Alpha(names[2], third);
            });
        }

        /// <summary>
        /// Draws one hotbar style as two four-slot groups around x ±half, with the LT glyph between
        /// them, scaled to fit 240 × 128 inside the card screen. Cross is 390 × 182 at scale 0.615,
        /// Compact cross 450 × 120 at 0.533, Row 572 × 85 at 0.42. An unfocused card draws at 70%
        /// alpha.
        /// </summary>
        private static void Bar(Transform card, string style, bool focus)
        {
            GameObject screen = Hints.New("screen", card);
            Hints.Img(screen, null, new Color(0f, 0f, 0f, 0.5f));
            Vector2 topLeft = new Vector2(0f, 1f);
            Vector2 mid = new Vector2(0.5f, 0.5f);
            Hints.Place(screen, topLeft, topLeft, topLeft, new Vector2(12f, -12f), new Vector2(WireW, WireH));
            InventoryGui gui = InventoryGui.instance;
            TMP_Text like = gui != null ? (gui.m_weight != null ? gui.m_weight : gui.m_containerName) : null;
            bool row = style == "Row";
            bool compact = style == "CompactCross";
            float rowHalf = 163f;
            float half = row ? rowHalf : compact ? 132f : 104f;
            float width = 2f * (row ? rowHalf + 96f + 27f : compact ? 225f : 195f);
            float above = row ? 27f : compact ? 60f : 91f;
            float below = row ? 58f : compact ? 60f : 91f;
            float height = above + below;
            float scale = Mathf.Min(240f / width, 128f / height);
            GameObject hotbar = Hints.New("hotbar", screen.transform);
            // Shifts the group by half the difference between below and above so its drawn content
            // sits centred. Cross is symmetric and moves 0; Row moves (58 - 27) / 2 × 0.42 = 6.5.
            RectTransform hotbarRt = Hints.Place(hotbar, mid, mid, mid, new Vector2(0f, (below - above) * 0.5f * scale), new Vector2(width, height));
            hotbarRt.localScale = new Vector3(scale, scale, 1f);
            CanvasGroup fade = hotbar.AddComponent<CanvasGroup>();
            fade.alpha = focus ? 1f : 0.7f;
            Vector2[] rowAt = new Vector2[] { new Vector2(-32f, 0f), new Vector2(32f, 0f), new Vector2(-96f, 0f), new Vector2(96f, 0f) };
            Vector2[] compactAt = new Vector2[] { new Vector2(0f, 33f), new Vector2(0f, -33f), new Vector2(-66f, 0f), new Vector2(66f, 0f) };
            Vector2[] crossAt = new Vector2[] { new Vector2(0f, 64f), new Vector2(0f, -64f), new Vector2(-64f, 0f), new Vector2(64f, 0f) };
            Vector2[] faceAt = new Vector2[] { new Vector2(0f, 15.5f), new Vector2(0f, -15.5f), new Vector2(-15.5f, 0f), new Vector2(15.5f, 0f) };
            for (int side = 0; side < 2; side++)
            {
                Vector2 centre = new Vector2(side == 0 ? -half : half, 0f);
                for (int v = 0; v < 4; v++)
                {
                    Vector2 offset = row ? rowAt[v] : compact ? compactAt[v] : crossAt[v];
                    SampleSlot(hotbar.transform, centre + offset, SampleItems[side * 4 + v], SampleCounts[side * 4 + v], like);
                    string button = side == 0 ? PadButtons[v] : FaceButtons[v];
                    float alpha = 1f;
                    // Row puts each glyph 46 below its slot and Compact at the slot's top-right
                    // corner. Cross only labels the face side, inside the cross, and shows a
                    // single D-pad glyph at the D-pad centre instead.
                    if (row) GlyphAt(hotbar.transform, like, button, centre + offset + new Vector2(0f, -46f), 15f, alpha, null);
                    else if (compact) GlyphAt(hotbar.transform, like, button, centre + offset + new Vector2(21f, 21f), 15f, alpha, null);
                    else if (side == 1) GlyphAt(hotbar.transform, like, button, centre + faceAt[v], 14f, alpha, null);
                }
                if (side == 0 && !row && !compact)
                {
                    string dpad = Hints.DpadGlyph();
                    if (!string.IsNullOrEmpty(dpad)) GlyphAt(hotbar.transform, like, null, centre, 24f, 1f, dpad);
                }
            }
            GlyphAt(hotbar.transform, like, "JoyLTrigger", new Vector2(0f, row ? 0f : compact ? -33f : -64f), 20f, 1f, null);
        }

        /// <summary>
        /// Centred 40 × 40 glyph label. A non-null text replaces the button's glyph.
        /// </summary>
        private static void GlyphAt(Transform parent, TMP_Text like, string button, Vector2 at, float size, float alpha, string text = null)
        {
            Vector2 mid = new Vector2(0.5f, 0.5f);
            TMP_Text glyph = Hints.Text(Hints.New("glyph", parent), like, size, new Color(1f, 1f, 1f, alpha), TextAlignmentOptions.Center);
            Hints.Place(glyph.gameObject, mid, mid, mid, at, new Vector2(40f, 40f));
            glyph.text = text ?? Hints.Glyph(button);
        }

        /// <summary>
        /// A static sample slot with a dark plate, the item icon if one is found, a border and a
        /// stack count printed only for counts above 1.
        /// </summary>
        private static void SampleSlot(Transform parent, Vector2 at, string item, int count, TMP_Text like)
        {
            Vector2 mid = new Vector2(0.5f, 0.5f);
            GameObject slot = Hints.New("slot", parent);
            Hints.Place(slot, mid, mid, mid, at, new Vector2(54f, 54f));
            Hints.Img(slot, Hints.Plate(), new Color(0f, 0f, 0f, 0.5f));
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Sprite sprite = null;
            try
            {
                sprite = drop != null ? drop.m_itemData.GetIcon() : null;
            }
            catch (Exception)
            {
                sprite = null;
            }
            if (sprite != null)
            {
                Image iconImg = Hints.Img(Hints.New("icon", slot.transform), sprite, Color.white);
                iconImg.preserveAspect = true;
                Hints.Place(iconImg.gameObject, mid, mid, mid, Vector2.zero, new Vector2(46f, 46f));
            }
            Image border = Hints.Img(Hints.New("border", slot.transform), Hints.Box(), new Color(1f, 1f, 1f, 0.28f));
            border.type = Image.Type.Sliced;
            Hints.Place(border.gameObject, Vector2.zero, Vector2.one, mid, Vector2.zero, Vector2.zero);
            if (count > 1)
            {
                TMP_Text amount = Hints.Text(Hints.New("count", slot.transform), like, 13f, Color.white, TextAlignmentOptions.Right);
                Hints.Place(amount.gameObject, Vector2.zero, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-4f, 2f), new Vector2(0f, 16f));
                amount.text = count.ToString();
            }
        }

        /// <summary>
        /// Sketches a HUD layout in the 256 × 144 card screen: health, food, stamina and map boxes
        /// placed per preset, and the two hotbar groups in the chosen style. Hotbar sizes are
        /// worked out in whole screen pixels. At 1 pixel per unit a cross has slot 7, pitch 8,
        /// groups 23 wide, a gap of 6 and a total of 52, so Vanilla starts at 256 - 6 - 52 = 198. A
        /// Row has pitch 9 and a total of 74, centred at 91 for BottomHUD.
        /// </summary>
        private static void Wire(Transform card, string preset, string hot, bool focus)
        {
            GameObject screen = Hints.New("screen", card);
            Hints.Img(screen, null, new Color(0f, 0f, 0f, 0.5f));
            Vector2 topLeft = new Vector2(0f, 1f);
            SnapToPixel(Hints.Place(screen, topLeft, topLeft, topLeft, new Vector2(12f, -12f), new Vector2(WireW, WireH)));
            // box and boxPx draw into boxIn with boxLit's alpha, so both must be set before any
            // box is drawn.
            boxIn = screen.transform;
            boxLit = focus;
            if (preset == "ActionRPG")
            {
                for (int c = 0; c < 3; c++) box(Food, 6f + 9f * c, 122f, 7f, 7f);
                box(Red, 6f, 114f, 60f, 5f);
            }
            else
            {
                box(Red, 6f, 6f, 6f, 34f);
                for (int d = 0; d < 3; d++) box(Food, 15f, 6f + 9f * d, 7f, 7f);
            }
            box(Stam, 106f, preset == "BottomHUD" ? 36f : 32f, 28f, 3f);
            float mapY = preset == "Vanilla" ? 99f : 6f;
            box(MapEdge, 204f, mapY, 30f, 30f);
            box(MapFill, 205f, mapY + 1f, 28f, 28f);
            bool row = hot == "Row";
            float k = 1.0666667f * PixelsPerUnit();
            float slot = Mathf.Max(3f, Mathf.Round(7f * k));
            float pitch = slot + Mathf.Max(1f, Mathf.Round((row ? 2f : 1f) * k));
            float gap = Mathf.Round(6f * k);
            int across = row ? 4 : 3;
            float groupW = (across - 1) * pitch + slot;
            float totalW = 2f * groupW + gap;
            float margin = Mathf.Round(6f * k);
            float screenPx = Mathf.Round(WireW * PixelsPerUnit());
            float left = preset == "Vanilla" ? screenPx - margin - totalW : preset == "BottomHUD" ? Mathf.Round((screenPx - totalW) * 0.5f) : margin;
            bool compact = hot == "CompactCross";
            float[,] at = row ? new float[,] { { 0f, 0f }, { 1f, 0f }, { 2f, 0f }, { 3f, 0f } } : compact ? new float[,] { { 1f, 1.1f }, { 0f, 0.55f }, { 2f, 0.55f }, { 1f, 0f } } : new float[,] { { 1f, 2f }, { 0f, 1f }, { 2f, 1f }, { 1f, 0f } };
            for (int u = 0; u < 2; u++)
            {
                for (int v = 0; v < 4; v++)
                    boxPx(Slot, left + u * (groupW + gap) + at[v, 0] * pitch, margin + Mathf.Round(at[v, 1] * pitch), slot, slot);
            }
        }

        /// <summary>
        /// Takes design units from the bottom-left, scales them by 1.0667, rounds to whole pixels
        /// and keeps sizes at least 1 pixel. At 1.5 pixels per unit, x 106 becomes round(169.6) =
        /// 170 pixels.
        /// </summary>
        private static void box(Color col, float x, float yb, float w, float h)
        {
            float k = 1.0666667f;
            float ppu = PixelsPerUnit();
            boxPx(col, Mathf.Round(x * k * ppu), Mathf.Round(yb * k * ppu), Mathf.Max(1f, Mathf.Round(w * k * ppu)), Mathf.Max(1f, Mathf.Round(h * k * ppu)));
        }

        /// <summary>
        /// Divides pixel values back into local units, so each box edge lands on a whole pixel.
        /// Boxes on an unfocused card draw at 70% alpha.
        /// </summary>
        private static void boxPx(Color col, float xPx, float yPx, float wPx, float hPx)
        {
            float ppu = PixelsPerUnit();
            Image piece = Hints.Img(Hints.New("b", boxIn), Rounded(), boxLit ? col : new Color(col.r, col.g, col.b, 0.7f));
            piece.type = Image.Type.Sliced;
            Vector2 corner = Vector2.zero;
            Hints.Place(piece.gameObject, corner, corner, corner, new Vector2(xPx / ppu, yPx / ppu), new Vector2(wPx / ppu, hPx / ppu));
        }

        /// <summary>
        /// The screen's world X scale taken as pixels per local unit. It falls back to 1 when the
        /// screen is missing, the scale is near zero or it is not a number, because NaN fails the
        /// &gt; test.
        /// </summary>
        private static float PixelsPerUnit()
        {
            float ppu = boxIn != null ? Mathf.Abs(boxIn.lossyScale.x) : 1f;
            if (!(ppu > 0.0001f)) return 1f;
            return ppu;
        }

        /// <summary>
        /// Builds and caches an 8 × 8 white square whose corners round off with a radius of about 3
        /// pixels. Its 3-pixel borders let sliced images stretch the middle and keep the corners
        /// crisp at any size.
        /// </summary>
        private static Sprite Rounded()
        {
            if (rounded != null) return rounded;
            Texture2D tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[64];
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    float dx = Mathf.Max(0f, Mathf.Max(3f - (x + 0.5f), x + 0.5f - 5f));
                    float dy = Mathf.Max(0f, Mathf.Max(3f - (y + 0.5f), y + 0.5f - 5f));
                    float k = Mathf.Clamp01(3.5f - Mathf.Sqrt(dx * dx + dy * dy));
                    pixels[y * 8 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(k * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            rounded = Sprite.Create(tex, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, new Vector4(3f, 3f, 3f, 3f));
            return rounded;
        }

        /// <summary>
        /// Gives im the bag slot's sprite, material and pixel scale, sliced only if that sprite has
        /// borders. Without a slot sprite it uses the rounded square, sliced.
        /// </summary>
        private static void SlotLook(Image im)
        {
            InventoryGui gui = InventoryGui.instance;
            GameObject prefab = gui != null && gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
            Image source = prefab != null ? prefab.GetComponent<Image>() : null;
            if (source == null || source.sprite == null)
            {
                im.sprite = Rounded();
                im.type = Image.Type.Sliced;
                return;
            }
            im.sprite = source.sprite;
            im.type = source.sprite.border.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple;
            im.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            im.material = source.material;
        }

        /// <summary>
        /// Moves the rect so its bottom-left world corner sits on whole units. Shifts below 0.001
        /// are skipped.
        /// </summary>
        private static void SnapToPixel(RectTransform rt)
        {
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Vector3 shift = new Vector3(Mathf.Round(corners[0].x) - corners[0].x, Mathf.Round(corners[0].y) - corners[0].y, 0f);
            if (shift.sqrMagnitude > 1e-06f) rt.position += shift;
        }

        /// <summary>
        /// Handles to the layers MakeSlot creates, so animations can recolour, fill or flash them
        /// without searching the hierarchy.
        /// </summary>
        private class DemoSlot
        {
            public RectTransform rt;
            public Image fill;
            public Image flash;
            public Image bg;
            public Image border;
        }
    }
}
