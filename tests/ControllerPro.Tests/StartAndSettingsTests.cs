/*
 * Starts the plug-in in a temporary game folder and checks what it writes to its settings files,
 * how it reacts to settings changed in the file, in its window or in the game, and what it logs.
 * Play.Start and Play.StartIn return a Script whose Dir holds the config folder. MainCfg, Note and
 * Play.InnerCfg read back the files written there, and the tests assert on their text. Plugin's
 * settings, PlatformPrefs, Harmony patches and Play.Log outlive a single test, so tests that
 * change the game's pref or patch a method restore them in finally blocks. Dir lets a test place a
 * main settings file before the plug-in first reads it.
 */
using System.IO;
using System.Linq;
using System.Threading;
using ControllerPro.Example;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace ControllerPro.Tests
{
    // Start, the two settings files, the preset reset, the settings window, the first-launch pick,
    // the button-hints link, the text sizes and the hitch log.
    public class StartAndSettingsTests
    {
        /// <summary>
        /// File.ReadAllText throws when the file is missing, so a test that expects a file that was
        /// never written fails here.
        /// </summary>
        static string MainCfg(Script s) => File.ReadAllText(Path.Combine(s.Dir, "config", Plugin.Guid + ".cfg"));
        static string Note(Script s) => File.ReadAllText(Path.Combine(s.Dir, "config", Plugin.Guid + ".lastpreset"));

        // A fresh folder whose main settings file already holds the given text.
        static string Dir(string mainCfg)
        {
            // The first 8 hex digits of a new GUID name the folder, so each call gets its own
            // config and one test's files cannot leak into another's.
            string dir = Path.Combine(Path.GetTempPath(), "cp-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            File.WriteAllText(Path.Combine(dir, "config", Plugin.Guid + ".cfg"), mainCfg);
            return dir;
        }

        // A text of the active window named root.
        static TMP_Text Text(string root, string name) =>
            Resources.FindObjectsOfTypeAll(typeof(GameObject)).Cast<GameObject>().First(g => g.name == root && g.activeInHierarchy)
                .GetComponentsInChildren<TMP_Text>().First(t => t.gameObject.name == name);

        /// <summary>
        /// Joins eight look settings with " | " in a fixed order, which the preset reset test
        /// compares as one string.
        /// </summary>
        static string Looks() => string.Join(" | ", Plugin.HotbarStyle.Value, Plugin.BuffStyle.Value, Plugin.BuffPos.Value, Plugin.FeedStyle.Value,
            Plugin.EquipProgress.Value, Plugin.ResourceStyle.Value, Plugin.BottomBarSide.Value, Plugin.ShowMinimap.Value);

        [Fact]
        public void J01_StartWritesBothSettingsFilesAndClearsOldEntries()
        {
            // The prior file holds only an unknown section. After start, that section is gone and
            // the preset is written with Vanilla.
            Script s = Play.StartIn(Dir("[Old section]\nGone = 1\n"));
            Assert.Contains("HUDPreset = Vanilla", MainCfg(s));
            Assert.DoesNotContain("Gone", MainCfg(s));
            Assert.Contains("SecondarySet = true", Play.InnerCfg(s));
            Assert.Contains(s.Plugins[0].Info.Metadata.Name + " 1.0.0 loaded", Play.Log.ToString());
            Assert.True(Harmony.HasAnyPatches(Plugin.Guid));
        }

        [Fact]
        public void J02_PresetChangedBetweenStartsResetsTheLooks()
        {
            Script s = Play.Start("set 1. HUD layout HUDPreset BottomHUD");
            Assert.Equal("BottomHUD", Note(s));
            // Edited in the file while the game was closed.
            File.WriteAllText(Path.Combine(s.Dir, "config", Plugin.Guid + ".cfg"), MainCfg(s).Replace("HUDPreset = BottomHUD", "HUDPreset = ActionRPG"));
            s = Play.StartIn(s.Dir);
            Assert.Contains("HotbarLayout = Cross", MainCfg(s));
            Assert.Contains("BuffsAndDebuffsPosition = TopLeft", Play.InnerCfg(s));
            Assert.Equal("ActionRPG", Note(s));
        }

        [Fact]
        public void J03_SettingsWindowChangesSettingsAndBlocksThePad()
        {
            Script s = Play.Start("pad", "menu", "press JoyBack");
            // To the preset's row, wherever an earlier window left the focus.
            for (int i = 0; i < 16 && !s.Show("about").Contains("Vanilla (the game's HUD"); i++) s.Do("press JoyDPadDown");
            // A changes the preset; neither it nor Menu reaches the game.
            s.Do("down JoyButtonA JoyStart");
            // While A and Menu are held, the input dump lists no pad names and the player takes no
            // input, so the window keeps both presses from the game.
            Assert.DoesNotContain("Joy", s.Show("input"));
            Assert.False(Player.m_localPlayer.GetComponent<PlayerController>().TakeInput());
            s.Do("up JoyButtonA JoyStart", "press JoyButtonB");
            Assert.Contains("HUDPreset = BottomHUD", MainCfg(s));
            Assert.Contains("inactive", s.Show("ControllerPro_Settings"));
        }

        [Fact]
        public void J04_FirstLaunchPickWritesPresetAndHotbar()
        {
            // Waits 2.5 s with the pad active before checking for the first-launch plaque.
            Script s = Play.Start("pad", "wait 2.5");
            Assert.Contains("Begin Setup", s.Show("ControllerPro_HudPickPlaque"));
            s.Do("press JoyButtonY", "wait 0.1", "press JoyButtonA", "press JoyButtonA", "press JoyButtonA", // the splash to its last card
                "press JoyButtonY", "press JoyDPadRight", "press JoyButtonA",                               // Begin, the CompactCross hotbar
                "press JoyDPadRight", "press JoyButtonA");                                                 // Bottom HUD, confirmed
            Assert.Contains("HUDPreset = BottomHUD", MainCfg(s));
            Assert.Contains("HotbarLayout = CompactCross", MainCfg(s));
            Assert.Contains("HudLayoutPickDone = true", Play.InnerCfg(s));
        }

        [Fact]
        public void J15_ButtonHintsFollowTheGamesSetting()
        {
            Script s = Play.Start("pad", "set 3. HUD elements ShowButtonHints false");
            // The KeyHints pref belongs to the game and outlives this test, so the finally block
            // sets it back to 1 whatever the asserts do.
            try
            {
                Assert.Equal(0, PlatformPrefs.GetInt("KeyHints", 1));
                Assert.Contains("CombatHints inactive", s.Show("CombatHints"));
                // The game's own Settings toggle turns its hints back on.
                PlatformPrefs.SetInt("KeyHints", 1);
                // ApplySettings re-reads the pref the way the game's own toggle would, and the
                // plug-in's ShowButtonHints follows it back to true.
                KeyHints.instance.ApplySettings();
                Assert.Contains("ShowButtonHints = true", MainCfg(s));
            }
            finally { PlatformPrefs.SetInt("KeyHints", 1); }
        }

        [Fact]
        public void J17_HeaderAndBodySizesMeasuredFromTheGamesScreens()
        {
            // The game's Settings screen, back to the pause menu and its controller picture, then the window.
            Script s = Play.Start("pad", "settings", "press JoyButtonB", "press JoyBack");
            Assert.Contains("HeaderSize = 18", Play.InnerCfg(s));
            Assert.Contains("BodySize = 18", Play.InnerCfg(s));
            Assert.Equal(18f, Text("ControllerPro_Settings", "title").fontSize, 2);
            // The group label is 0.8 of the body size: 18 × 0.8 = 14.4, compared to 2 decimal
            // places.
            Assert.Equal(18f * 0.8f, Text("ControllerPro_Settings", "group").fontSize, 2);
            s.Run("press JoyButtonB");   // closed, so the next test's first frames are not blocked
        }

        /// <summary>
        /// Patched in as a prefix on MapPlace.Tick, it adds 20 ms to every minimap tick, so the
        /// hitch log should name the minimap as the slow part.
        /// </summary>
        static void Slow() => Thread.Sleep(20);

        [Fact]
        public void J40_LongFrameWithSlowPluginWorkIsLogged()
        {
            Script s = Play.Start("pad", "wait 0.5");
            var h = new Harmony("T1.slow");
            h.Patch(AccessTools.Method("ControllerPro.MapPlace:Tick"), prefix: new HarmonyMethod(typeof(StartAndSettingsTests), nameof(Slow)));
            // A 16 ms frame is followed by a 100 ms one, which is the frame the log reports. The
            // patch is removed under its own id in finally, so later tests run without the delay.
            try { s.Do("frame 0.016", "frame 0.1"); }
            finally { h.UnpatchAll("T1.slow"); }
            Assert.Contains("Performance: hitch, the frame took 100 ms", Play.Log.ToString());
            Assert.Contains("(most in minimap:", Play.Log.ToString());
        }

        [Fact]
        public void Carry_MovesOldEntriesSkipsBlankAndBadTextAndMaps()
        {
            // The prior file's [HUD Style] Preset must arrive as HUDPreset, the blank HotbarStyle
            // is skipped, SwapDpadActions = sometimes is not a boolean and is dropped, and the [2.
            // Hotbar] entries are kept.
            Script s = Play.StartIn(Dir("[HUD Style]\nPreset = ActionRPG\n[Controller Hotbar]\nHotbarStyle =\nSwapDpadActions = sometimes\n"
                + "[2. Hotbar]\nHotbarLayout = Row\nSwapDpadItemsAndLTActions = true\n"));
            Assert.Contains("HUDPreset = ActionRPG", MainCfg(s));
            Assert.Contains("HotbarLayout = Row", MainCfg(s));
            Assert.Contains("SwapDpadItemsAndLTActions = true", MainCfg(s));
            Assert.DoesNotContain("sometimes", MainCfg(s));
            // The in-between build's word Compact is carried through its map as Detailed.
            s = Play.StartIn(Dir("[2. HUD elements]\nBuffsAndDebuffsStyle = Compact\n"));
            Assert.Contains("BuffsAndDebuffsStyle = Detailed", MainCfg(s));
        }

        [Fact]
        public void ResetStyles_GivesEachPresetItsStartingLooks()
        {
            // Three looks are moved off their start values before BottomHUD is chosen. The first
            // assert shows the reset putting the resource style back to Vanilla, the bar side to
            // Center and the minimap to True.
            Script s = Play.Start("set HUD Style - Settings ResourceBarStyle Horizontal", "set HUD Style - Settings BottomHUDPosition Right",
                "set HUD Style - Settings ShowMinimap false", "set 1. HUD layout HUDPreset BottomHUD");
            Assert.Equal("Row | Detailed | TopRight (Vanilla) | New | Ring | Vanilla | Center | True", Looks());
            // Each later preset resets the looks again. ActionRPG differs from BottomHUD only in
            // the Cross hotbar and the TopLeft buffs.
            s.Do("set 1. HUD layout HUDPreset ActionRPG");
            Assert.Equal("Cross | Detailed | TopLeft | New | Ring | Vanilla | Center | True", Looks());
            s.Do("set 1. HUD layout HUDPreset Vanilla");
            Assert.Equal("Cross | Slim | TopRight (Vanilla) | Vanilla | Vanilla | Vanilla | Center | True", Looks());
        }
    }
}
