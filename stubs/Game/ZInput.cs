// Stand-in for the game: gamepad input. Whoever plays sets the physical buttons and sticks
// (SetButton, SetStick, SetGamepadActive); the game reads actions (JoyUse, JoyJump, ...) that a
// plain table maps to physical buttons per input layout. GameInput is what the game's own code
// reads through, so the reads that came back true are kept for the last frame.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum InputLayout { Default, Alternative1, Alternative2 }

public class ZInput
{
    public static ZInput instance;
    public static event Action OnInputLayoutChanged;

    static InputLayout s_layout;
    static bool s_gamepad = true;
    static Vector2 s_left, s_right;

    // Physical buttons held, with the frame they went down or up on.
    static readonly HashSet<string> s_held = new HashSet<string>();
    static readonly Dictionary<string, int> s_downFrame = new Dictionary<string, int>();
    static readonly Dictionary<string, int> s_upFrame = new Dictionary<string, int>();

    public static readonly string[] Physical =
    {
        "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY", "JoyLBumper", "JoyRBumper",
        "JoyLTrigger", "JoyRTrigger", "JoyDPadUp", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight",
        "JoyLStick", "JoyRStick", "JoyBack", "JoyStart"
    };

    // Action to physical button per layout; "A+B" is B pressed while A is held.
    static readonly Dictionary<string, string> s_default = new Dictionary<string, string>
    {
        ["JoyJump"] = "JoyButtonA", ["JoyDodge"] = "JoyButtonB", ["JoyUse"] = "JoyButtonX",
        ["JoyInventory"] = "JoyButtonY", ["JoyBuildMenu"] = "JoyButtonY",
        ["JoyAttack"] = "JoyRTrigger", ["JoySecondaryAttack"] = "JoyRBumper", ["JoyBlock"] = "JoyLTrigger",
        ["JoyAltKeys"] = "JoyLBumper", ["JoyRadial"] = "JoyLBumper",
        ["JoyRun"] = "JoyLStick", ["JoyCrouch"] = "JoyRStick", ["JoyHide"] = "JoyLBumper+JoyRStick",
        ["JoyGP"] = "JoyDPadDown", ["JoySit"] = "JoyLBumper+JoyDPadDown",
        ["JoyHotbarLeft"] = "JoyDPadLeft", ["JoyHotbarRight"] = "JoyDPadRight", ["JoyHotbarUse"] = "JoyDPadUp",
        ["JoyMap"] = "JoyBack", ["JoyChat"] = "JoyLBumper+JoyBack",
        ["JoyMenu"] = "JoyStart", ["JoyToggleHUD"] = "JoyLBumper+JoyStart",
        ["JoyTabLeft"] = "JoyLBumper", ["JoyTabRight"] = "JoyRBumper",
    };
    static readonly Dictionary<string, string> s_alt1 = new Dictionary<string, string>
    {
        ["JoyJump"] = "JoyButtonA", ["JoyDodge"] = "JoyButtonB", ["JoyUse"] = "JoyButtonX",
        ["JoyInventory"] = "JoyButtonY", ["JoyBuildMenu"] = "JoyButtonY",
        ["JoyAttack"] = "JoyRBumper", ["JoySecondaryAttack"] = "JoyRTrigger", ["JoyBlock"] = "JoyLBumper",
        ["JoyAltKeys"] = "JoyLTrigger", ["JoyRadial"] = "JoyLTrigger",
        ["JoyRun"] = "JoyLStick", ["JoyCrouch"] = "JoyRStick", ["JoyHide"] = "JoyLTrigger+JoyRStick",
        ["JoySit"] = "JoyDPadDown", ["JoyGP"] = "JoyLTrigger+JoyDPadDown",
        ["JoyHotbarLeft"] = "JoyDPadLeft", ["JoyHotbarRight"] = "JoyDPadRight", ["JoyHotbarUse"] = "JoyDPadUp",
        ["JoyMap"] = "JoyBack", ["JoyChat"] = "JoyLTrigger+JoyBack",
        ["JoyMenu"] = "JoyStart", ["JoyToggleHUD"] = "JoyLTrigger+JoyStart",
        ["JoyTabLeft"] = "JoyLBumper", ["JoyTabRight"] = "JoyRBumper",
    };
    static readonly Dictionary<string, string> s_alt2 = new Dictionary<string, string>
    {
        ["JoyJump"] = "JoyButtonA", ["JoyDodge"] = "JoyRStick", ["JoyUse"] = "JoyButtonX",
        ["JoyInventory"] = "JoyButtonY", ["JoyBuildMenu"] = "JoyButtonY",
        ["JoyAttack"] = "JoyRTrigger", ["JoySecondaryAttack"] = "JoyRBumper", ["JoyBlock"] = "JoyLBumper",
        ["JoyAltKeys"] = "JoyLTrigger", ["JoyRadial"] = "JoyLTrigger",
        ["JoyRun"] = "JoyLStick", ["JoyCrouch"] = "JoyButtonB", ["JoyHide"] = "JoyLTrigger+JoyButtonB",
        ["JoySit"] = "JoyDPadDown", ["JoyGP"] = "JoyLTrigger+JoyDPadDown",
        ["JoyHotbarLeft"] = "JoyDPadLeft", ["JoyHotbarRight"] = "JoyDPadRight", ["JoyHotbarUse"] = "JoyDPadUp",
        ["JoyMap"] = "JoyBack", ["JoyChat"] = "JoyLTrigger+JoyBack",
        ["JoyMenu"] = "JoyStart", ["JoyToggleHUD"] = "JoyLTrigger+JoyStart",
        ["JoyTabLeft"] = "JoyLBumper", ["JoyTabRight"] = "JoyRBumper",
    };

