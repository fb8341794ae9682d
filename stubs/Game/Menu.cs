// Stand-in for the game: the pause menu and its Settings screen (controller layout and the
// controller picture), chat, the radial wheel, and the small UI parts the game puts on buttons
// and texts. World.Load builds their objects and wires the fields.
using System;
using System.Collections.Generic;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheim.SettingsGui;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root, m_menuDialog, m_gamepadRoot;
    // The Settings screen, taken out of the scene as a prefab; m_settingsInstance is the open copy.
    public GameObject m_settingsPrefab, m_settingsInstance;
    public Transform m_quitDialog, m_logoutDialog;
    public Button m_continueButton;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (m_settingsPrefab != null) Destroy(m_settingsPrefab);
    }

    public static bool IsVisible() => instance != null && (instance.m_root.activeSelf || instance.m_settingsInstance != null);

    public void Show()
    {
        m_root.SetActive(true);
        m_menuDialog.SetActive(true);
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(m_continueButton.gameObject);
    }

    public void Hide()
    {
        m_quitDialog.gameObject.SetActive(false);
        m_logoutDialog.gameObject.SetActive(false);
        m_root.SetActive(false);
    }

    public void OnSettings()
    {
        m_settingsInstance = Instantiate(m_settingsPrefab, transform);
        m_settingsInstance.name = "Settings";
        m_settingsInstance.SetActive(true);
        m_root.SetActive(false);
        m_settingsInstance.GetComponent<GamepadSettings>().Initialize();
    }

    public void OnSettingsClosed()
    {
        m_settingsInstance = null;
        Show();
    }

    public void OnDialog(Transform dialog)
    {
        m_menuDialog.SetActive(false);
        dialog.gameObject.SetActive(true);
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(dialog.GetComponentInChildren<Button>().gameObject);
    }

    // Opens on the menu button; B or the menu button closes a dialog, then the menu. The Settings
    // screen reads its own buttons.
    private void Update()
    {
        if (m_settingsInstance != null) return;
        if (!m_root.activeSelf)
        {
            if (GameInput.Down("JoyMenu") && !(Chat.instance != null && Chat.instance.HasFocus()) && !TextInput.IsVisible()) Show();
            return;
        }
        Transform dialog = m_quitDialog.gameObject.activeSelf ? m_quitDialog : m_logoutDialog.gameObject.activeSelf ? m_logoutDialog : null;
        if (GameInput.Down("JoyMenu") || GameInput.Down("JoyButtonB"))
        {
            if (dialog == null) { Hide(); return; }
            dialog.gameObject.SetActive(false);
            m_menuDialog.SetActive(true);
            EventSystem.current.SetSelectedGameObject(m_continueButton.gameObject);
            return;
        }
        PadNav.Update(new List<Button>((dialog != null ? dialog.gameObject : m_menuDialog).GetComponentsInChildren<Button>()), 1);
    }
}

// Moves the selection through buttons with the D-pad (or left stick) and presses the selected one
// with A, as the game's menus do on a gamepad, unless something else has taken navigation.
public static class PadNav
{
    public static void Update(List<Button> buttons, int columns)
    {
        EventSystem es = EventSystem.current;
        if (es == null || !es.sendNavigationEvents || buttons.Count == 0) return;
        int i = -1;
        for (int k = 0; k < buttons.Count; k++) if (buttons[k].gameObject == es.currentSelectedGameObject) i = k;
        if (i < 0) { es.SetSelectedGameObject(buttons[0].gameObject); return; }
        int step = GameInput.Down("JoyDPadRight") || GameInput.Down("JoyLStickRight") ? 1
            : GameInput.Down("JoyDPadLeft") || GameInput.Down("JoyLStickLeft") ? -1
            : GameInput.Down("JoyDPadDown") || GameInput.Down("JoyLStickDown") ? columns
            : GameInput.Down("JoyDPadUp") || GameInput.Down("JoyLStickUp") ? -columns : 0;
        if (step != 0) es.SetSelectedGameObject(buttons[Mathf.Clamp(i + step, 0, buttons.Count - 1)].gameObject);
        else if (GameInput.Down("JoyButtonA") && buttons[i].IsInteractable()) buttons[i].onClick.Invoke();
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public GameObject m_chatWindow;
    bool m_focus;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_focus;

    // Opens on the chat button in play; B closes it.
    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (m_focus) { if (GameInput.Down("JoyButtonB")) SetFocus(false); }
        else if (p != null && p.TakeInput() && GameInput.Down("JoyChat")) SetFocus(true);
    }

