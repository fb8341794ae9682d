using System;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using ControllerPro.Example;
using UnityEngine;
using Xunit;

namespace ControllerPro.Tests
{
    /// <summary>The gameplay HUD (J5-J14, J16), the hotbar's branches and the message nudge.</summary>
    public class HudTests
    {
        const string Preset = "set 1. HUD layout HUDPreset ";

        // The named object's line in `show` output: x, y, width, height, alpha.
        static float[] At(string shown, string name)
        {
            Match m = Regex.Match(shown, @"(?m)^ *" + Regex.Escape(name) + @" \[(-?\d+) (-?\d+) (-?\d+)x(-?\d+)\] a=(-?[\d.]+)");
            Assert.True(m.Success, name + " not in:\n" + shown);
            var v = new float[5];
            for (int i = 0; i < 5; i++) v[i] = float.Parse(m.Groups[i + 1].Value, CultureInfo.InvariantCulture);
            return v;
        }

        static float[] At(Script s, string name) => At(s.Show(name), name);

        [Fact]
        public void J05_DpadUsesTopRowItems()
        {
            Script s = Play.Start("pad", "wait 0.1", "press JoyDPadUp", "down JoyLTrigger", "press JoyButtonY", "up JoyLTrigger");
            Assert.Equal("unequip $item_axe_bronze, eat $item_boar_meat_cooked", Play.Player(s, "did"));
            float[] bar = At(s, "ControllerPro_Hotbar");
            // Bottom right on Vanilla, at the minimap picture's own gaps from the screen edges.
            Assert.Equal((1890f, 30f), (bar[0] + bar[2], bar[1]));
            Assert.Equal(0f, At(s, "HotKeyBar")[4]);
        }

        [Fact]
        public void DpadDownTapUsesFavoriteHoldGivesGameItsAction()
        {
            Script s = Play.Start("pad", "wait 0.1", "press JoyDPadDown", "wait 0.7");
            Assert.Equal("equip $item_shield_wood", Play.Player(s, "did"));
            // Held past DownHoldSeconds: the game's own down action (sit on this layout), not the favorite.
            s.Do("hold JoyDPadDown 0.6", "wait 0.7");
            Assert.Equal("equip $item_shield_wood, sit", Play.Player(s, "did"));
            // Where D-pad down is the Forsaken power, a tap uses the favorite, a hold the power.
            ZInput.instance.ChangeInputLayout(InputLayout.Default);
            s.Do("press JoyDPadDown");
            Assert.Equal("no", Play.Player(s, "power used"));
            s.Do("hold JoyDPadDown 0.6");
            Assert.Equal("GP_Eikthyr", Play.Player(s, "power used"));
        }

        [Fact]
        public void SprintRefusesFavoritesWithRedFlash()
        {
            Script s = Play.Start("pad", "wait 0.1", "sprint on", "press JoyDPadUp");
            Assert.Equal("AxeBronze", Play.Player(s, "equipped"));
            Color c = Play.Part("ControllerPro_Hotbar", "content/slot0/flash").color;
            Assert.True(c.r == 1f && c.g < 0.5f && c.a > 0f, "red flash: " + c);
            s.Do("set Controller Hotbar DimWhileSprinting false", "press JoyDPadUp");
            Assert.Equal("", Play.Player(s, "equipped"));
        }

        [Fact]
        public void EquippedFavoriteFlashesWhite()
        {
            // Off, then on again: the axe takes 0.6 s to equip, then its slot flashes.
            Script s = Play.Start("pad", "wait 0.1", "press JoyDPadUp", "press JoyDPadUp", "wait 0.7");
            Assert.Equal("AxeBronze", Play.Player(s, "equipped"));
            Color c = Play.Part("ControllerPro_Hotbar", "content/slot0/flash").color;
            Assert.True(c.r == 1f && c.g == 1f && c.a > 0.2f, "white flash: " + c);
        }

