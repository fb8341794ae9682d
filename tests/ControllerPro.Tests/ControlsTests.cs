/*
 * Tests for the PRO controller layout and for the rules that keep the game from seeing some pad
 * reads. Each test builds a script with Start, which always puts "pad" and "wait 0.2" before the
 * test's own lines, then runs more lines with Do. It checks what Show prints, the layout ZInput
 * holds and the plug-in's config text. The last test reaches the plug-in's internal Core type
 * through reflection. Because ZInput keeps its layout and held buttons in static fields, a test
 * that calls ChangeInputLayout directly changes what every later read in that test maps to.
 */
using System;
using System.Linq;
using ControllerPro.Example;
using UnityEngine;
using Xunit;

namespace ControllerPro.Tests
{
    /// <summary>The PRO layout's controls (J18-J23) and the rules that filter the game's button reads.</summary>
    public class ControlsTests
    {
        /// <summary>
        /// Looked up by full name in the plug-in's assembly; if no type has that name, GetType
        /// gives null and the reflection calls in TakeInject_AnswersOnceOnItsFrameOrTheNext fail
        /// with a null reference.
        /// </summary>
        static readonly Type Core = typeof(Plugin).Assembly.GetType("ControllerPro.Core");

        /// <summary>
        /// For example, Start("settings") runs "pad", "wait 0.2", "settings" in that order, so the
        /// pad is in use and a few frames have passed before the test's first line.
        /// </summary>
        static Script Start(params string[] lines) => Play.Start(new[] { "pad", "wait 0.2" }.Concat(lines).ToArray());

        // What `show` prints, without the echoed command.
        static string Show(Script s, string what)
        {
            // Show's first line is the echoed command; if there is no newline, IndexOf gives -1
            // and Substring(0) returns the whole output.
            string o = s.Show(what);
            return o.Substring(o.IndexOf('\n') + 1);
        }

        /// <summary>
        /// First throws if no line of the entry's output contains "Label", so a missing label fails
        /// the test rather than comparing an empty string.
        /// </summary>
        static string Label(Script s, string entry) => s.Show(entry).Split('\n').First(l => l.Contains("Label"));

        // ---------------- jobs ----------------

        [Fact]
        public void J18_ProLayoutIsAFourthChoiceInTheControllerSettings()
        {
            var s = Start("settings");
            Assert.Contains("\"PRO controller\"", s.Show("LayoutValue"));
            // PRO is the shown choice while the game's own layout is Alternative1.
            Assert.Equal(InputLayout.Alternative1, ZInput.InputLayout);
            // From PRO, D-pad right steps to Default and D-pad left to Alternative 2 (see
            // ProStep), so the choices wrap with PRO between those two.
            s.Do("press JoyDPadRight");
            Assert.Contains("\"Default\"", s.Show("LayoutValue"));
            // Accepted, the choice stays: the game on Default, PRO off; then PRO again, accepted.
            s.Do("press JoyButtonA");
            Assert.Equal(InputLayout.Default, ZInput.InputLayout);
            Assert.Contains("UseProLayout = false", Play.InnerCfg(s));
            // Reopened on Default, one step left comes back to PRO.
            s.Do("settings", "press JoyDPadLeft", "press JoyButtonA");
            Assert.Equal(InputLayout.Alternative1, ZInput.InputLayout);
            Assert.Contains("UseProLayout = true", Play.InnerCfg(s));
        }

        [Fact]
        public void J19_BTapDodgesAndBHoldSneaks()
        {
            // On Alternative1, ZInput's table binds both JoyDodge and nothing else to B, so a hold
            // sneaking depends on how long B is held.
            var s = Start("press JoyButtonB");
            Assert.Contains("dodging: True", s.Show("player"));
            s.Do("wait 1", "hold JoyButtonB 0.6");
            Assert.Equal("dodge, crouch", Play.Player(s, "did"));
        }

        [Fact]
        public void J20_RightStickClickSheathes()
        {
            // Alternative1 binds JoyCrouch to the right stick click; the test expects a sheathe
            // instead, with no crouch.
            var s = Start("press JoyRStick");
            string p = s.Show("player");
            Assert.Contains("sheathed: True", p);
            Assert.Contains("crouching: False", p);
        }

