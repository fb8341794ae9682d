// Stand-in for the game: the HUD (bars, food, Forsaken power, status effects, crosshair and hover
// text, action progress, build panel), its bars, the game hotbar, the minimap, the messages, the
// key hints and status effects. World.Load builds their objects and wires the fields.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheim.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public static Color s_colorRedish = new Color(1f, 0.5f, 0.4f, 1f);

    public GameObject m_rootObject;
    public RectTransform m_healthPanel, m_healthBarRoot, m_foodBarRoot, m_staminaBar2Root, m_eitrBarRoot;
    public RectTransform m_adrenalineBarRoot;
    public GuiBar m_healthBarFast, m_healthBarSlow, m_staminaBar2Fast, m_staminaBar2Slow, m_eitrBarFast, m_eitrBarSlow;
    public TMP_Text m_healthText, m_staminaText, m_eitrText;
    public Image[] m_foodIcons;
    public TMP_Text[] m_foodTime;
    public RectTransform m_gpRoot;
    public Image m_gpIcon;
    public TMP_Text m_gpName, m_gpCooldown;
    public RectTransform m_statusEffectListRoot, m_statusEffectTemplate;
    public List<RectTransform> m_statusEffects = new List<RectTransform>();
    public List<StatusEffect> m_tempStatusEffects = new List<StatusEffect>();
    public Image m_crosshair, m_crosshairBow;
    public TMP_Text m_hoverName, m_actionName;
    public GameObject m_actionBarRoot;
    public GuiBar m_actionProgress;
    public RadialBase m_radialMenu;
    public BuildUi m_buildUi;

    bool m_userHidden, m_hidePieces;
    float m_staminaFlashAt = -10f, m_eitrFlashAt = -10f;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    public static bool InRadial() => instance != null && instance.m_radialMenu != null && instance.m_radialMenu.Active;
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_buildUi != null && instance.m_buildUi.gameObject.activeSelf;

    public void ShowPieceSelection()
    {
        m_hidePieces = false;
        if (!m_buildUi.gameObject.activeSelf) m_buildUi.gameObject.SetActive(true);
    }

    // The panel closes once the frame's input has been read, so the A that picked is no jump.
    public void HidePieceSelection() => m_hidePieces = true;

    private void LateUpdate()
    {
        if (m_hidePieces && m_buildUi.gameObject.activeSelf) m_buildUi.gameObject.SetActive(false);
        m_hidePieces = false;
    }

    public void StaminaBarEmptyFlash()
    {
        m_staminaFlashAt = Time.time;
    }

    public void EitrBarEmptyFlash()
    {
        m_eitrFlashAt = Time.time;
    }

    private void Update()
    {
        if (GameInput.Down("JoyToggleHUD"))
        {
            m_userHidden = !m_userHidden;
            m_rootObject.SetActive(!m_userHidden);
        }
        Player p = Player.m_localPlayer;
        if (p == null) return;
        UpdateBars(p);
        UpdateFood(p);
        UpdateGuardianPower(p);
        UpdateStatusEffects(p.m_statusEffects);
        UpdateCrosshair(p);
        UpdateActionProgress(p);
    }

    void UpdateBars(Player p)
    {
        Bar(m_healthBarFast, m_healthBarSlow, m_healthText, p.GetHealth(), p.GetMaxHealth());
        Bar(m_staminaBar2Fast, m_staminaBar2Slow, m_staminaText, p.GetStamina(), p.GetMaxStamina());
        Bar(m_eitrBarFast, m_eitrBarSlow, m_eitrText, p.GetEitr(), p.GetMaxEitr());
        bool eitr = p.GetMaxEitr() > 0f;
        if (m_eitrBarRoot.gameObject.activeSelf != eitr) m_eitrBarRoot.gameObject.SetActive(eitr);
        Flash(m_staminaBar2Root, m_staminaFlashAt);
        Flash(m_eitrBarRoot, m_eitrFlashAt);
    }

    /// <summary>
    /// The fast and slow bars get the same value at once here, so the slow bar never trails behind
    /// as it does in the game.
    /// </summary>
    static void Bar(GuiBar fast, GuiBar slow, TMP_Text text, float v, float max)
    {
        float k = max > 0f ? v / max : 0f;
        fast.SetValue(k);
        slow.SetValue(k);
        string t = Mathf.CeilToInt(v).ToString();
        if (text.text != t) text.text = t;
    }

    // The bar's background turns red for a moment after a refused press.
    static void Flash(RectTransform root, float at)
    {
        Image bkg = root.Find("bkg").GetComponent<Image>();
        Color want = Time.time - at < 0.3f ? s_colorRedish : new Color(0f, 0f, 0f, 0.6f);
        if (bkg.color != want) bkg.color = want;
    }

    void UpdateFood(Player p)
    {
        for (int i = 0; i < m_foodIcons.Length; i++)
        {
            Player.Food f = i < p.m_foods.Count ? p.m_foods[i] : null;
            GameObject icon = m_foodIcons[i].gameObject;
            if (icon.activeSelf != (f != null)) icon.SetActive(f != null);
            if (m_foodTime[i].gameObject.activeSelf != (f != null)) m_foodTime[i].gameObject.SetActive(f != null);
            if (f == null) continue;
            m_foodIcons[i].sprite = f.m_item.GetIcon();
            string t = TimeText(f.m_time);
            if (m_foodTime[i].text != t) m_foodTime[i].text = t;
        }
    }

    void UpdateGuardianPower(Player p)
    {
        p.GetGuardianPowerHUD(out StatusEffect se, out float cooldown);
        bool on = se != null;
        if (m_gpRoot.gameObject.activeSelf != on) m_gpRoot.gameObject.SetActive(on);
        if (!on) return;
        m_gpIcon.sprite = se.m_icon;
        Color tint = cooldown > 0f ? Color.grey : Color.white;
        if (m_gpIcon.color != tint) m_gpIcon.color = tint;
        string name = Localization.instance.Localize(se.m_name);
        if (m_gpName.text != name) m_gpName.text = name;
        string cd = cooldown > 0f ? TimeText(cooldown) : Localization.instance.Localize("$hud_ready");
        if (m_gpCooldown.text != cd) m_gpCooldown.text = cd;
    }

    // One entry per effect, right to left from the list's corner, in the order of the effects.
    void UpdateStatusEffects(List<StatusEffect> effects)
    {
        m_tempStatusEffects.Clear();
        m_tempStatusEffects.AddRange(effects);
        while (m_statusEffects.Count < effects.Count)
        {
            RectTransform e = Instantiate(m_statusEffectTemplate, m_statusEffectListRoot);
            e.name = "StatusEffect";
            e.gameObject.SetActive(true);
            m_statusEffects.Add(e);
        }
        while (m_statusEffects.Count > effects.Count)
        {
            RectTransform e = m_statusEffects[m_statusEffects.Count - 1];
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
            e.SetParent(null, false);
            Destroy(e.gameObject);
        }
        for (int i = 0; i < effects.Count; i++)
        {
            StatusEffect se = effects[i];
            RectTransform e = m_statusEffects[i];
            Vector2 at = new Vector2(-i * 70f, 0f);
            if (e.anchoredPosition != at) e.anchoredPosition = at;
            e.Find("Icon").GetComponent<Image>().sprite = se.m_icon;
            TMP_Text time = e.Find("TimeText").GetComponent<TMP_Text>();
            string t = se.m_ttl > 0f ? TimeText(se.m_ttl - se.GetDuration()) : "";
            if (time.text != t) time.text = t;
            e.Find("Cooldown").GetComponent<Image>().fillAmount = se.m_ttl > 0f ? se.GetDuration() / se.m_ttl : 0f;
        }
    }

    // The hover text of what the player looks at, under the crosshair.
    public void UpdateCrosshair(Player player)
    {
        Hoverable h = player.m_hovering != null && player.TakeInput() ? player.m_hovering.GetComponent<Hoverable>() : null;
        string text = h != null ? Localization.instance.Localize(h.GetHoverText()) : "";
        if (m_hoverName.text != text) m_hoverName.text = text;
        Color want = h != null ? Color.white : new Color(1f, 1f, 1f, 0.5f);
        if (m_crosshair.color != want) m_crosshair.color = want;
    }

    // The game's own bar for actions longer than half a second, such as equipping armour.
    public void UpdateActionProgress(Player player)
    {
        player.GetActionProgress(out string name, out float progress, out Player.MinorActionData data);
        bool show = !string.IsNullOrEmpty(name) && data.m_duration > 0.5f;
        if (m_actionBarRoot.activeSelf != show) m_actionBarRoot.SetActive(show);
        if (!show) return;
        string text = Localization.instance.Localize(name);
        if (m_actionName.text != text) m_actionName.text = text;
        m_actionProgress.SetValue(progress);
    }

    public static string TimeText(float seconds)
    {
        return seconds >= 60f ? Mathf.CeilToInt(seconds / 60f) + "m" : Mathf.CeilToInt(Mathf.Max(0f, seconds)) + "s";
    }
}