        [Fact]
        public void SwapPutsItemsOnLtDpad()
        {
            Script s = Play.Start("pad", "set 2. Hotbar SwapDpadItemsAndLTActions true", "press JoyDPadUp");
            Assert.Equal("AxeBronze", Play.Player(s, "equipped"));
            s.Do("down JoyLTrigger", "press JoyDPadUp");
            Assert.Equal("", Play.Player(s, "equipped"));
            // LT + D-pad down is the Forsaken power on this layout: a tap uses only the favorite, a hold the power.
            s.Do("press JoyDPadDown", "wait 0.7");
            Assert.Equal("no", Play.Player(s, "power used"));
            s.Do("hold JoyDPadDown 0.6");
            Assert.Equal("GP_Eikthyr", Play.Player(s, "power used"));
        }

        [Fact]
        public void LtSetNeedsSecondarySet()
        {
            Script s = Play.Start("pad", "set Controller Hotbar SecondarySet false", "wait 0.1",
                "down JoyLTrigger", "press JoyButtonY", "up JoyLTrigger");
            Assert.Contains("4,0 CookedMeat x5", s.Show("bag"));
            Assert.DoesNotContain("slot4", s.Show("ControllerPro_Hotbar"));
        }

        [Fact]
        public void HotbarStyleScaleAndPlaceFollowSettings()
        {
            Script s = Play.Start("pad", Preset + "BottomHUD", "wait 0.1");
            float[] row = At(s, "ControllerPro_Hotbar");
            Assert.Equal((572f, 960f), (row[2], row[0] + row[2] / 2));
            s.Do("set 2. Hotbar HotbarLayout CompactCross", "set Controller Hotbar ClusterScale 1.5", "wait 0.1");
            Assert.Equal(450f * 1.5f, At(s, "ControllerPro_Hotbar")[2]);
            s.Do(Preset + "ActionRPG", "set Controller Hotbar LTInFaceSetMiddle true", "wait 0.1");
            string shown = s.Show("ControllerPro_Hotbar");
            Assert.Equal(30f, At(shown, "ControllerPro_Hotbar")[0]);
            // LT in the middle of the face set, between the Y and A slots.
            float[] lt = At(Regex.Match(shown, @"(?m)^ *glyph .*""<sprite name=""LT"">""").Value, "glyph");
            float[] y = At(shown, "slot4"), a = At(shown, "slot5");
            Assert.InRange(Math.Abs(lt[0] + lt[2] / 2 - (y[0] + y[2] / 2)) + Math.Abs(lt[1] + lt[3] / 2 - (a[1] + y[1] + y[3]) / 2), 0f, 1f);
        }

        [Fact]
        public void VanillaHotbarHiddenOnlyOnPadWithSetting()
        {
            Script s = Play.Start("pad", "set Controller Hotbar HideVanillaHotbar false");
            Assert.Equal(1f, At(s, "HotKeyBar")[4]);
            s.Do("set Controller Hotbar HideVanillaHotbar true");
            Assert.Equal(0f, At(s, "HotKeyBar")[4]);
            s.Do("keyboard");
            Assert.Equal(1f, At(s, "HotKeyBar")[4]);
            Assert.EndsWith("ControllerPro_Hotbar inactive", s.Show("ControllerPro_Hotbar").Trim());
        }

        [Fact]
        public void J06_QuickPickerFromPlay()
        {
            Script s = Play.Start("pad", "wait 0.1", "down JoyLTrigger", "press JoyStart", "up JoyLTrigger");
            Assert.EndsWith("MenuRoot inactive", s.Show("MenuRoot").Trim());
            Assert.Contains("\"Controller Hotbar\"", s.Show("ControllerPro_FavPicker"));
            // A grabs the first favorite, D-pad right moves to the fourth, A places it there.
            s.Do("press JoyButtonA", "press JoyDPadRight", "press JoyButtonA", "press JoyButtonB");
            Assert.Contains("0,0 Hammer x1 q1\n  1,0 ShieldWood x1 q1\n  2,0 Torch x1 q1\n  3,0 AxeBronze", s.Show("bag"));
            Assert.False(InventoryGui.IsVisible());
            // This layout's LT + Menu is also the HUD toggle, which the game did not see.
            Assert.False(Hud.IsUserHidden());
        }