        [Fact]
        public void J21_LbAndRbTogetherUseTheForsakenPower()
        {
            // Both bumpers go down together and come up together, the chord that uses the power.
            var s = Start("down JoyLBumper JoyRBumper", "up JoyLBumper JoyRBumper");
            Assert.Contains("power used: GP_Eikthyr", s.Show("player"));
            Assert.Equal("forsaken power", Play.Player(s, "did"));
        }

        [Fact]
        public void J22_ControllerPictureRelabelledForPro()
        {
            var s = Start("settings");
            Assert.Contains("\"Dodge / Hold: Sneak\"", Label(s, "joyButton1"));
            Assert.Contains("\"Sheathe\"", Label(s, "joyButton9"));
            Assert.Contains("<sprite name=\"LB\"> + <sprite name=\"RB\">", s.Show("joyAxis9And10"));
            s.Do("press JoyDPadRight");
            Assert.Contains("\"Dodge\"", Label(s, "joyButton1"));
            // With the LB + RB chord off, the game's own label for the power stays on PRO.
            s.Do("set Controls ForsakenPowerOnLBAndRB false", "press JoyDPadLeft");
            Assert.Contains("<sprite name=\"LT\"> + <sprite name=\"DPadDown\">", s.Show("joyAxis9And10"));
        }

        [Fact]
        public void J23_BuildMenuCursorPicksAndRightStickScrolls()
        {
            // SetStick turns on JoyLStickRight only for x above 0.5, so 0.5 moves the stick vector
            // without pressing a stick-direction button.
            var s = Start("build", "stick left 0.5 0", "stick left 0 0");
            Assert.Contains("a=1", s.Show("ControllerPro_BuildCursor"));
            // Scrolled to the end: the list's bottom (y 360) meets its viewport's.
            s.Do("stick right 0 -1", "wait 0.5", "stick right 0 0");
            Assert.StartsWith("Content [570 360 ", Show(s, "Content"));
            // Picked through the cursor, as with the game's own A, the press is no jump.
            s.Do("press JoyButtonA");
            Assert.Equal("select piece Workbench", Play.Player(s, "did"));
        }

        // ---------------- rules ----------------

        [Fact]
        public void ProStep_WrapsAndBackRestoresTheChoiceAtOpen()
        {
            var s = Start("settings", "press JoyDPadLeft");
            Assert.Contains("\"Alternative 2\"", s.Show("LayoutValue"));
            // Backed out: PRO and the game's layout as they were at open.
            s.Do("press JoyButtonB");
            Assert.Contains("UseProLayout = true", Play.InnerCfg(s));
            Assert.Equal(InputLayout.Alternative1, ZInput.InputLayout);
            // PRO on with the game on another layout: the step starts from the layout shown.
            ZInput.instance.ChangeInputLayout(InputLayout.Alternative2);
            s.Do("settings", "press JoyDPadRight");
            Assert.Contains("\"PRO controller\"", s.Show("LayoutValue"));
        }

        [Fact]
        public void PowerChord_RbAloneWaitsThenAttacksAndLateRbIsNoChord()
        {
            // RB alone is JoyAttack on Alternative1; the wait lets the attack through once no LB
            // joins it.
            var s = Start("press JoyRBumper", "wait 0.2");
            Assert.Equal("attack", Play.Player(s, "did"));
            // LB held 0.3 s before RB goes down counts as no chord.
            s.Do("wait 1", "down JoyLBumper", "wait 0.3", "down JoyRBumper", "up JoyLBumper JoyRBumper");
            Assert.Contains("power used: no", s.Show("player"));
        }