    void SetFocus(bool on)
    {
        m_focus = on;
        m_chatWindow.SetActive(on);
    }
}

// No text input screen or trader in this world: they never show.
public class TextInput : MonoBehaviour
{
    /// <summary>
    /// The game's TextInput.IsVisible reports whether its text entry panel is open, but this one
    /// always gives false. So the GameInput.Down("JoyMenu") check in Menu.Update is never held back
    /// by a text input here.
    /// </summary>
    public static bool IsVisible() => false;
}

public class StoreGui : MonoBehaviour
{
    /// <summary>
    /// The game's StoreGui.IsVisible reports whether the trader window is showing, but here it is
    /// fixed at false.
    /// </summary>
    public static bool IsVisible() => false;
}

// Presses its button when its action's button goes down.
public class UIGamePad : MonoBehaviour
{
    public string m_zinputKey = "";
    public GameObject m_hint;

    private void Update()
    {
        Button b = GetComponent<Button>();
        if (string.IsNullOrEmpty(m_zinputKey) || b == null || !b.IsInteractable()) return;
        if (GameInput.Down(m_zinputKey)) b.onClick.Invoke();
    }
}

// Shows its glyph only while the gamepad is in use.
public class UIInputHint : MonoBehaviour
{
    public GameObject m_gamepadHint;

    private void Update()
    {
        bool on = ZInput.IsGamepadActive();
        if (m_gamepadHint != null && m_gamepadHint.activeSelf != on) m_gamepadHint.SetActive(on);
    }
}

// Writes its text's translation on start.
public class Localize : MonoBehaviour
{
    public string m_text = "";

    private void Start()
    {
        TMP_Text t = GetComponent<TMP_Text>();
        if (t != null) t.text = Localization.instance.Localize(m_text);
    }
}

namespace Valheim.SettingsGui
{
    // The Settings screen's controller tab: the layout is stepped with the D-pad and applies at
    // once; A accepts and goes back to the pause menu, B backs out, putting back the layout the
    // screen opened on.
    public class GamepadSettings : MonoBehaviour
    {
        public TMP_Text m_controllerLayoutText;
        public InputLayout m_currentControllerLayout;
        InputLayout m_layoutAtOpen;

        public void Initialize()
        {
            m_currentControllerLayout = m_layoutAtOpen = ZInput.InputLayout;
            OnZInputLayoutChanged();
        }

        private void Update()
        {
            if (GameInput.Down("JoyButtonB")) OnBack();
            else if (GameInput.Down("JoyButtonA")) Close();
            else if (GameInput.Down("JoyDPadLeft")) OnControllerLayoutLeft();
            else if (GameInput.Down("JoyDPadRight")) OnControllerLayoutRight();
        }

        public void OnControllerLayoutLeft()
        {
            m_currentControllerLayout = (InputLayout)(((int)m_currentControllerLayout + 2) % 3);
            OnLayoutChanged();
        }

        public void OnControllerLayoutRight()
        {
            m_currentControllerLayout = (InputLayout)(((int)m_currentControllerLayout + 1) % 3);
            OnLayoutChanged();
        }

        private void OnLayoutChanged()
        {
            ZInput.instance.ChangeInputLayout(m_currentControllerLayout);
            OnZInputLayoutChanged();
        }

        public void OnZInputLayoutChanged()
        {
            string[] names = { "Default", "Alternative 1", "Alternative 2" };
            m_controllerLayoutText.text = names[(int)m_currentControllerLayout];
            foreach (GamepadMap map in GetComponentsInChildren<GamepadMap>()) map.UpdateMap();
        }

        public void OnBack()
        {
            ZInput.instance.ChangeInputLayout(m_layoutAtOpen);
            Close();
        }

        void Close()
        {
            Destroy(gameObject);
            if (Menu.instance != null) Menu.instance.OnSettingsClosed();
        }
    }

    // The controller picture: a label per button, naming the actions the current layout puts
    // there.
    public class GamepadMap : MonoBehaviour
    {
        [Serializable]
        public class Entry
        {
            public TMP_Text m_label, m_button;
            public TMP_Text Label => m_label;
            public TMP_Text Button => m_button;
        }

        public Entry joyButton0, joyButton1, joyButton2, joyButton3, joyButton4, joyButton5, joyButton6,
            joyButton7, joyButton8, joyButton9, joyAxis9, joyAxis10, joyAxis9And10, joyAxis1And2,
            joyAxis4And5, joyAxis6And7, joyAxis6Left, joyAxis6Right, joyAxis6LeftRight, joyAxis7Up, joyAxis7Down;

