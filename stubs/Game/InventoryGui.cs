// Stand-in for the game: the inventory screen (the player's bag, an open container, crafting and
// info panels, the split dialog), its gamepad groups, and the effects it plays.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_inventoryRoot;
    public RectTransform m_player, m_container, m_crafting, m_info;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_weight, m_armor, m_containerName, m_containerWeight;
    public Button m_takeAllButton, m_stackAllButton, m_craftButton, m_dropButton;
    // Container, player, crafting, info.
    public UIGroupHandler[] m_uiGroups = new UIGroupHandler[0];
    public SplitDialog m_splitDialog;
    public GameObject m_trophiesPanel, m_achievementsPanel, m_skillsDialog, m_textsDialog, m_variantDialog;
    public EffectList m_moveItemEffects = new EffectList();
    // The ghost of a carried item, with an "icon" child.
    public GameObject m_dragItemPrefab;

    private Container m_currentContainer;
    private GameObject m_dragGo;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private ItemDrop.ItemData m_splitItem;
    private Inventory m_splitInventory;
    private int m_multiCraftAmount = 1;
    private int m_activeGroup = 1;
    private int m_shownFrame = -1;

    public InventoryGrid ContainerGrid => m_containerGrid;
    public int ActiveGroup => m_activeGroup;

    private void Awake()
    {
        instance = this;
        foreach (InventoryGrid g in new[] { m_playerGrid, m_containerGrid })
        {
            g.m_onSelected = OnSelectedItem;
            g.m_onRightClick = OnRightClickItem;
        }
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        m_stackAllButton.onClick.AddListener(OnStackAll);
        m_dropButton.onClick.AddListener(OnDropOutside);
        m_splitDialog.m_okButton.onClick.AddListener(OnSplitOk);
        m_splitDialog.m_cancelButton.onClick.AddListener(OnSplitCancel);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        Destroy(m_playerGrid.m_elementPrefab);
        Destroy(m_dragItemPrefab);
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.gameObject.activeSelf;

    public bool IsContainerOpen() => m_currentContainer != null;

    public void Show(Container container, int activeGroup = 1)
    {
        if (Player.m_localPlayer == null) return;
        if (container != null) m_currentContainer = container;
        if (!m_inventoryRoot.gameObject.activeSelf)
        {
            m_inventoryRoot.gameObject.SetActive(true);
            m_shownFrame = Time.frameCount;
        }
        SetActiveGroup(m_uiGroups[activeGroup], false);
    }

    public void Hide()
    {
        if (!IsVisible()) return;
        SetupDragItem(null, null, 1);
        OnSplitCancel();
        m_currentContainer = null;
        UITooltip.HideTooltip();
        m_inventoryRoot.gameObject.SetActive(false);
    }

    // Runs every frame. Closed, it opens on Y, read here by its button name; open, it reads the pad, then
    // shows the bag and the container.
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (!IsVisible())
        {
            if (player != null && player.TakeInput() && !player.InPlaceMode() && GameInput.Down("JoyButtonY")) Show(null);
            return;
        }
        if (player == null) { Hide(); return; }

        if (m_splitDialog.gameObject.activeSelf)
        {
            if (GameInput.Down("JoyButtonA")) OnSplitOk();
            else if (GameInput.Down("JoyButtonB")) OnSplitCancel();
        }
        else
        {
            if (GameInput.Down("JoyTabLeft")) NextGroup(-1);
            else if (GameInput.Down("JoyTabRight")) NextGroup(1);
            m_playerGrid.UpdateGamepad();
            if (IsContainerOpen()) m_containerGrid.UpdateGamepad();
            if (Time.frameCount != m_shownFrame)
            {
                // B closes unless an item is carried; LateUpdate drops the carry on B instead.
                if (GameInput.Down("JoyButtonB") && m_dragGo == null) { Hide(); return; }
                if (GameInput.Down("JoyButtonY")) { Hide(); return; }
            }
        }

        UpdateContainer(player);
        Inventory bag = player.GetInventory();
        m_playerGrid.UpdateInventory(bag, player, m_dragItem);
        string weight = Mathf.CeilToInt(bag.GetTotalWeight()).ToString();
        if (m_weight.text != weight) m_weight.text = weight;
        UpdateDrag();
    }

    private void LateUpdate()
    {
        if (IsVisible() && m_dragGo != null && GameInput.Down("JoyButtonB")) SetupDragItem(null, null, 1);
    }

    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null)
        {
            // A destroyed container compares equal to null; let it go.
            m_currentContainer = null;
            if (m_container.gameObject.activeSelf) m_container.gameObject.SetActive(false);
            return;
        }
        if (!m_container.gameObject.activeSelf) m_container.gameObject.SetActive(true);
        Inventory inv = m_currentContainer.GetInventory();
        m_containerGrid.UpdateInventory(inv, null, m_dragItem);
        string name = Localization.instance.Localize(inv.GetName());
        if (m_containerName.text != name) m_containerName.text = name;
        string weight = Mathf.CeilToInt(inv.GetTotalWeight()).ToString();
        if (m_containerWeight.text != weight) m_containerWeight.text = weight;
    }

    // The carried item's ghost sits on the selected slot of the active grid.
    private void UpdateDrag()
    {
        if (m_dragGo == null) return;
        InventoryGrid grid = m_activeGroup == 0 ? m_containerGrid : m_activeGroup == 1 ? m_playerGrid : null;
        RectTransform at = grid != null ? grid.GetGamepadSelectedElement() : null;
        if (at != null) m_dragGo.transform.position = at.position;
        TMP_Text amount = m_dragGo.transform.Find("amount").GetComponent<TMP_Text>();
        string s = m_dragAmount > 1 ? m_dragAmount.ToString() : "";
        if (amount.text != s) amount.text = s;
    }

    private void NextGroup(int step)
    {
        int n = m_uiGroups.Length;
        for (int i = 1; i < n; i++)
        {
            UIGroupHandler g = m_uiGroups[(m_activeGroup + step * i + n * n) % n];
            if (g.gameObject.activeInHierarchy) { SetActiveGroup(g, true); return; }
        }
    }

    private void SetActiveGroup(UIGroupHandler group, bool playSound)
    {
        int index = Array.IndexOf(m_uiGroups, group);
        if (index < 0) return;
        m_activeGroup = index;
        foreach (UIGroupHandler g in m_uiGroups) g.SetActive(g == group);
    }

    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        Inventory inv = grid.GetInventory();
        if (m_dragGo != null)
        {
            // Puts the carried amount down here, or swaps it with what is here.
            if (m_dragInventory.ContainsItem(m_dragItem))
            {
                Unequip(m_dragInventory, inv, m_dragItem);
                inv.MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y);
                m_moveItemEffects.Create(transform.position, Quaternion.identity);
            }
            SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                if (!IsContainerOpen()) return;
                Inventory other = grid == m_playerGrid ? m_containerGrid.GetInventory() : player.GetInventory();
                Unequip(inv, other, item);
                other.MoveItemToThis(inv, item);
                m_moveItemEffects.Create(transform.position, Quaternion.identity);
                break;
            case InventoryGrid.Modifier.Drop:
                Drop(inv, item, item.m_stack);
                break;
            case InventoryGrid.Modifier.Split:
                if (item.m_stack > 1) ShowSplitDialog(item, inv);
                break;
            default:
                SetupDragItem(item, inv, item.m_stack);
                break;
        }
    }

    // X on a bag item uses or equips it; on a container item it takes it into the bag.
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || player == null) return;
        if (grid == m_playerGrid) player.UseItem(grid.GetInventory(), item, true);
        else if (player.GetInventory().MoveItemToThis(grid.GetInventory(), item))
            m_moveItemEffects.Create(transform.position, Quaternion.identity);
    }

    private void OnTakeAll()
    {
        if (m_currentContainer == null) return;
        Inventory from = m_currentContainer.GetInventory(), to = Player.m_localPlayer.GetInventory();
        foreach (ItemDrop.ItemData it in from.GetAllItems().ToArray()) to.MoveItemToThis(from, it);
        m_moveItemEffects.Create(transform.position, Quaternion.identity);
    }

    // Puts every bag item the container already holds some of into the container.
    private void OnStackAll()
    {
        if (m_currentContainer == null) return;
        Inventory to = m_currentContainer.GetInventory(), from = Player.m_localPlayer.GetInventory();
        foreach (ItemDrop.ItemData it in from.GetAllItems().ToArray())
            if (!it.m_equipped && to.CountItems(it.m_shared.m_name) > 0) to.MoveItemToThis(from, it);
        m_moveItemEffects.Create(transform.position, Quaternion.identity);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = Instantiate(m_dragItemPrefab, transform, false);
        m_dragGo.transform.Find("icon").GetComponent<Image>().sprite = item.GetIcon();
        UpdateDrag();
    }

    private void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory)
    {
        m_splitItem = item;
        m_splitInventory = fromInventory;
        Slider s = m_splitDialog.m_splitSlider;
        s.minValue = 1;
        s.maxValue = item.m_stack;
        s.value = Mathf.CeilToInt(item.m_stack / 2f);
        m_splitDialog.gameObject.SetActive(true);
    }

    private void HideSplitDialog() => m_splitDialog.gameObject.SetActive(false);

    // Carries the chosen part of the stack.
    private void OnSplitOk()
    {
        if (m_splitItem != null) SetupDragItem(m_splitItem, m_splitInventory, (int)m_splitDialog.m_splitSlider.value);
        OnSplitCancel();
    }

    private void OnSplitCancel()
    {
        m_splitItem = null;
        m_splitInventory = null;
        HideSplitDialog();
    }

    // Drops the carried item, as a click beside the panels does.
    private void OnDropOutside()
    {
        if (m_dragGo == null) return;
        if (m_dragInventory.ContainsItem(m_dragItem)) Drop(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }

    private void Drop(Inventory inv, ItemDrop.ItemData item, int amount)
    {
        Player player = Player.m_localPlayer;
        Unequip(inv, null, item);
        inv.RemoveItem(item, amount);
        player.Message(MessageHud.MessageType.TopLeft, "$msg_dropped " + item.m_shared.m_name, amount, item.GetIcon());
    }

    // An equipped item that leaves the bag comes off first.
    private static void Unequip(Inventory from, Inventory to, ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        if (from == player.GetInventory() && to != from && player.IsItemEquiped(item)) player.UnequipItem(item, false);
    }
}

// A panel the gamepad can be in; InventoryGui makes one of them active at a time.
public class UIGroupHandler : MonoBehaviour
{
    public GameObject m_defaultElement;
    // Shown while the group is active (the panel's selection frame).
    public GameObject m_enableWhenActive;
    public bool m_active;

    public bool IsActive => m_active && gameObject.activeInHierarchy;

    public void SetActive(bool active)
    {
        m_active = active;
        if (m_enableWhenActive != null && m_enableWhenActive.activeSelf != active) m_enableWhenActive.SetActive(active);
    }
}

// The dialog that picks how much of a stack to carry. Active whenever it shows.
public class SplitDialog : UIGroupHandler
{
    public Slider m_splitSlider;
    public Button m_okButton, m_cancelButton;
}

// Effects played at a place: no sound or picture here, only a count of plays.
[Serializable]
public class EffectList
{
    public int m_played;

    /// <summary>
    /// Here Create only adds one to m_played and returns nothing, while the game's
    /// EffectList.Create spawns the listed effect prefabs at the given position and rotation and
    /// returns the objects it made. So every call in InventoryGui above plays no sound or visual,
    /// and tests can only count the calls.
    /// </summary>
    public void Create(Vector3 basePos, Quaternion baseRot) => m_played++;
}