    // The glyph each physical button shows in texts.
    static readonly Dictionary<string, string> s_glyph = new Dictionary<string, string>
    {
        ["JoyButtonA"] = "A", ["JoyButtonB"] = "B", ["JoyButtonX"] = "X", ["JoyButtonY"] = "Y",
        ["JoyLBumper"] = "LB", ["JoyRBumper"] = "RB", ["JoyLTrigger"] = "LT", ["JoyRTrigger"] = "RT",
        ["JoyDPadUp"] = "DPadUp", ["JoyDPadDown"] = "DPadDown", ["JoyDPadLeft"] = "DPadLeft",
        ["JoyDPadRight"] = "DPadRight", ["JoyLStick"] = "LS", ["JoyRStick"] = "RS",
        ["JoyBack"] = "Select", ["JoyStart"] = "Menu",
    };

    public static void Initialize()
    {
        if (instance == null) instance = new ZInput();
    }

    public static InputLayout InputLayout => s_layout;

    public void ChangeInputLayout(InputLayout layout)
    {
        if (s_layout == layout) return;
        s_layout = layout;
        OnInputLayoutChanged?.Invoke();
    }

    public static bool IsGamepadActive() => s_gamepad;
    public static bool IsExclusiveGamepadActive() => s_gamepad;

    // Stand-in controls, for whoever plays.
    public static void SetGamepadActive(bool on) => s_gamepad = on;

    public static void SetButton(string joyName, bool down)
    {
        if (down == s_held.Contains(joyName)) return;
        // Seen by the next frame that runs (or this one's later reads, when set from inside a
        // frame).
        if (down) { s_held.Add(joyName); s_downFrame[joyName] = Time.frameCount + 1; }
        else { s_held.Remove(joyName); s_upFrame[joyName] = Time.frameCount + 1; }
    }

    // The stick directions act as buttons too (JoyLStickLeft, JoyRStickUp, ...).
    public static void SetStick(bool left, Vector2 v)
    {
        if (left) s_left = v; else s_right = v;
        string s = left ? "JoyLStick" : "JoyRStick";
        SetButton(s + "Left", v.x < -0.5f);
        SetButton(s + "Right", v.x > 0.5f);
        SetButton(s + "Up", v.y > 0.5f);
        SetButton(s + "Down", v.y < -0.5f);
    }