// A bar whose fill image follows a 0..1 value across the bar's width.
public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public bool m_smoothFill, m_smoothDrain = true;
    public float m_smoothSpeed = 1f, m_changeDelay = 0.5f;
    float m_value = 1f;

    /// <summary>
    /// The fill width jumps to the new value at once. m_smoothFill, m_smoothDrain, m_smoothSpeed
    /// and m_changeDelay are never read here, whereas the game's bar eases toward the value.
    /// </summary>
    public void SetValue(float v)
    {
        m_value = Mathf.Clamp01(v);
        float w = ((RectTransform)transform).rect.width * m_value;
        if (m_bar.sizeDelta.x != w) m_bar.sizeDelta = new Vector2(w, m_bar.sizeDelta.y);
    }

    public float GetValue() => m_value;
}

// The game's own hotbar: the bag's top row, moved through and used with the D-pad.
public class HotkeyBar : MonoBehaviour
{
    public List<Image> m_icons = new List<Image>();
    public List<TMP_Text> m_amounts = new List<TMP_Text>();
    public List<GameObject> m_selection = new List<GameObject>();
    public int m_selected;

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Inventory inv = p.GetInventory();
        if (p.TakeInput())
        {
            if (GameInput.Down("JoyHotbarLeft")) m_selected = Mathf.Max(0, m_selected - 1);
            if (GameInput.Down("JoyHotbarRight")) m_selected = Mathf.Min(m_icons.Count - 1, m_selected + 1);
            if (GameInput.Down("JoyHotbarUse"))
            {
                ItemDrop.ItemData item = inv.GetItemAt(m_selected, 0);
                if (item != null) p.UseItem(inv, item, false);
            }
        }
        for (int i = 0; i < m_icons.Count; i++)
        {
            ItemDrop.ItemData item = inv.GetItemAt(i, 0);
            Image icon = m_icons[i];
            if (icon.enabled != (item != null)) icon.enabled = item != null;
            if (item != null) icon.sprite = item.GetIcon();
            string amount = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
            if (m_amounts[i].text != amount) m_amounts[i].text = amount;
            bool sel = i == m_selected;
            if (m_selection[i].activeSelf != sel) m_selection[i].SetActive(sel);
        }
    }
}