        [Fact]
        public void J07_MinimapBottomRightOrHidden()
        {
            Script s = Play.Start("pad", Preset + "BottomHUD", "wait 0.1");
            // The picture's 20-pixel top gap, mirrored at the bottom.
            Assert.Equal((1660f, 20f), (At(s, "small")[0], At(s, "small")[1]));
            s.Do("set HUD Style - Settings ShowMinimap false");
            Assert.Equal(0f, At(s, "small")[4]);
        }

        [Fact]
        public void MinimapBackHomeOffThePad()
        {
            Script s = Play.Start("pad", Preset + "BottomHUD", "set HUD Style - Settings ShowMinimap false", "keyboard");
            float[] map = At(s, "small");
            Assert.Equal((820f, 1f), (map[1], map[4]));
            Assert.Contains("Minimap place: back to its own place", Play.Log.ToString());
        }

        [Fact]
        public void J08_VitalsTopLeftOnActionRpg()
        {
            Script s = Play.Start("pad", Preset + "ActionRPG", "wait 0.2");
            float[] v = At(s, "ControllerPro_Vitals");
            Assert.True(v[0] <= 30f && v[1] + v[3] >= 1050f, "top left: " + string.Join(" ", v));
            Assert.Equal(0f, At(s, "HealthPanel")[4]);
        }

        [Fact]
        public void VitalsOnBottomHudFollowStyleAndFlashEmpty()
        {
            Script s = Play.Start("pad", Preset + "BottomHUD", "wait 0.1");
            Assert.DoesNotContain("ControllerPro_Vitals [", s.Show("ControllerPro_Vitals"));
            s.Do("set HUD Style - Settings ResourceBarStyle Horizontal", "wait 0.1");
            Assert.Equal((30f, 30f), (At(s, "ControllerPro_Vitals")[0], At(s, "ControllerPro_Vitals")[1]));
            // A jump with no stamina flashes the empty bar.
            s.Do("stamina 0", "down JoyButtonA", "wait 0.15");
            Assert.True(At(s.Show("stamina"), "flash")[4] > 0.2f);
        }

        [Fact]
        public void J09_BuffBoxesReplaceGameList()
        {
            Script s = Play.Start("pad", Preset + "BottomHUD", "effect Rested 60", "effect Wet 30", "wait 0.2");
            string buffs = s.Show("ControllerPro_Buffs");
            Assert.Matches(@"icon \[.*Rested[\s\S]*icon \[.*Wet", buffs);
            Assert.True(At(buffs, "ControllerPro_Buffs")[1] > 900f);
            Assert.Equal(0f, At(s, "StatusEffects")[4]);
            // TopLeft with the grouped bars: in the group's slot at the bottom left.
            s.Do("set HUD Style - Settings ResourceBarStyle Horizontal", "set HUD Style - Settings BuffsAndDebuffsPosition TopLeft", "wait 0.1");
            float[] b = At(s, "ControllerPro_Buffs"), v = At(s, "ControllerPro_Vitals");
            Assert.True(b[1] > v[1] && b[1] + b[3] < v[1] + v[3], "in the group: " + string.Join(" ", b));
        }

        [Fact]
        public void J10_GameHotbarMovedOnKeyboard()
        {
            Script s = Play.Start("keyboard", "effect Rested 60", Preset + "BottomHUD", "set HUD Style - Settings BuffsAndDebuffsPosition BottomCenter",
                "set 4. Input and compatibility KeepHUDLayoutOnKeyboardAndMouse true", "wait 0.1");
            string bar = s.Show("HotKeyBar");
            float[] first = At(bar, "element0"), last = At(bar, "element7");
            Assert.Equal(33f, first[1]);
            Assert.InRange((first[0] + last[0] + last[2]) / 2, 955f, 965f);
            // The buffs' row is lifted above the moved bar.
            Assert.True(At(s, "ControllerPro_Buffs")[1] > first[1] + first[3]);
        }

        [Fact]
        public void J11_HudFadesBehindInventory()
        {
            Script s = Play.Start("pad", "wait 0.1", "inventory", "wait 0.1");
            Assert.Equal((0f, 0f), (At(s, "small")[4], At(s, "crosshair")[4]));
            InventoryGui.instance.Hide();
            s.Do("wait 0.3");
            Assert.Equal(1f, At(s, "small")[4]);
        }