    public static void ReleaseAll()
    {
        foreach (string b in new List<string>(s_held)) SetButton(b, false);
        s_left = s_right = Vector2.zero;
    }

    public static Vector2 GetJoyLeftStick() => s_left;
    public static Vector2 GetJoyRightStick() => s_right;
    public static float GetJoyLeftStickX() => s_left.x;

    public static bool GetButton(string name) => Read(name, 0) > 0f;
    public static bool GetButtonDown(string name) => Read(name, 1) > 0f;
    public static bool GetButtonUp(string name) => Read(name, 2) > 0f;
    public static float GetButtonPressedTimer(string name) => Read(name, 3);

    static Dictionary<string, string> Table()
    {
        return s_layout == InputLayout.Alternative1 ? s_alt1 : s_layout == InputLayout.Alternative2 ? s_alt2 : s_default;
    }

    // The physical binding of an action on the current layout, the name itself for a physical one.
    public static string Binding(string name)
    {
        return Table().TryGetValue(name, out string b) ? b : name;
    }

    // what: 0 held, 1 down, 2 up, 3 seconds held. Reads only while the gamepad is in use.
    static float Read(string name, int what)
    {
        if (!s_gamepad || name == null) return 0f;
        string b = Binding(name);
        int plus = b.IndexOf('+');
        if (plus >= 0)
        {
            if (!s_held.Contains(b.Substring(0, plus))) return 0f;
            b = b.Substring(plus + 1);
        }
        else if (b != name && Modified(b)) return 0f;
        bool held = s_held.Contains(b) && Time.frameCount >= Get(s_downFrame, b);
        switch (what)
        {
            case 0: return held ? 1f : 0f;
            case 1: return held && Get(s_downFrame, b) == Time.frameCount ? 1f : 0f;
            case 2: return !held && Get(s_upFrame, b) == Time.frameCount ? 1f : 0f;
            default: return held ? (Time.frameCount - Get(s_downFrame, b)) * Engine.FrameTime : 0f;
        }
    }

    // A button whose chord with a held modifier is bound on this layout answers only the chord.
    static bool Modified(string button)
    {
        foreach (string b in Table().Values)
        {
            int plus = b.IndexOf('+');
            if (plus >= 0 && b.Substring(plus + 1) == button && s_held.Contains(b.Substring(0, plus))) return true;
        }
        return false;
    }

    static int Get(Dictionary<string, int> d, string k) => d.TryGetValue(k, out int f) ? f : -1;

    // The glyph text of the button an action is bound to, e.g. "<sprite name=\"B\">".
    public string GetBoundKeyString(string name, bool emptyNoneKey = false)
    {
        string b = Binding(name);
        string text = "";
        foreach (string part in b.Split('+'))
        {
            if (!s_glyph.TryGetValue(part, out string g)) return emptyNoneKey ? "" : name;
            text += (text.Length > 0 ? " + " : "") + "<sprite name=\"" + g + "\">";
        }
        return text;
    }
}

// The game's own reads go through here, so the ones that came back true (after the plug-in's
// filters) are kept, per frame, for showing.
public static class GameInput
{
    static int s_frame = -1;
    static readonly List<string> s_reads = new List<string>();

    public static bool Down(string name) => Note("down", name, ZInput.GetButtonDown(name));
    public static bool Held(string name) => Note("held", name, ZInput.GetButton(name));
    public static bool Up(string name) => Note("up", name, ZInput.GetButtonUp(name));

    public static float Timer(string name)
    {
        float t = ZInput.GetButtonPressedTimer(name);
        Note("timer", name, t > 0f);
        return t;
    }

    static bool Note(string kind, string name, bool result)
    {
        if (s_frame != Time.frameCount) { s_frame = Time.frameCount; s_reads.Clear(); }
        string entry = kind + " " + name;
        if (result && !s_reads.Contains(entry)) s_reads.Add(entry);
        return result;
    }

    // The true reads of the frame that ran last (or of this one, from inside a frame).
    public static string[] LastFrame() => s_frame == Time.frameCount ? s_reads.ToArray() : new string[0];
}