// The build panel: pieces picked with the D-pad and A, closed with B.
public class BuildUi : MonoBehaviour
{
    public TMP_InputField m_searchField;
    public List<Button> m_pieces = new List<Button>();

    public bool SearchFieldFocused => m_searchField != null && m_searchField.isFocused;

    private void OnEnable()
    {
        if (EventSystem.current != null && m_pieces.Count > 0) EventSystem.current.SetSelectedGameObject(m_pieces[0].gameObject);
    }

    private void Update()
    {
        if (GameInput.Down("JoyButtonB")) { Hud.instance.HidePieceSelection(); return; }
        PadNav.Update(m_pieces, 5);
    }

    public void OnPiecePicked(string piece)
    {
        if (Player.m_localPlayer != null) Player.m_localPlayer.Did("select piece " + piece);
        Hud.instance.HidePieceSelection();
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public GameObject m_smallRoot, m_largeRoot;
    public RawImage m_mapImageSmall;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance != null && instance.m_largeRoot.activeSelf;

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (IsOpen())
        {
            if (GameInput.Down("JoyMap") || GameInput.Down("JoyButtonB")) SetMapMode(false);
        }
        else if (p != null && p.TakeInput() && GameInput.Down("JoyMap")) SetMapMode(true);
    }

    /// <summary>
    /// This stub has only the small and the large map; the game also has a mode that shows no map.
    /// </summary>
    public void SetMapMode(bool large)
    {
        m_largeRoot.SetActive(large);
        m_smallRoot.SetActive(!large);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_messageText, m_messageCenterText;
    public Image m_messageIcon;
    // Every message shown, localized, newest last.
    public List<string> m_log = new List<string>();

    readonly Queue<(string text, Sprite icon)> m_queue = new Queue<(string, Sprite)>();
    float m_topLeftUntil = -1f, m_centerUntil = -1f;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        m_log.Add(text);
        if (m_log.Count > 50) m_log.RemoveAt(0);
        if (type == MessageType.TopLeft) m_queue.Enqueue((text, icon));
        else { m_messageCenterText.text = text; m_centerUntil = Time.time + 2f; }
    }

