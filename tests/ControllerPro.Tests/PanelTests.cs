using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ControllerPro.Tests
{
    /// <summary>The inventory's panels and slots (J32-J39) and the reasons an item cannot go on an object.</summary>
    public class PanelTests
    {
        static InventoryGui Gui => InventoryGui.instance;

        static Transform Slot(InventoryGrid g, int x, int y) => g.transform.Find("Element " + x + "," + y);

        // The panel's dimming layer's alpha; 0 when it is off.
        static float Dim(RectTransform panel)
        {
            Transform d = panel.Find("ControllerPro_Dim");
            return d != null && d.gameObject.activeSelf ? d.GetComponent<CanvasGroup>().alpha : 0f;
        }

        static float Top(Transform t)
        {
            var c = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(c);
            return c[1].y;
        }

        static Vector3 Middle(Transform t)
        {
            var c = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(c);
            return (c[0] + c[2]) * 0.5f;
        }

        // The quality pips showing on a slot.
        static int Pips(Transform slot)
        {
            Transform l = slot.Find("ControllerPro_Level");
            return l == null || !l.gameObject.activeSelf ? 0 : l.Cast<Transform>().Count(p => p.gameObject.activeSelf);
        }

        static readonly MethodInfo WhyRule = typeof(Plugin).Assembly.GetType("ControllerPro.Deposit").GetMethod("Why");

        // Why the bag's item cannot go on the open object, null when it can.
        static string Why(string prefab) => (string)WhyRule.Invoke(null, new object[] {
            ((Humanoid)Player.m_localPlayer).GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == prefab) });

        // ---------------- jobs ----------------

        [Fact]
        public void J32_LeftStickCursorPointsCarriesAndDrops()
        {
            var s = Play.Start("pad", "inventory", "stick left 1 0", "wait 0.3", "stick left 0 0", "wait 0.1");
            // Over a slot the circles swell and the dot goes.
            Transform look = GameObject.Find("ControllerPro_Cursor").transform;
            Assert.Equal((1.25f, 0f), (look.Find("ring").localScale.x, look.Find("dot").localScale.x));
            s.Do("press JoyButtonA", "stick left 0 1", "wait 0.3", "stick left 0 0");
            Transform ghost = GameObject.Find("DragItem(Clone)").transform.Find("icon");
            // The slot the cursor went to was picked up, and its item follows the cursor out of the bag.
            Assert.Equal("Hammer", ghost.GetComponent<Image>().sprite.name);
            Assert.InRange(Vector3.Distance(Middle(ghost), GameObject.Find("ControllerPro_Cursor").transform.position), 0f, 25f);
            s.Do("press JoyButtonA", "press JoyDPadUp");
            Assert.DoesNotContain("Hammer", s.Show("bag"));
            Assert.Contains("ControllerPro_Cursor inactive", s.Show("ControllerPro_Cursor"));
        }

        [Fact]
        public void J33_RightStickScrollsTheCraftingList()
        {
            // The lists are looked up again every half second; the wait lets the new world's be found.
            Play.Start("pad", "inventory", "press JoyRBumper", "wait 0.6", "stick right 0 -1", "wait 0.2", "stick right 0 0");
            Assert.InRange(Gui.m_crafting.GetComponentInChildren<ScrollRect>().verticalNormalizedPosition, 0.1f, 0.9f);
        }

        [Fact]
        public void J34_InactivePanelsDimAndTheTooltipMeetsTheBagTop()
        {
            var s = Play.Start("pad", "inventory", "wait 0.3");
            Assert.Equal(Top(Gui.m_player), Top(GameObject.Find("Tooltip").transform.GetChild(0)), 1);
            Assert.Equal((0f, 0.5f, 0.5f), (Dim(Gui.m_player), Dim(Gui.m_crafting), Dim(Gui.m_info)));
            s.Do("set Panels DimStrength 0.8", "wait 0.1");
            Assert.Equal(0.8f, Dim(Gui.m_crafting), 3);
            s.Do("set Panels DimInactivePanels false");
            Assert.Equal(0f, Dim(Gui.m_crafting));
        }

        [Fact]
        public void J35_CraftingPanelShowsItsHintBlock()
        {
            var s = Play.Start("pad", "inventory", "press JoyRBumper");
            string hints = s.Show("ControllerPro_CraftHints");
            Assert.Contains("\"Craft  <sprite name=\"A\">\"", hints);
            Assert.Contains("\"Craft ×1  <sprite name=\"LS\"> + <sprite name=\"A\">\"", hints);
            s.Do("press JoyLBumper");
            Assert.Contains("ControllerPro_CraftHints inactive", s.Show("ControllerPro_CraftHints"));
        }

        [Fact]
        public void J36_MannequinSlotsTakeGearOnAndOff()
        {
            // The bag opens beside the mannequin's slots; RT puts the helmet (row 1) on.
            var s = Play.Start("pad", "use mannequin", "press JoyDPadDown", "press JoyDPadRight", "press JoyRTrigger");
            Assert.Equal("HelmetLeather", Slot(Gui.ContainerGrid, 1, 0).Find("icon").GetComponent<Image>().sprite.name);
            Assert.Equal(0.55f, Slot(Gui.m_playerGrid, 7, 0).Find("icon").GetComponent<Image>().color.a, 2);   // wood: greyed
            Assert.Contains("Open", GameObject.Find("pedestal_Chest").GetComponent<Switch>().GetHoverText());
            // A sort held on the slots leaves each where it is; RT on the mannequin's slot takes it back.
            s.Do("press JoyLBumper", "down JoyLStick", "wait 1.2", "up JoyLStick", "press JoyDPadRight", "press JoyRTrigger");
            Assert.Contains("HelmetLeather", s.Show("bag"));
            // An offering closes the bag with RT down; opened again before RT is let go, RT later reaches the game.
            s = Play.Start("pad", "give TrophyDeer 3", "use altar TrophyDeer 3", "down JoyRTrigger",
                "use altar TrophyDeer 3", "up JoyRTrigger", "press JoyButtonB", "press JoyRTrigger");
            Assert.Equal("secondary attack", Play.Player(s, "did"));
        }

        [Fact]
        public void J37_SlotsThatReceiveItemsFlash()
        {
            var s = Play.Start("pad", "use chest Resin 5", "press JoyRBumper", "press JoyDPadDown", "press JoyRTrigger");
            Transform flash = Slot(Gui.ContainerGrid, 1, 0).Find("cp_landed");
            Assert.InRange(flash.GetComponent<Image>().color.a, 0.1f, 0.32f);
            s.Do("wait 0.5");
            Assert.Contains("no object cp_landed", s.Show("cp_landed"));
        }

        [Fact]
        public void J38_HoldFillsARingOnTheSelectedSlot()
        {
            var s = Play.Start("pad", "inventory", "press JoyDPadDown", "down JoyButtonA", "wait 0.3");
            Transform ring = GameObject.Find("ControllerPro_SlotHold").transform;
            Assert.Equal("Element 0,1", ring.parent.name);
            Assert.InRange(ring.Find("fill").GetComponent<Image>().fillAmount, 0.2f, 0.9f);
            s.Do("up JoyButtonA");
            Assert.False(ring.gameObject.activeSelf);
        }

        [Fact]
        public void J39_BagSlotsShowHotbarGlyphsAndQualityPips()
        {
            Play.Start("pad", "give MaceBronze 1 3", "inventory");
            Transform mace = Slot(Gui.m_playerGrid, 2, 1);
            Assert.Equal(3, Pips(mace));
            Assert.False(mace.Find("quality").GetComponent<TMP_Text>().enabled);
            Assert.Equal(0, Pips(Slot(Gui.m_playerGrid, 3, 1)));
            Assert.Equal("<sprite name=\"DPadUp\">", Slot(Gui.m_playerGrid, 0, 0).Find("ControllerPro_Fav").GetComponent<TMP_Text>().text);
        }

        // ---------------- rules ----------------

        [Fact]
        public void Deposit_TellsWhyAnItemCannotGoOn()
        {
            var s = Play.Start("pad", "give TrophyDeer 2", "give ArmorLeatherChest", "use mannequin HelmetLeather 1");
            Assert.Equal(("Won't fit", "Won't fit", "Slot taken", (string)null),
                (Why("Wood"), Why("TrophyDeer"), Why("HelmetLeather"), Why("ArmorLeatherChest")));
            s.Do("press JoyButtonB", "use itemstand Torch 1");
            Assert.Equal(("Won't fit", "Slot taken"), (Why("Wood"), Why("AxeBronze")));
            s.Do("press JoyButtonB", "use altar TrophyDeer 3");
            Assert.Equal(("Won't fit", "Need 3"), (Why("Wood"), Why("TrophyDeer")));
            // A catapult takes materials, one load at a time: RT loads the wood, a use fires it.
            s.Do("press JoyButtonB", "use catapult");
            Assert.Equal(("Won't fit", (string)null), (Why("AxeBronze"), Why("Wood")));
            GameObject load = GameObject.Find("LoadPoint");
            s.Do("press JoyRTrigger");
            Player.m_localPlayer.Interact(load, false, false);
            Player.m_localPlayer.Interact(load, false, false);
            s.Do("wait 0.1");
            Assert.Equal("Loaded", Why("Wood"));
        }
    }
}