        [Fact]
        public void J12_PickupFeedAtRightEdge()
        {
            Script s = Play.Start("pad", "set 3. HUD elements PickUpNotificationStyle New", "pickup Wood 3", "pickup Wood 2", "wait 0.3");
            string feed = s.Show("ControllerPro_PickupFeed");
            Assert.Contains("\"Wood  x5\"", feed);
            Assert.InRange(At(feed, "row0")[0] + At(feed, "row0")[2], 1880f, 1920f);
            // RT with no chest drops the selected item; the game's "dropped" line is held back too.
            s.Do("inventory", "press JoyRTrigger");
            Assert.DoesNotContain("AxeBronze", s.Show("bag"));
            Assert.Equal("none", Play.Player(s, "last message"));
        }

        [Fact]
        public void J13_MessageBelowBarsOnActionRpg()
        {
            Script s = Play.Start("pad", Preset + "ActionRPG", "wait 0.2");
            float[] msg = At(s, "TopLeftMessage");
            Assert.Equal(At(s, "ControllerPro_Vitals")[1] - 12f, msg[1] + msg[3]);
            s.Do(Preset + "Vanilla", "wait 0.1");
            Assert.Equal(914f, At(s, "TopLeftMessage")[1]);
        }

        [Fact]
        public void NudgeSetShiftsFromTheRealPosition()
        {
            Type t = typeof(Plugin).Assembly.GetType("ControllerPro.Nudge");
            object n = Activator.CreateInstance(t, true);
            MethodInfo set = t.GetMethod("Set"), present = t.GetMethod("Present");
            var rt = (RectTransform)new GameObject("a", typeof(RectTransform)).transform;
            var other = (RectTransform)new GameObject("b", typeof(RectTransform)).transform;
            rt.anchoredPosition = new Vector2(5f, 5f);
            set.Invoke(n, new object[] { rt, new Vector2(0f, -10f) });
            set.Invoke(n, new object[] { rt, new Vector2(0f, -20f) });
            // The last shift is taken back off, never added up.
            Assert.Equal(new Vector2(5f, -15f), rt.anchoredPosition);
            // A position the game wrote is the new base, and the remembered shift no longer applies.
            rt.anchoredPosition = new Vector2(7f, 7f);
            Assert.Equal(Vector2.zero, present.Invoke(n, new object[] { rt }));
            set.Invoke(n, new object[] { rt, new Vector2(0f, -20f) });
            Assert.Equal(new Vector2(7f, -13f), rt.anchoredPosition);
            // Another target drops the old one's shift, even standing where the last apply left the first.
            other.anchoredPosition = rt.anchoredPosition;
            set.Invoke(n, new object[] { other, new Vector2(0f, -3f) });
            Assert.Equal(new Vector2(7f, -16f), other.anchoredPosition);
        }

        [Fact]
        public void J14_GameplayHintsStackUnderMinimap()
        {
            Script s = Play.Start("pad", "wait 0.2");
            string hints = s.Show("CombatHints");
            float[] attack = At(hints, "Text - Attack"), dodge = At(hints, "Text - Dodge");
            // Right-aligned with the map picture, 20 below it, one row under the other.
            Assert.Equal((1890f, 810f), (attack[0] + attack[2], attack[1] + attack[3]));
            Assert.True(dodge[1] < attack[1] && dodge[0] + dodge[2] == 1890f);
            Assert.Contains("\"Hold · Sneak  <sprite name=\"B\">\"", hints);
        }

        [Fact]
        public void J16_DotCrosshairAndEquipRing()
        {
            // The dot comes with a switch to the pad; the plug-in swaps it on a change of input only.
            Script s = Play.Start("keyboard", "pad", "set 3. HUD elements EquipProgressBarStyle Ring", "equip HelmetLeather", "wait 0.3");
            Assert.Equal((6f, 6f), (At(s, "crosshair")[2], At(s, "crosshair")[3]));
            Assert.Contains("ControllerPro_ActionRing [", s.Show("ControllerPro_ActionRing"));
            Assert.EndsWith("action_progress inactive", s.Show("action_progress").Trim());
            s.Do("keyboard", "wait 1");
            Assert.Contains("crosshair [950 530 20x20] a=0.5 crosshair", s.Show("crosshair"));
        }
    }
}