        [Fact]
        public void Blocking_SettingsWindowMakesEveryJoyReadFalse()
        {
            // The whole setting name, spaces included, is one script line.
            var s = Start("set 4. Input and compatibility LTSelectOpensSettings true",
                "down JoyLTrigger", "down JoyBack", "up JoyBack", "up JoyLTrigger");
            Assert.False(Chat.instance.HasFocus());
            Assert.Contains("a=1", s.Show("ControllerPro_Settings"));
            Assert.Contains("HUDPreset", s.Show("ControllerPro_Settings"));
            s.Do("down JoyStart");
            // While Start is held under the settings window, the input listing shows no reads at
            // all.
            Assert.Equal("", Show(s, "input").Trim());
            s.Do("up JoyStart", "press JoyButtonB", "wait 0.2");
            Assert.False(Menu.IsVisible());
            Assert.DoesNotContain("dodge", Play.Player(s, "did"));
        }

        [Fact]
        public void Assignment_KeepsTheChordButtonsFromTheGame()
        {
            // On the Default layout LT + Start is the game's Menu; the picker it opens holds the
            // Menu, tab and bumper reads, also on the frame Start closes it.
            var s = Start();
            ZInput.instance.ChangeInputLayout(InputLayout.Default);
            // Start goes down and up while LT is still held, so the game sees it only as part of
            // the chord.
            s.Do("down JoyLTrigger", "down JoyStart", "up JoyStart", "up JoyLTrigger", "wait 0.2");
            Assert.False(Menu.IsVisible());
            Assert.Contains("a=1", s.Show("ControllerPro_FavPicker"));
            s.Do("down JoyRBumper");
            Assert.DoesNotContain("JoyTabRight", s.Show("input"));
            s.Do("up JoyRBumper", "press JoyStart", "wait 0.2");
            Assert.False(InventoryGui.IsVisible());
            Assert.False(Menu.IsVisible());
        }

        [Fact]
        public void CursorOn_StickAndOffGridAReachNoGrid()
        {
            // Full deflections press JoyLStickRight and then JoyLStickDown; none of those stick
            // reads may reach the game.
            var s = Start("inventory", "stick left 1 0", "wait 0.2", "stick left 0 0", "stick left 0 -1");
            Assert.DoesNotContain("JoyLStick", s.Show("input"));
            // Off every slot, no read of A passes on the frame it goes down.
            s.Do("stick left 0 1", "wait 1", "stick left 0 0", "down JoyButtonA");
            // Read straight from ZInput, not through GameInput, on the frame A went down.
            Assert.False(ZInput.GetButtonDown("JoyButtonA"));
        }

        [Fact]
        public void TakenByFavorites_LtLayerKeepsRadialJumpDodgeBagAndSheathe()
        {
            var s = Start("down JoyLTrigger", "wait 0.5");
            Assert.False(Hud.InRadial());
            s.Do("press JoyButtonA", "press JoyButtonB", "press JoyButtonY", "press JoyRStick", "wait 0.7");
            Assert.False(InventoryGui.IsVisible());
            Assert.Equal("eat $item_raspberries, eat $item_boar_meat_cooked", Play.Player(s, "did"));
        }

        [Fact]
        public void FavWorld_HotbarKeysDoNotReachTheGame()
        {
            var s = Start("down JoyDPadRight");
            Assert.DoesNotContain("JoyHotbar", s.Show("input"));
            s.Do("up JoyDPadRight", "down JoyDPadUp");
            Assert.DoesNotContain("JoyHotbar", s.Show("input"));
        }

        [Fact]
        public void TakeInject_AnswersOnceOnItsFrameOrTheNext()
        {
            // With the bag open no game read takes the press.
            Start("inventory");
            // Both methods are static and take no arguments, so they are invoked with null;
            // GetMethod gives null if the name is absent.
            Func<bool> take = () => (bool)Core.GetMethod("TakeInject").Invoke(null, null);
            Action inject = () => Core.GetMethod("Inject").Invoke(null, null);
            // Injected and taken in the same frame: the first take answers true, a second take in
            // that frame false.
            inject();
            Assert.True(take());
            Assert.False(take());
            // After one frame step the injection is still there to take.
            inject();
            Engine.Step();
            Assert.True(take());
            // After two steps it has lapsed, so the take answers false.
            inject();
            Engine.Step();
            Engine.Step();
            Assert.False(take());
        }
    }
}
