/*
 * Drives the plug-in's inventory controls through scripted pad input and checks the results in the
 * text dumps that Show returns for named objects. Each test starts a fresh session with Play.Start
 * and a list of script steps, then runs more steps with Do. It asserts on substrings such as a
 * slot line "x,y Item xN", a quoted label, or the amount parsed from the split dialog. The two
 * step arrays are shared starting positions, so changing them moves every test that uses them.
 * Several asserts put a space after a count so that x1 cannot match x12 or x13.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ControllerPro.Tests
{
    /// <summary>The inventory jobs (J24 to J31) and the rules they rest on.</summary>
    public class InventoryTests
    {
        // The bag open on the pad, the selection on the stone stack at 0,1.
        static readonly string[] OnStone = { "pad", "inventory", "wait 0.2", "press JoyDPadDown" };
        // A chest (3 stone, 5 resin) open beside the bag, the selection on the bag's stone stack.
        static readonly string[] ChestOnStone = { "pad", "use chest Stone 3 Resin 5", "wait 0.2", "press JoyRBumper", "press JoyDPadDown" };

        /// <summary>
        /// Takes the digits after the first "value=" in the split dialog's dump. With no match the
        /// group is empty and int.Parse throws FormatException, so a dialog that did not open fails
        /// the test here.
        /// </summary>
        static int Slider(Example.Script s) => int.Parse(Regex.Match(s.Show("SplitDialog"), @"value=(\d+)").Groups[1].Value);

        [Fact]
        public void J24_GuideStripUnderBagHidesGameHints()
        {
            var s = Play.Start("pad", "use chest Stone 3", "wait 0.2");
            string guide = s.Show("ControllerPro_ButtonGuide");
            // The labels are matched with their quotes, so a word counts only as a whole label and
            // not inside a longer one. holdFill is the guide's ring fill that the hold timing test
            // reads.
            foreach (string label in new[] { "\"Move\"", "\"Hold · Split\"", "\"Stack\"", "\"Hold · Take all\"", "\"Transfer\"", "\"Sort\"", "\"Close\"", "\"More\"", "holdFill" })
                Assert.Contains(label, guide);
            Assert.Contains("InventoryWithContainerHints inactive", s.Show("InventoryWithContainerHints"));
            // With the strip off it goes and the game's hints come back.
            s.Do("set Inventory Button Guide ShowHintStrip false", "wait 0.1");
            Assert.Contains("ControllerPro_ButtonGuide inactive", s.Show("ControllerPro_ButtonGuide"));
            Assert.DoesNotContain("inactive", s.Show("InventoryWithContainerHints"));
        }

        [Fact]
        public void J25_ATapCarriesAHoldOnAStackSplits()
        {
            var s = Play.Start(OnStone);
            s.Do("press JoyButtonA");
            // A tap picks up the whole stack, so the dragged item shows all 10 stones.
            Assert.Contains("\"10\"", s.Show("DragItem(Clone)"));
            s.Do("press JoyDPadRight", "press JoyButtonA");
            Assert.Contains("1,1 Stone x10", s.Show("bag"));
            // A 0.6 s hold passes the short hold, so the split dialog opens at 5 for the 10-stone
            // stack now at 1,1.
            s.Do("hold JoyButtonA 0.6");
            Assert.Equal(5, Slider(s));
        }

        [Fact]
        public void J26_SplitAmountByDpadAndStickRtSendsIt()
        {
            var s = Play.Start(ChestOnStone);
            // Up takes the split to 10, the whole stack.
            s.Do("hold JoyButtonA 0.6", "press JoyDPadUp");
            Assert.Equal(10, Slider(s));
            // The amount after 0.6 s of stick depends on frame timing, so only the range 2 to 9 is
            // asserted rather than one value.
            s.Do("stick left -1 0", "wait 0.6", "stick left 0 0");
            int n = Slider(s);
            Assert.InRange(n, 2, 9);
            // RT sends the chosen amount n to the chest. With n = 4, for example, the bag's 0,1
            // keeps 10 - 4 = 6 and the chest's 0,0 goes from 3 to 7.
            s.Do("press JoyRTrigger");
            Assert.Contains("0,1 Stone x" + (10 - n) + " ", s.Show("bag"));
            Assert.Contains("0,0 Stone x" + (3 + n) + " ", s.Show("chest"));
        }

        [Fact]
        public void J27_LtATakesOneMoreLtRtMovesAllButOne()
        {
            var s = Play.Start(ChestOnStone);
            // With LT held, each A takes one more item, so two presses carry 2 and no split dialog
            // opens.
            s.Do("down JoyLTrigger", "press JoyButtonA", "press JoyButtonA");
            Assert.Contains("\"2\"", s.Show("DragItem(Clone)"));
            Assert.Contains("SplitDialog inactive", s.Show("SplitDialog"));
            // LT with RT moves all but one, so 9 of the 10 stones go across: the bag keeps 1 and
            // the chest's 3 become 12.
            s.Do("up JoyLTrigger", "press JoyButtonB", "down JoyLTrigger", "press JoyRTrigger", "up JoyLTrigger");
            Assert.Contains("0,1 Stone x1 ", s.Show("bag"));
            Assert.Contains("0,0 Stone x12 ", s.Show("chest"));
        }

        [Fact]
        public void J28_RtTransfersToTheChestOrDrops()
        {
            var s = Play.Start(ChestOnStone);
            // With a chest open, RT moves all 10 stones across (3 + 10 = 13). The second session
            // has no chest, and the stack simply leaves the bag.
            s.Do("press JoyRTrigger");
            Assert.DoesNotContain("Stone", s.Show("bag"));
            Assert.Contains("0,0 Stone x13 ", s.Show("chest"));
            s = Play.Start(OnStone);
            s.Do("press JoyRTrigger");
            Assert.DoesNotContain("Stone", s.Show("bag"));
        }

        [Fact]
        public void J29_XTapEquipsAndTheGuideNamesIt()
        {
            var s = Play.Start("pad", "inventory", "wait 0.2", "press JoyDPadRight");
            Assert.Contains("\"Equip\"", s.Show("ControllerPro_ButtonGuide"));
            s.Do("press JoyButtonX", "wait 0.7");   // the shield takes 0.6 s to put on
            Assert.Contains("1,0 ShieldWood x1 q1 equipped", s.Show("bag"));
            Assert.Contains("\"Unequip\"", s.Show("ControllerPro_ButtonGuide"));
        }

        [Fact]
        public void J30_HoldLsSortsKeepingEquippedAndTopRow()
        {
            var s = Play.Start("pad", "give Resin 3", "equip HelmetLeather", "wait 1", "inventory", "press JoyDPadDown");
            // The effect counter lives on the shared local player and is not reset between tests,
            // so it is read as a baseline instead of being compared with a fixed number.
            int sounds = Player.m_localPlayer.m_equipEffects.m_played;
            s.Do("hold JoyLStick 0.8");
            string bag = s.Show("bag");
            // Row 1 sorted around the worn helmet; row 0 (the favorites) as it was.
            Assert.Contains("0,1 Resin x3 q1\n  1,1 HelmetLeather x1 q1 equipped\n  2,1 Stone x10", bag);
            Assert.Contains("1,0 ShieldWood x1 q1\n  2,0 Torch", bag);
            Assert.Equal(sounds + 1, Player.m_localPlayer.m_equipEffects.m_played);
        }

        [Fact]
        public void J31_YOnAChestTapStacksAllHoldTakesAll()
        {
            var s = Play.Start("pad", "use chest Stone 3 Resin 5", "wait 0.2");
            Assert.Contains(" a=0 button", s.Show("TakeAll"));
            Assert.Contains(" a=0 button", s.Show("StackAll"));
            // A tap of Y stacks the bag's 10 stones onto the chest's 3 to make 13. A 0.6 s hold
            // then empties the chest into the bag, so no count line is left in the chest dump.
            s.Do("press JoyButtonY");
            Assert.Contains("0,0 Stone x13 ", s.Show("chest"));
            s.Do("hold JoyButtonY 0.6");
            Assert.DoesNotContain(" x", s.Show("chest"));
            Assert.Contains("Resin x5", s.Show("bag"));
        }

        [Fact]
        public void HoldTiming_RingDelayShortHoldFullRingBeat()
        {
            var s = Play.Start(OnStone);
            Image fill = Play.Part("ControllerPro_ButtonGuide", "cell0/ring/holdFill");
            s.Do("down JoyButtonA", "wait 0.15");
            Assert.Equal(0f, fill.fillAmount);                // inside the ring delay (0.18 s)
            s.Do("wait 0.15");
            Assert.InRange(fill.fillAmount, 0.45f, 0.65f);    // (0.3 - 0.18) / (0.4 - 0.18)
            s.Do("wait 0.12");
            Assert.Contains("SplitDialog inactive", s.Show("SplitDialog"));   // full, the beat still running
            s.Do("wait 0.1");
            Assert.Equal(5, Slider(s));                       // fired by itself after the beat
            // Let go before the short hold (0.4 s): a tap, which carries the stack.
            s.Do("up JoyButtonA", "press JoyButtonB", "hold JoyButtonA 0.3");
            Assert.Contains("\"10\"", s.Show("DragItem(Clone)"));
        }

        [Fact]
        public void AllButOne_FillsPilesThenEmptySlotsAndKeepsOne()
        {
            // All but one of the bag's 10 stones are sent, so 9 move. 5 of them top up the chest's
            // 45 to 50 at 0,0, the other 4 go to the empty slot 1,0, and 1 stays in the bag.
            var s = Play.Start("pad", "use chest Stone 45", "wait 0.2", "press JoyRBumper", "press JoyDPadDown",
                "down JoyLTrigger", "press JoyRTrigger");
            Assert.Contains("0,0 Stone x50 q1\n  1,0 Stone x4 ", s.Show("chest"));
            // A single item has no "all but one": it stays.
            s.Do("press JoyDPadRight", "press JoyRTrigger", "up JoyLTrigger");
            Assert.Contains("0,1 Stone x1 q1\n  1,1 HelmetLeather", s.Show("bag"));
        }

        [Fact]
        public void Sorter_ReservesRowZeroOnlyInTheBagWithTopRow()
        {
            // Favorites off: the bag's row 0 sorts too (weapons, shield, tool, armour).
            var s = Play.Start("pad", "set Controller Hotbar Enabled false", "inventory", "wait 0.2", "hold JoyLStick 0.8");
            Assert.Contains("0,0 AxeBronze x1 q1 equipped\n  1,0 Torch x1 q1\n  2,0 ShieldWood x1 q1\n  3,0 Hammer x1 q1\n  4,0 HelmetLeather",
                s.Show("bag"));
            // A chest keeps no row with favorites on.
            s = Play.Start("pad", "use chest Stone 3 Resin 5", "wait 0.2", "hold JoyLStick 0.8");
            Assert.Contains("0,0 Resin x5 q1\n  1,0 Stone x3", s.Show("chest"));
        }
    }
}