    // Top-left messages show one after another, four seconds each.
    private void Update()
    {
        if (Time.time >= m_topLeftUntil && m_queue.Count > 0)
        {
            var (text, icon) = m_queue.Dequeue();
            m_messageText.text = text;
            m_messageIcon.sprite = icon;
            m_messageIcon.enabled = icon != null;
            m_topLeftUntil = Time.time + 4f;
        }
        else if (Time.time >= m_topLeftUntil && m_messageText.text != "")
        {
            m_messageText.text = "";
            m_messageIcon.enabled = false;
        }
        if (Time.time >= m_centerUntil && m_messageCenterText.text != "") m_messageCenterText.text = "";
    }
}

// The button hints at the bottom right: combat, build, wheel and inventory sets, shown by state.
public class KeyHints : MonoBehaviour
{
    // One hint text: the glyph of its action's button, then its label.
    [System.Serializable]
    public class Hint
    {
        public TMP_Text m_text;
        public string m_action, m_label;
    }

    public static KeyHints instance;
    public GameObject m_combatHints, m_buildHints, m_radialHints, m_inventoryHints, m_inventoryWithContainerHints;
    public List<Hint> m_hints = new List<Hint>();
    bool m_keyHintsEnabled = true;
    int m_textsFor = -1;

    private void Awake()
    {
        instance = this;
        ApplySettings();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ApplySettings() => m_keyHintsEnabled = PlatformPrefs.GetInt("KeyHints", 1) == 1;

    private void Update() => UpdateHints();

    public void UpdateHints()
    {
        Player p = Player.m_localPlayer;
        // The texts follow the layout's bindings.
        if ((int)ZInput.InputLayout != m_textsFor)
        {
            m_textsFor = (int)ZInput.InputLayout;
            foreach (Hint h in m_hints)
                h.m_text.text = ZInput.instance.GetBoundKeyString(h.m_action) + "  " + Localization.instance.Localize(h.m_label);
        }
        bool on = m_keyHintsEnabled && p != null && ZInput.IsGamepadActive() && !Menu.IsVisible() && !Minimap.IsOpen();
        bool bag = InventoryGui.IsVisible();
        bool chest = bag && InventoryGui.instance.IsContainerOpen();
        bool wheel = Hud.InRadial();
        Set(m_inventoryHints, on && bag && !chest);
        Set(m_inventoryWithContainerHints, on && chest);
        Set(m_radialHints, on && !bag && wheel);
        Set(m_buildHints, on && !bag && !wheel && p.InPlaceMode());
        Set(m_combatHints, on && !bag && !wheel && !p.InPlaceMode());
    }

    static void Set(GameObject go, bool on)
    {
        if (go.activeSelf != on) go.SetActive(on);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;

    public float GetDuration() => m_time;
}
