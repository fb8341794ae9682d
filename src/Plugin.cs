using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ControllerPro
{
    [BepInPlugin(Guid, "Controller Support Plus", Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This string is the BepInEx plugin id, which also names the main settings file, the
        /// Harmony id and the preset note file. Changing it leaves all three behind.
        /// </summary>
        public const string Guid = "fenbevex.controllersupportplus";
        public const string Version = "1.0.0";

        public static ConfigEntry<string> HudPreset;      // Vanilla / BottomHUD / ActionRPG
        public static ConfigEntry<string> ResourceStyle;  // each preset supports a sensible choice
        public static ConfigEntry<string> HotbarStyle;    // Cross / CompactCross / Row
        public static ConfigEntry<string> BottomBarSide;  // Center / Right, BottomHUD only
        public static ConfigEntry<string> RpgMap;         // Top / Bottom, ActionRPG only
        public static ConfigEntry<string> FeedStyle;      // Vanilla / New

        public static ConfigEntry<string> BuffStyle;      // Vanilla / Detailed / Slim
        public static ConfigEntry<string> BuffPos;        // where the slim buffs sit
        public static ConfigEntry<bool> ShowMinimap;      // the small minimap on the controller
        public static ConfigEntry<bool> ShowButtonHints;  // the game's button hints on the controller
        // Setting sections
        const string SecHotbar = "Controller Hotbar";
        const string SecStyle = "HUD Style";
        const string SecLayout = "HUD Style - Settings";
        const string SecHold = "Button Hold";
        const string SecCursor = "Controller Cursor";
        const string SecInvGuide = "Inventory Button Guide";
        const string SecPlayGuide = "Gameplay Button Guide";
        // ==================== kept in internal-settings.cfg ====================
        // General
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> ReplaceVanillaTriggers;
        // Hotbar and layout
        public static ConfigEntry<bool> FavEnabled;
        /// <summary>
        /// Read when the strip is built. Its description says a change takes effect on the next
        /// start.
        /// </summary>
        public static ConfigEntry<bool> GamePanelStyle;
        public static ConfigEntry<bool> HideHotbar;
        public static ConfigEntry<bool> StripBackground;
        public static ConfigEntry<bool> FavSecondary;      // second set of four while LT is held
        public static ConfigEntry<bool> StackHudHints;     // stack the game's gameplay hints under the minimap
        public static ConfigEntry<bool> FavMarkers;        // D-key markers on items in the bag
        public static ConfigEntry<float> HudHintsGap;      // space between the minimap and the first hint
        public static ConfigEntry<float> HudHintsSpacing;  // space between the stacked hints
        public static ConfigEntry<bool> LtInSetMiddle;
        public static ConfigEntry<bool> FavAssignSound;
        public static ConfigEntry<float> FavFlash;
        public static ConfigEntry<float> FavScale;
        public static ConfigEntry<float> FavDownHold;
        public static ConfigEntry<bool> HideHud;
        // Controls
        public static ConfigEntry<bool> ProLayout;
        public static ConfigEntry<bool> RemapDodge;
        public static ConfigEntry<bool> SheatheOnRs;
        public static ConfigEntry<bool> ObjectSlots;
        public static ConfigEntry<bool> PowerChord;
        public static ConfigEntry<float> SneakHold;
        public static ConfigEntry<float> ChordWindow;
        public static ConfigEntry<float> ChordGrace;
        // Cursor
        public static ConfigEntry<float> CursorSlotSpeed;
        public static ConfigEntry<float> CursorPanelSpeed;
        public static ConfigEntry<float> CursorTravelSpeed;
        public static ConfigEntry<bool> CursorEnabled;
        public static ConfigEntry<float> ScrollSpeed;
        // Hint strip
        public static ConfigEntry<bool> ShowHints;
        public static ConfigEntry<bool> HideVanillaHints;
        public static ConfigEntry<float> HintOffsetY;
        public static ConfigEntry<float> HintPadding;
        public static ConfigEntry<float> HintScale;
        public static ConfigEntry<float> StripExtraWidth;
        public static ConfigEntry<float> GlyphSize;
        public static ConfigEntry<bool> FavDimSprint;
        public static ConfigEntry<bool> DimPanels;         // darken the panels that are not in use
        public static ConfigEntry<float> DimStrength;
        public static ConfigEntry<bool> DotCrosshair;
        public static ConfigEntry<bool> EquipRingLabel;    // the action's name, beside the ring
        public static ConfigEntry<string> EquipProgress;   // Ring / Vanilla
        public static ConfigEntry<string> EquipRingFor;    // Everything / VanillaBarsOnly, with the ring
        public static ConfigEntry<bool> HudOnKbm;
        public static ConfigEntry<bool> LtSelectSettings;
        public static ConfigEntry<bool> SwapDpadActions;
        public static ConfigEntry<bool> HudPickSeen;       // the one-time style pick has been shown once
        // Button hold and split slider
        public static ConfigEntry<float> HoldShort;
        public static ConfigEntry<float> HoldLong;
        public static ConfigEntry<float> RingDelay;
        public static ConfigEntry<float> RingFullBeat;
        public static ConfigEntry<float> SliderStartSpeed;
        public static ConfigEntry<float> SliderMaxSpeed;
        public static ConfigEntry<int> DpadStep;
                                                           // Behind the scenes
        static ConfigFile Internal;
        public static ConfigEntry<float> WheelHintsExtra;  // the extra distance behind the radial wheel's button guide
        public static ConfigEntry<float> WheelReachSeen;   // the largest a radial wheel has been drawn
        // The Settings screen text sizes, measured from the game's own screens (0 until measured)
        public static ConfigEntry<float> HeaderSeen;       // the game's "Settings" label, in HUD units
        public static ConfigEntry<float> BodySeen;         // the pause menu's controller-picture labels, in HUD units
        // ==================== statics ====================
        public static ManualLogSource Log;
        static Plugin self;
        /// <summary>The old settings file's value for this entry, if it had one, moved to wherever it belongs; the old entry is then removed from BepInEx's file, so
        /// nothing keeps saving it there.</summary>
        void Carry<T>(string sec, string key, ConfigEntry<T> to, Func<string, string> map = null)
        {
            // Binding the old key with an empty default makes BepInEx hand back whatever text the
            // file held for it. Removing it straight away keeps the next save from writing it
            // back. It is removed even when its text then fails to convert.
            var old = Config.Bind(sec, key, "", "old");
            string s = old.Value == null ? "" : old.Value.Trim();
            Config.Remove(old.Definition);
            // An absent or blank old entry leaves the target with the value it already has, and
            // map is never called for it.
            if (s.Length == 0) return;
            if (map != null) s = map(s);
            try
            {
                // The text is converted as TOML into the target's type. Text that does not convert
                // throws and is ignored, so the target keeps its current value.
                to.Value = (T)TomlTypeConverter.ConvertToValue(s, typeof(T));
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Order of steps: visible settings, then carries from the older files, then the internal
        /// file, then clearing old entries, then the preset check, then saving, then patching. Each
        /// step relies on the ones before it.
        /// </summary>
        void Awake()
        {
            self = this;
            Log = Logger;

            // ---------------- visible settings: the looks, in four sections ----------------
            HudPreset = Config.Bind("1. HUD layout", "HUDPreset", "Vanilla",
                new ConfigDescription("Vanilla (the game's HUD as it is), BottomHUD (resource bars bottom left, hotbar bottom centre, minimap bottom right) or ActionRPG (resource bars top left, hotbar bottom left, minimap top right). Each preset sets its own good starting choices for the styles below.",
                    new AcceptableValueList<string>("Vanilla", "BottomHUD", "ActionRPG")));
            HotbarStyle = Config.Bind("2. Hotbar", "HotbarLayout", "Cross",
                new ConfigDescription("How the Controller Hotbar looks: Cross, CompactCross or Row.",
                    new AcceptableValueList<string>("Cross", "CompactCross", "Row")));
            SwapDpadActions = Config.Bind("2. Hotbar", "SwapDpadItemsAndLTActions", false,
                "Off: the D-pad uses hotbar items 1-4 and LT + D-pad does the actions (consumables, emotes, hammer, sit). On: the other way round.");

            ShowButtonHints = Config.Bind("3. HUD elements", "ShowButtonHints", true,
                "Show the game's button hints (Attack, Block, Dodge, the build hints, the radial wheel's hints) on the controller.");
            // An earlier build called the Detailed style Compact: the file is read as text before the binding below drops that word.
            bool detailed = false;
            try
            {
                // Any read error counts as not Detailed and leaves the binding's own handling in
                // place.
                detailed = File.Exists(Config.ConfigFilePath)
                    && System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(Config.ConfigFilePath), @"BuffsAndDebuffsStyle\s*=\s*Compact");
            }
            catch (Exception) { }
            BuffStyle = Config.Bind("3. HUD elements", "BuffsAndDebuffsStyle", "Slim",
                new ConfigDescription("Bottom HUD and Action RPG: Vanilla (the game's own), Detailed (small boxes with a green frame for buffs, red for debuffs, grey for neutral ones) or Slim (floating icons, a red arrow on debuffs).",
                    new AcceptableValueList<string>("Vanilla", "Detailed", "Slim")));
            // This runs after the binding, so it overrides whatever value the binding settled on.
            if (detailed) BuffStyle.Value = "Detailed"; // a setting carried from the earlier Compact word
            FeedStyle = Config.Bind("3. HUD elements", "PickUpNotificationStyle", "Vanilla",
                new ConfigDescription("New (Modern: the mod's pickup list at the right edge) or Vanilla (the game's own message in the top left).",
                    new AcceptableValueList<string>("New", "Vanilla")));
            EquipProgress = Config.Bind("3. HUD elements", "EquipProgressBarStyle", "Vanilla",
                new ConfigDescription("Ring (Radial progress: a ring around the crosshair) or Vanilla (the game's own bar).",
                    new AcceptableValueList<string>("Ring", "Vanilla")));
            LtSelectSettings = Config.Bind("4. Input and compatibility", "LTSelectOpensSettings", false,
                "LT + Select opens the Controller Support Plus Settings straight from play, instead of the chat.");
            HudOnKbm = Config.Bind("4. Input and compatibility", "KeepHUDLayoutOnKeyboardAndMouse", false,
                "Keep the HUD preset's layout while using keyboard and mouse.");

            // The old settings file's values, by name in each section, moved to where they belong
            Carry("HUD Style", "Preset", HudPreset);
            Carry("Controller Hotbar", "HotbarStyle", HotbarStyle);
            Carry("HUD Style - Settings", "ShowButtonGuide", ShowButtonHints);
            Carry("HUD Style - Settings", "BuffsAndDebuffs", BuffStyle);
            Carry("HUD Style - Settings", "PickUpNotificationStyle", FeedStyle);
            Carry("Crosshair", "EquipProgressBar", EquipProgress);
            Carry("HUD Style - Settings", "LTSelectOpensSettings", LtSelectSettings);
            Carry("Controller Hotbar", "SwapDpadActions", SwapDpadActions);
            Carry("HUD Style - Settings", "ApplyHudPresetToKeyboardAndMouse", HudOnKbm);
            // Settings begun on an in-between build fit the sections as well
            Carry("2. HUD elements", "HotbarLayout", HotbarStyle);
            Carry("3. Input and compatibility", "SwapDpadItemsAndLTActions", SwapDpadActions);
            Carry("2. HUD elements", "ButtonHints", ShowButtonHints);
            // This is subscribed after the last Carry into ShowButtonHints, so carried values do not
            // call HintsLink.FromMod during Awake. A Carry into ShowButtonHints placed below this
            // line would call it.
            ShowButtonHints.SettingChanged += (_, __) => HintsLink.FromMod();
            // The in-between build still had the earlier word Compact for Detailed.
            Carry("2. HUD elements", "BuffsAndDebuffsStyle", BuffStyle, s => s == "Compact" ? "Detailed" : s);
            Carry("2. HUD elements", "PickUpNotificationStyle", FeedStyle);
            Carry("2. HUD elements", "EquipProgressBarStyle", EquipProgress);
            Carry("3. Input and compatibility", "LTSelectOpensSettings", LtSelectSettings);
            Carry("3. Input and compatibility", "KeepHUDLayoutOnKeyboardAndMouse", HudOnKbm);
            // A preset name that is not known falls back to Vanilla.
            if (HudPreset.Value != "Vanilla" && HudPreset.Value != "BottomHUD" && HudPreset.Value != "ActionRPG")
                HudPreset.Value = "Vanilla";
            // The internal file sits beside the plugin's assembly, not in BepInEx's config folder.
            // The true argument saves it as soon as it is created.
            Internal = new ConfigFile(Path.Combine(Path.GetDirectoryName(Info.Location), "internal-settings.cfg"), true, Info.Metadata);
            FavEnabled = Internal.Bind(SecHotbar, "Enabled", true, "D-pad favorites. While on, the D-pad no longer cycles the hotbar.");
            FavSecondary = Internal.Bind(SecHotbar, "SecondarySet", true,
                "A second set of four favorites on the face buttons while LT is held. While it is on, LT no longer opens the radial menu or stows the weapon. Only works in the Alternative 1 controller layout, where LT is not block.");
            HideHotbar = Internal.Bind(SecHotbar, "HideVanillaHotbar", true,
                "Hide Valheim's own hotbar (the row of 8 at the top left) while the Controller Hotbar is in use. Not the Controller Hotbar itself. The same items are still the first row of the inventory.");
            FavMarkers = Internal.Bind(SecHotbar, "MarkItemsInBag", true,
                "On the controller, show the Controller Hotbar button an item is on in its bag slot's top left corner, in place of the game's number keys (which are hidden on the controller).");
            FavScale = Internal.Bind(SecHotbar, "ClusterScale", 1f, "Size of the favorites cluster.");
            FavDownHold = Internal.Bind(SecHotbar, "DownHoldSeconds", 0.4f,
                "With a favorite on D-pad down: tap uses the favorite, holding this long does the vanilla D-pad down action instead.");
            FavFlash = Internal.Bind(SecHotbar, "EquippedFlashSeconds", 0.3f,
                "Length of the white flash on a favorite the moment its item finishes equipping. 0 turns it off.");
            LtInSetMiddle = Internal.Bind(SecHotbar, "LTInFaceSetMiddle", false,
                "Cross and compact cross only. Off (since 0.90.0): LT sits at the bottom between the two sets, as in the row, with the face glyphs at 30% until it is held. On (the archived look): LT in the middle of the face-button set, fading out while held, the face glyphs only while it is held.");
            FavAssignSound = Internal.Bind(SecHotbar, "AssignSound", true,
                "Play the game's equip sound when an item is put on a favorite in the assign overlay.");
            FavDimSprint = Internal.Bind(SecHotbar, "DimWhileSprinting", true,
                "Favorites do not respond while sprinting; pressing one flashes it red. (The name is from when the cluster also dimmed. It no longer does.)");

            ResourceStyle = Internal.Bind(SecLayout, "ResourceBarStyle", "Vanilla",
                new ConfigDescription("Your preferred resource bars: Vanilla (the game's own), Horizontal (the mod's horizontal bars for health, stamina and eitr, grouped with the food and the Forsaken power) or Mixed (the same group, but stamina and eitr stay the game's own bars, in their place). Used where the preset supports it: Bottom HUD supports all three; Action RPG supports Horizontal and Mixed, and uses Mixed when this is Vanilla (the game's own health and food cannot go to the top left); the Vanilla preset always uses the game's own.",
                    new AcceptableValueList<string>("Vanilla", "Horizontal", "Mixed")));
            BottomBarSide = Internal.Bind(SecLayout, "BottomHUDPosition", "Center",
                new ConfigDescription("Bottom HUD only: where the Controller Hotbar (the action bar) sits, Center (bottom centre, with the game's stamina bar lifted above it) or Right (bottom right, just left of the minimap). The other presets ignore it.",
                    new AcceptableValueList<string>("Center", "Right")));
            RpgMap = Internal.Bind(SecLayout, "ActionRPGMinimapPosition", "Bottom",
                new ConfigDescription("Action RPG only: the minimap at the Top right (its gameplay hints under it) or the Bottom right (the hints above it, reading upward). The other presets ignore it.",
                new AcceptableValueList<string>("Top", "Bottom")));
            WheelHintsExtra = Internal.Bind(SecPlayGuide, "WheelHintsExtraDistance", 0f,
                "How much further out from the radial wheel's centre its button guide sits, on top of the wheel's own size. The same for every wheel.");
            HeaderSeen = Internal.Bind("Text styles", "HeaderSize", 0f,
                "Set by the mod: how tall the game's own Settings screen labels are, in HUD units (so it follows the resolution), measured when that screen is open. The Header text style is drawn at this size. 0 to measure again.");
            BodySeen = Internal.Bind("Text styles", "BodySize", 0f,
                "Set by the mod: how tall the labels on the pause menu's controller picture are, in HUD units (so it follows the resolution), measured while that picture shows. The Body text style is drawn at this size. 0 to measure again.");
            // Left by an earlier version, which measured these from its own screens, nothing read and written by this one.
            foreach (string gone in new[] { "HeaderScreenSize", "BodyScreenSize" })
            {
                var stale = Internal.Bind("Text styles", gone, 0f, "old");
                Internal.Remove(stale.Definition);
            }
            WheelReachSeen = Internal.Bind(SecPlayGuide, "WheelReachSeen", 0f,
                "Set by the mod: the widest a radial wheel has been drawn, from its centre. The wheel's button guide sits beyond it. 0 to measure again.");
            HudPickSeen = Internal.Bind(SecLayout, "HudLayoutPickDone", false,
                "Set by the mod: true once a HUD layout has been confirmed in the first-launch pick, so its plaque does not show again. false shows the plaque again. The pick can always be opened from Controller Support Plus Settings.");
            ShowMinimap = Internal.Bind(SecLayout, "ShowMinimap", true,
                "Show the small minimap on the controller, in every preset. Off hides it; its gameplay hints move up into its place and the status effects into the corner.");
            BuffPos = Internal.Bind(SecLayout, "BuffsAndDebuffsPosition", "TopRight (Vanilla)",
                new ConfigDescription("Where the slim buffs and debuffs sit: TopRight (Vanilla) (where the game has them), TopLeft (in the resource bars group, between the bars and the Forsaken power; needs Horizontal or Mixed bars, and in Bottom HUD that group is in the bottom left), BottomRight (just left of the minimap, lined up with its bottom; beside it at the top when the minimap is at the top), BottomLeft (a column in the bottom left corner reading upward, above the hotbar or the resource bars when they are there) or BottomCenter (a centred row at the bottom, above the hotbar and the game's stamina bar when they are there). A place the layout cannot give falls back to TopRight.",
                    new AcceptableValueList<string>("TopRight (Vanilla)", "TopLeft", "BottomRight", "BottomLeft", "BottomCenter")));
            ProLayout = Internal.Bind("Controls", "UseProLayout", true,
                "Use the PRO controller layout: the game's Alternative 1 layout with the mod's remaps on top. It is also a fourth choice in the game's own controller layout setting, which is the easier place to change it. Picking Classic, Alternative 1 or Alternative 2 there turns this off.");
            RemapDodge = Internal.Bind("Controls", "DodgeAndSneakOnB", true,
                "PRO layout only: tapping B dodges on its own (no need to hold block), and holding B toggles sneak.");
            SheatheOnRs = Internal.Bind("Controls", "SheatheOnRightStick", true,
                "PRO layout only: clicking the right stick puts away the weapon or tool in hand, or takes it back out (the game's own sheathe), instead of sneaking. Only while DodgeAndSneakOnB is on, so sneak stays on holding B. With the hammer out the click stays the game's own.");
            ObjectSlots = Internal.Bind("Controls", "ObjectSlots", true,
                "On the controller, using a mannequin, an item stand, an item frame or a boss altar opens the bag with the object's slots under it, like a chest. RT puts the focused item on it at once, RT on its slots takes it back. Items that cannot go on it are greyed. Every rule is the object's own.");
            SneakHold = Internal.Bind("Controls", "SneakHoldSeconds", 0.35f,
                "How long B is held before it toggles sneak instead of dodging.");
            PowerChord = Internal.Bind("Controls", "ForsakenPowerOnLBAndRB", true,
                "PRO layout only: pressing LB and RB together uses the Forsaken power.");
            ChordWindow = Internal.Bind("Controls", "TogetherWindowSeconds", 0.12f,
                "How close together LB and RB must be pressed to count as pressed together. Holding one and pressing the other later is not the combination.");
            ChordGrace = Internal.Bind("Controls", "RBWaitSeconds", 0.05f,
                "While a Forsaken power is ready, RB waits this long before doing its own job, to see whether LB joins it. Without it, pressing RB a hair before LB starts an attack. 0 turns the wait off.");

            // ---------------- the rest: no reason to open the file, kept in the internal file ----------------
            Enabled = Internal.Bind("General", "Enabled", true,
                "Master switch. The mod only acts while a controller is the active input; it steps aside as soon as keyboard or mouse is used.");
            ReplaceVanillaTriggers = Internal.Bind("General", "ReplaceVanillaTriggerCombos", true,
                "Turns off vanilla LT+A (split), RT+A (drop) and LT+X (move) inside the inventory, so LT can be the modifier layer.");
            DotCrosshair = Internal.Bind("Crosshair", "DotCrosshair", true,
                "On the controller, show a small dot in the middle of the screen instead of the game's cross. With keyboard or mouse the cross comes back.");
            EquipRingFor = Internal.Bind("Crosshair", "EquipRingShowsFor", "Everything",
                new ConfigDescription("With the Ring: Everything (every equip, unequip or reload that takes any time) or VanillaBarsOnly (only the longer ones the game shows its own bar for, over half a second).",
                    new AcceptableValueList<string>("Everything", "VanillaBarsOnly")));
            EquipRingLabel = Internal.Bind("Crosshair", "EquipRingLabel", true,
                "With the Ring: show the action's name (Equipping ...) to the right of the ring, for the actions the game shows its own bar for. It fades out while the game shows a prompt by the crosshair.");
            CursorEnabled = Internal.Bind(SecCursor, "Enabled", true,
                "Using the left stick inside the inventory brings up a controller cursor. Using the D-pad puts it away again.");
            CursorSlotSpeed = Internal.Bind(SecCursor, "SpeedOverSlotsAndButtons", 720f,
                "Cursor speed while it is over something that can be pressed. Pixels per second on a 1080-high screen, at full stick.");
            CursorPanelSpeed = Internal.Bind(SecCursor, "SpeedInsidePanels", 1250f,
                "Cursor speed while it is over a panel but not over a slot or button.");
            ScrollSpeed = Internal.Bind(SecCursor, "ListScrollSpeed", 1200f,
                "How fast the right stick scrolls a list in the inventory (the recipe list, a large chest), at full stick. 0 turns it off.");
            CursorTravelSpeed = Internal.Bind(SecCursor, "SpeedBetweenPanels", 3000f,
                "Top cursor speed in the open space between panels. It builds up to this in a fraction of a second.");
            ShowHints = Internal.Bind(SecInvGuide, "ShowHintStrip", true,
                "Show the controller hint strip under the inventory.");
            HideVanillaHints = Internal.Bind(SecInvGuide, "HideVanillaInventoryHints", true,
                "Hide the vanilla inventory hints at the bottom of the screen while the strip is showing.");
            HintOffsetY = Internal.Bind(SecInvGuide, "GapToButtons", 16f,
                "Space between the bottom of the inventory panel's art and the top of the buttons in the guide.");
            HintPadding = Internal.Bind(SecInvGuide, "PaddingTopBottom", 16f,
                "Space above and below the buttons inside the strip.");
            HintScale = Internal.Bind(SecInvGuide, "StripScale", 1f,
                "Size of the strip.");
            StripExtraWidth = Internal.Bind(SecInvGuide, "ExtraWidth", 80f,
                "How much wider than the inventory panel the button guide may run, to the right, so longer labels fit.");
            StripBackground = Internal.Bind(SecInvGuide, "StripBackground", false,
                "Draw the wood panel behind the button guide. Off leaves the guide floating below the inventory. Takes effect the next time the game starts.");
            GlyphSize = Internal.Bind(SecInvGuide, "ButtonGlyphSize", 16f,
                "Size of the button glyphs in the strip. They are the game's own glyphs. Kept small so the hold ring around them stays clearly visible.");
            GamePanelStyle = Internal.Bind(SecInvGuide, "UseGamePanelStyle", true,
                "Give the hint strip the same background art as the inventory panel. Off uses a flat dark bar. Takes effect the next time the game starts.");
            HideHud = Internal.Bind(SecInvGuide, "HideHudBehindInventory", true,
                "On the controller, fade out the rest of the HUD (minimap, health, food, Forsaken power, status effects) while the inventory is open.");
            StackHudHints = Internal.Bind(SecPlayGuide, "StackUnderMinimap", true,
                "On the controller, stack the game's own gameplay hints (Attack, Block, Dodge...) vertically under the minimap, clear of the favorites.");
            HudHintsGap = Internal.Bind(SecPlayGuide, "GapBelowMinimap", 20f,
                "Space between the minimap and the first hint.");
            HudHintsSpacing = Internal.Bind(SecPlayGuide, "SpaceBetweenStackedHints", 12f,
                "Clear space between rows in every stacked button guide: the gameplay hints under the minimap and the hints beside the crafting panel. Both use this one value, so they always match.");
            DimPanels = Internal.Bind("Panels", "DimInactivePanels", true,
                "On the controller, darken the inventory panels that are not the one in use, so the active panel stands out.");
            DimStrength = Internal.Bind("Panels", "DimStrength", 0.5f,
                "How dark an inactive panel gets. 0 is no change, 1 is black.");
            HoldShort = Internal.Bind(SecHold, "ShortHoldSeconds", 0.4f,
                "Hold length for convenience actions (hold Y to split).");
            HoldLong = Internal.Bind(SecHold, "LongHoldSeconds", 0.6f,
                "Hold length for actions that lose items (hold B to drop).");
            RingDelay = Internal.Bind(SecHold, "RingDelaySeconds", 0.18f,
                "Quiet period before the hold ring shows, so a plain tap never flashes it.");
            RingFullBeat = Internal.Bind(SecHold, "FullRingBeatSeconds", 0.08f,
                "How long the completed ring stays on screen before the hold action fires, so the fill is seen to finish.");
            SliderStartSpeed = Internal.Bind("Split slider", "StartSpeed", 6f,
                "Items per second when the stick has just started being held.");
            SliderMaxSpeed = Internal.Bind("Split slider", "MaxSpeed", 60f,
                "Items per second once the stick has been held for about a second.");
            DpadStep = Internal.Bind("Split slider", "DpadStep", 5,
                "Amount D-pad up / down changes the split by.");
            // Carry always reads from the main file, so these two move old main-file entries into
            // the internal file, not from one section of the internal file to another.
            Carry("Controls", "UseProLayout", ProLayout); // the main settings file had this before
            Carry(SecPlayGuide, "WheelReachSeen", WheelReachSeen);
            // This save comes after the two carries above, so their values reach the internal file
            // on this start.
            Internal.Save(); // write the defaults straight away
            // Entries read from the file but no longer bound are kept in OrphanedEntries and written back on save; cleared, the save leaves them out.
            try
            {
                // This runs only after every Carry, because Bind takes a value for an unbound key
                // out of OrphanedEntries; clearing it earlier would lose the old values before
                // they were moved. Missing the property, or getting back a non-dictionary, skips
                // the clear.
                var orph = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var dict = orph != null ? orph.GetValue(Config, null) as System.Collections.IDictionary : null;
                if (dict != null && dict.Count > 0)
                {
                    Log.LogInfo("Settings: " + dict.Count + " old entries cleared out of the settings file");
                    dict.Clear();
                }
            }
            catch (Exception e) { Log.LogWarning("Settings: old entries not cleared: " + e.Message); }

            // ---------------- whenever the preset is switched: its looks start again from the preset's choices ----------------
            HudPreset.SettingChanged += (_, __) => { ResetStyles("the preset was changed to " + HudPreset.Value); NotePreset(); };
            // ...and across restarts: the preset noted at the last start against what it is now.
            string last = "";
            // Trim drops the trailing whitespace or newline that an edited file may carry.
            try { if (File.Exists(PresetNote)) last = File.ReadAllText(PresetNote).Trim(); } catch (Exception) { }
            // An empty note (the first start, or an unreadable file) never resets anything. A
            // preset edited in the file while the game was closed resets the styles here.
            if (last != "" && last != HudPreset.Value)
                ResetStyles("the preset changed from " + last + " to " + HudPreset.Value + " since the last start");
            NotePreset();
            // This saves the carried values and writes the file without the cleared old entries.
            Config.Save();
            // Patching comes after every Bind, so patched code reading entries such as Enabled
            // finds them already set. Patching earlier could reach a null entry.
            new Harmony(Guid).PatchAll(Assembly.GetExecutingAssembly());
            Log.LogInfo("Controller Support Plus " + Version + " loaded");
        }

        // Where the preset in use at the last start is noted.
        static string PresetNote => Path.Combine(Paths.ConfigPath, Guid + ".lastpreset");
        /// <summary>
        /// A write that fails is ignored, and the note keeps its earlier text. The next start then
        /// compares against that text.
        /// </summary>
        static void NotePreset() { try { File.WriteAllText(PresetNote, HudPreset.Value); } catch (Exception) { } }

        /// <summary>The preset's look settings go back to their defaults, then the preset's own starting choices are put on top. The preset itself is left
        /// alone, since it is the thing that was just switched.</summary>
        static void ResetStyles(string why)
        {
            // An entry is written only when it differs from its default, so SettingChanged fires
            // only for real changes. Entries not yet bound are skipped.
            foreach (var e in new ConfigEntryBase[] { ResourceStyle, HotbarStyle, BottomBarSide, RpgMap, ShowMinimap, BuffStyle, BuffPos })
                if (e != null && !Equals(e.BoxedValue, e.DefaultValue)) e.BoxedValue = e.DefaultValue;
            // Bottom HUD starts from the Row hotbar. The other presets keep the default Cross.
            if (PresetBottom && HotbarStyle != null && HotbarStyle.Value != "Row") HotbarStyle.Value = "Row";
            if (PresetActionRpg)
            {
                // On Action RPG the slim buffs start Detailed in the resource group. On Bottom HUD
                // (below) they start Detailed at the default TopRight (Vanilla).
                if (BuffStyle != null) BuffStyle.Value = "Detailed";
                if (BuffPos != null) BuffPos.Value = "TopLeft";
            }
            if (PresetBottom && BuffStyle != null) BuffStyle.Value = "Detailed";
            // FeedStyle and EquipProgress are not in the reset list above. They are set outright
            // here: the game's own look on Vanilla, and the mod's look on either other preset.
            if (FeedStyle != null) FeedStyle.Value = HudPreset.Value == "Vanilla" ? "Vanilla" : "New";
            if (EquipProgress != null) EquipProgress.Value = HudPreset.Value == "Vanilla" ? "Vanilla" : "Ring";
            Log.LogInfo("HUD styles reset to their defaults: " + why);
        }

        /// <summary>The equip ring is in use: the Ring style is picked, the mod is on and a controller is active.</summary>
        public static bool EquipRing => EquipProgress?.Value == "Ring" && Enabled.Value && ZInput.IsGamepadActive();
        /// <summary>On keyboard and mouse, where the setting keeps the layout anyway (every look choice on; the grouped bars' set when the style is vanilla).</summary>
        public static bool KbmPreset => !ZInput.IsGamepadActive() && HudOnKbm != null && HudOnKbm.Value && HudPreset.Value != "Vanilla";
        /// <summary>The HUD layout applies: on the controller, or on keyboard and mouse when the setting keeps it.</summary>
        public static bool LayoutOn => Enabled.Value && (ZInput.IsGamepadActive() || (HudOnKbm != null && HudOnKbm.Value));
        /// <summary>The slim buffs and debuffs are in use, on a look that has them.</summary>
        public static bool SlimBuffs => HudPreset != null && HudPreset.Value != "Vanilla"
            && BuffStyle != null && BuffStyle.Value != "Vanilla";

        /// <summary>The inventory is open and the mod's settings window is not.</summary>
        public static bool BagCovers => InventoryGui.IsVisible() && !ModSettings.Open;
        /// <summary>The Bottom HUD preset is in use.</summary>
        public static bool PresetBottom => HudPreset != null && HudPreset.Value == "BottomHUD";
        public static bool PresetActionRpg => HudPreset != null && HudPreset.Value == "ActionRPG";
        public static bool RowHotbar => HotbarStyle != null && HotbarStyle.Value == "Row";
        public static bool CompactHotbar => HotbarStyle != null && HotbarStyle.Value == "CompactCross";
        /// <summary>Where the Controller Hotbar sits, per preset (Bottom HUD alone has the choice): "Center", "Right" or "Left".</summary>
        public static string HotbarAt => PresetBottom
            ? ((BottomBarSide != null && BottomBarSide.Value == "Right") ? "Right" : "Center")
            : (PresetActionRpg ? "Left" : "Right");
        public static bool HotbarCentred => HotbarAt == "Center";
        public static bool HotbarLeft => HotbarAt == "Left";
        /// <summary>The minimap sits at the bottom right: Bottom HUD, or the Action RPG under the Bottom setting of it.</summary>
        public static bool MinimapBottom => PresetBottom || (PresetActionRpg && RpgMap != null && RpgMap.Value == "Bottom");
        /// <summary>Health, food, (stamina and eitr) and the Forsaken power are grouped by the mod, in one stack: always on Action RPG, and on Bottom HUD
        /// when its resource bar style is not Vanilla.</summary>
        public static bool VitalsGrouped => PresetActionRpg || (PresetBottom && ResourceStyle.Value != "Vanilla");
        /// <summary>Stamina and eitr stay as the game's own bars in a layout that otherwise moves it all (Bottom HUD's and Action RPG's Mixed), grouped with the food
        /// and the Forsaken power, in their place.</summary>
        public static bool VitalsMixed => (PresetBottom && ResourceStyle.Value == "Mixed") || (PresetActionRpg && ResourceStyle.Value != "Horizontal");
        /// <summary>...and on Bottom HUD, as the whole layout's group is in the bottom left as well, the resource bars are too (they are not at the top left there).</summary>
        public static bool VitalsBottomLeft => VitalsGrouped && PresetBottom;

        void Update()
        {
            // Each Lap returns a new mark, so each label below times only the calls since the
            // previous lap.
            Perf.Frame();
            Deposit.Tick();
            long t = Perf.Now();
            try { Favorites.WorldUpdate(); } catch (Exception e) { Core.Fail(e); }
            t = Perf.Lap("hotbar", t);
            try
            {
                // Pro and Remap share one try. An exception in Pro skips Remap for that frame, and
                // Remap.Reset then runs either way.
                Pro.Update();
                Remap.Update();
            }
            catch (Exception e) { Remap.Reset(); Core.Fail(e); }
            t = Perf.Lap("button remaps", t);
            // The build cursor is stopped after an error before the failure is reported.
            try { BuildCursor.Update(); } catch (Exception e) { BuildCursor.Stop(); Core.Fail(e); }
            Perf.Lap("build cursor", t);
        }

        void LateUpdate()
        {
            long t = Perf.Now();
            try { Hints.Arrange(); }
            catch (Exception e) { Core.Fail(e); }
            t = Perf.Lap("button guide", t);
            try { HudBehind.Tick(); }
            catch (Exception e) { Core.Fail(e); }
            try { PickupFeed.Tick(); }
            catch (Exception e) { Log.LogWarning("Pickup feed: " + e.Message); }
            try { Landed.Tick(); }
            catch (Exception e) { Core.Fail(e); }
            try { HoldMark.Tick(); }
            catch (Exception e) { Core.Fail(e); }
            t = Perf.Lap("inventory extras", t);
            try { MapPlace.Tick(); }
            catch (Exception e) { Log.LogWarning("Minimap place: " + e.Message); }
            t = Perf.Lap("minimap", t);
            try { Vitals.Tick(); }
            catch (Exception e) { Vitals.Off(); Log.LogWarning("Vitals: " + e.Message); }
            try { Buffs.Tick(); }
            catch (Exception e) { Buffs.Off(); Log.LogWarning("Buffs: " + e.Message); }
            GameHotbar.Tick();
            // The full exception, with its stack trace, is logged here. The calls around it log
            // only the message. Either failure closes the settings window.
            try { ModSettings.MenuTick(); } catch (Exception e) { ModSettings.Close(); Log.LogWarning("Settings button: " + e); }
            try { ModSettings.LateTick(); } catch (Exception e) { ModSettings.Close(); Log.LogWarning("Settings window: " + e.Message); }
            // LateCheck and Tick share one try, so an exception in LateCheck skips Tick for that
            // frame.
            try { HudPick.LateCheck(); HudPick.Tick(); }
            catch (Exception e) { Log.LogWarning("HUD pick: " + e.Message); }
            try { MessageNudge.Tick(); }
            catch (Exception e) { Log.LogWarning("Message nudge: " + e.Message); }
            // This lap covers everything since the minimap lap: vitals, buffs, the game hotbar,
            // the settings window, the HUD pick and the message nudge.
            t = Perf.Lap("resource bars", t);
            // the right stick scrolls a list only while a cursor is on
            try { if (Cursor.On || BuildCursor.On) Scroll.Hold(); else Scroll.Release(); }
            catch (Exception e) { Scroll.Release(); Core.Fail(e); }
            Perf.Lap("list scrolling", t);
        }
    }
}
