// Stand-in for the game: the grid of slots that shows an inventory, moved about with the gamepad,
// and one slot of it.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public UIGroupHandler m_uiGroup;
    // The first row shows the hotbar numbers.
    public bool m_showBindings;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;

    private Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    private Vector2i m_selected;
    private bool m_tooltipShown;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui();
    }

    // The D-pad or the left stick moves the selection; A selects, with RT held moves, with LT held
    // splits; X uses.
    public void UpdateGamepad()
    {
        if (m_inventory == null || m_uiGroup == null || !m_uiGroup.IsActive) return;
        int x = m_selected.x, y = m_selected.y;
        if (GameInput.Down("JoyDPadLeft") || GameInput.Down("JoyLStickLeft")) x--;
        if (GameInput.Down("JoyDPadRight") || GameInput.Down("JoyLStickRight")) x++;
        if (GameInput.Down("JoyDPadUp") || GameInput.Down("JoyLStickUp")) y--;
        if (GameInput.Down("JoyDPadDown") || GameInput.Down("JoyLStickDown")) y++;
        m_selected = new Vector2i(Mathf.Clamp(x, 0, m_inventory.GetWidth() - 1), Mathf.Clamp(y, 0, m_inventory.GetHeight() - 1));

        ItemDrop.ItemData item = GetGamepadSelectedItem();
        if (GameInput.Down("JoyButtonA"))
        {
            Modifier mod = GameInput.Held("JoyLTrigger") ? Modifier.Split
                : GameInput.Held("JoyRTrigger") ? Modifier.Move : Modifier.Select;
            if (m_onSelected != null) m_onSelected(this, item, m_selected, mod);
        }
        else if (GameInput.Down("JoyButtonX") && item != null && m_onRightClick != null)
            m_onRightClick(this, item, m_selected);
    }

    // Lays out a slot per cell when the size changes, then shows what each cell holds.
    private void UpdateGui()
    {
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (m_elements.Count != w * h) Build(w, h);
        bool active = m_uiGroup != null && m_uiGroup.IsActive;
        InventoryElement tip = null;
        foreach (InventoryElement el in m_elements)
        {
            ItemDrop.ItemData it = m_inventory.GetItemAt(el.m_pos.x, el.m_pos.y);
            el.m_used = it != null;
            el.m_icon.enabled = it != null;
            el.m_icon.sprite = it != null ? it.GetIcon() : null;
            el.m_amount.text = it != null && it.m_shared.m_maxStackSize > 1 ? it.m_stack + "/" + it.m_shared.m_maxStackSize : "";
            el.m_quality.enabled = it != null && it.m_shared.m_maxQuality > 1;
            el.m_quality.text = it != null ? it.m_quality.ToString() : "";
            el.m_equiped.enabled = it != null && it.m_equipped;
            bool sel = active && el.m_pos == m_selected;
            if (el.m_selected.activeSelf != sel) el.m_selected.SetActive(sel);
            if (sel && it != null) tip = el;
        }
        if (tip != null)
        {
            ItemDrop.ItemData it = m_inventory.GetItemAt(tip.m_pos.x, tip.m_pos.y);
            tip.m_tooltip.Set(it.m_shared.m_name, it.m_shared.m_description);
            tip.m_tooltip.Show();
            m_tooltipShown = true;
        }
        else if (m_tooltipShown)
        {
            m_tooltipShown = false;
            UITooltip.HideTooltip();
        }
    }

    private void Build(int w, int h)
    {
        foreach (InventoryElement el in m_elements) Destroy(el.gameObject);
        m_elements.Clear();
        RectTransform rt = (RectTransform)transform;
        rt.sizeDelta = new Vector2(w * m_elementSpace - (m_elementSpace - 64f), h * m_elementSpace - (m_elementSpace - 64f));
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                GameObject go = Instantiate(m_elementPrefab, transform, false);
                go.name = "Element " + x + "," + y;
                RectTransform e = (RectTransform)go.transform;
                e.anchorMin = e.anchorMax = new Vector2(0f, 1f);
                e.anchoredPosition = new Vector2(x * m_elementSpace + 32f, -y * m_elementSpace - 32f);
                // No slot's click handlers are wired here, so clicking a slot with the mouse does
                // nothing. In the game's grid, each slot's left and right clicks are passed on to
                // m_onSelected and m_onRightClick.
                InventoryElement el = go.GetComponent<InventoryElement>();
                el.m_pos = new Vector2i(x, y);
                TMP_Text binding = go.transform.Find("binding").GetComponent<TMP_Text>();
                binding.enabled = m_showBindings && y == 0;
                binding.text = (x + 1).ToString();
                m_elements.Add(el);
            }
    }

    public ItemDrop.ItemData GetGamepadSelectedItem() => m_inventory != null ? m_inventory.GetItemAt(m_selected.x, m_selected.y) : null;

    public RectTransform GetGamepadSelectedElement()
    {
        foreach (InventoryElement el in m_elements) if (el.m_pos == m_selected) return (RectTransform)el.transform;
        return null;
    }

    public void SetGamepadSelection(Vector2i pos) => m_selected = pos;

    // Nothing scrolls here; the grids show every cell.
    public void ResetView() { }
}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public Image m_equiped;
    public GameObject m_selected;
    public UITooltip m_tooltip;
    public bool m_used;
    public Vector2i m_pos;

    public Vector2i Position => m_pos;
}