        // Entry field, physical button.
        public static readonly string[,] Buttons =
        {
            { "joyButton0", "JoyButtonA" }, { "joyButton1", "JoyButtonB" }, { "joyButton2", "JoyButtonX" },
            { "joyButton3", "JoyButtonY" }, { "joyButton4", "JoyLBumper" }, { "joyButton5", "JoyRBumper" },
            { "joyButton6", "JoyBack" }, { "joyButton7", "JoyStart" }, { "joyButton8", "JoyLStick" },
            { "joyButton9", "JoyRStick" }, { "joyAxis9", "JoyLTrigger" }, { "joyAxis10", "JoyRTrigger" },
            { "joyAxis6Left", "JoyDPadLeft" }, { "joyAxis6Right", "JoyDPadRight" },
            { "joyAxis7Up", "JoyDPadUp" }, { "joyAxis7Down", "JoyDPadDown" },
        };

        static readonly string[,] Names =
        {
            { "JoyJump", "Jump" }, { "JoyDodge", "Dodge" }, { "JoyUse", "Use" }, { "JoyInventory", "Inventory" },
            { "JoyBuildMenu", "Build menu" }, { "JoyAttack", "Attack" }, { "JoySecondaryAttack", "Secondary attack" },
            { "JoyBlock", "Block" }, { "JoyRadial", "Radial menu" }, { "JoyRun", "Run" }, { "JoyCrouch", "Sneak" },
            { "JoyHide", "Sheathe" }, { "JoySit", "Sit" }, { "JoyGP", "Forsaken power" },
            { "JoyHotbarLeft", "Hotbar left" }, { "JoyHotbarRight", "Hotbar right" }, { "JoyHotbarUse", "Use hotbar item" },
            { "JoyMap", "Map" }, { "JoyChat", "Chat" }, { "JoyMenu", "Menu" },
        };

        private void OnEnable()
        {
            ZInput.OnInputLayoutChanged += UpdateMap;
            UpdateMap();
        }

        private void OnDisable() => ZInput.OnInputLayoutChanged -= UpdateMap;

        public void UpdateMap()
        {
            for (int i = 0; i < Buttons.GetLength(0); i++)
            {
                string label = "";
                for (int n = 0; n < Names.GetLength(0); n++)
                    if (ZInput.Binding(Names[n, 0]) == Buttons[i, 1]) label += (label.Length > 0 ? " / " : "") + Names[n, 1];
                Entry e = (Entry)GetType().GetField(Buttons[i, 0]).GetValue(this);
                if (e.m_label.text != label) e.m_label.text = label;
            }
            joyAxis1And2.m_label.text = "Move";
            joyAxis4And5.m_label.text = "Look";
            joyAxis6LeftRight.m_label.text = "Hotbar";
            joyAxis9And10.m_label.text = "Forsaken power";
            joyAxis9And10.m_button.text = ZInput.instance.GetBoundKeyString("JoyGP");
        }
    }
}

namespace Valheim.UI
{
    // The radial wheel: opened by holding its button, closed with B, the button again, or A,
    // which picks the first item.
    public class RadialBase : MonoBehaviour
    {
        public bool Active { get; private set; }
        int m_openedFrame;

        public void Open()
        {
            if (Active) return;
            Active = true;
            m_openedFrame = Time.frameCount;
            gameObject.SetActive(true);
        }

        public void Close()
        {
            Active = false;
            gameObject.SetActive(false);
        }

        private void Update()
        {
            if (!Active || Time.frameCount == m_openedFrame) return;
            if (GameInput.Down("JoyButtonB") || GameInput.Down("JoyRadial")) Close();
            else if (GameInput.Down("JoyButtonA"))
            {
                RadialMenuElement first = GetComponentInChildren<RadialMenuElement>();
                if (Player.m_localPlayer != null && first != null) Player.m_localPlayer.Did("radial " + first.name);
                Close();
            }
        }
    }

    public class RadialMenuElement : MonoBehaviour { }

    public static class RadialData
    {
        public static RadialDataSO SO;
    }

    public class RadialDataSO : ScriptableObject
    {
        public float ElementsDistance = 200f, ElementScaleFactor = 1.2f, NudgeDistance = 20f, RadialReferenceWidth = 600f;
        public bool NudgeSelectedElement = true;
    }
}

namespace GUIFramework
{
    public class GuiInputField : TMP_InputField { }
}
