// Stand-in for the game: the world objects a player uses (chest, item stand, mannequin, boss altar,
// catapult), the switch they are used through, their network view, and the use and hover
// interfaces. No network: an RPC is a call by name on the same object.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

// A built piece, with its display name.
public class Piece : MonoBehaviour
{
    public string m_name = "";
}

// Ward checks: everyone has access everywhere here.
public static class PrivateArea
{
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) => true;
}

// The places a mannequin shows gear.
public enum VisSlot { HandRight, HandLeft, Helmet, Chest, Legs, Shoulder, Utility }

public class ZNetView : MonoBehaviour
{
    private readonly Dictionary<string, Action<object[]>> m_functions = new Dictionary<string, Action<object[]>>();

    /// <summary>
    /// In this stub the view only checks that the object is still alive. In the game, a view is
    /// valid only while it has a network object to sync with.
    /// </summary>
    public bool IsValid() => this != null;

    public void Register(string name, Action<object[]> f) => m_functions[name] = f;

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Action<object[]> f)) f(parameters);
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_chestwood";
    private readonly Inventory m_inventory = new Inventory("$piece_chestwood", null, 6, 3);

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// This stub opens the chest's window at once for anyone. The game's chest first checks ward
    /// access and, for a private chest, its owner, then asks the object's owner over the network
    /// before opening.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this, 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

// Something used on its own: a mannequin's pedestal or a catapult's load point. Its owner decides
// what a use does.
public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public Callback m_onUse;
    public string m_name = "";
    public string m_hoverText = "";

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n" + m_hoverText);
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_itemstand";
    public StatusEffect m_guardianPower;
    public bool m_canBeRemoved = true;
    // Kinds it takes; empty takes any kind that has an attach point.
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    private ZNetView m_nview;
    private ItemDrop.ItemData m_item;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_DropItem", args => DropItem());
    }

    public bool HaveAttachment() => m_item != null;
    public int GetAttachedItem() => m_item != null ? ObjectDB.Hash(m_item.m_dropPrefab.name) : 0;

    private bool CanAttach(ItemDrop.ItemData item) =>
        (m_supportedTypes.Count == 0 || m_supportedTypes.Contains(item.m_shared.m_itemType))
        && item.m_dropPrefab != null && item.m_dropPrefab.transform.Find("attach") != null;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || HaveAttachment() || !CanAttach(item)) return false;
        if (item.m_equipped) user.UnequipItem(item, false);
        m_item = item.Clone();
        m_item.m_stack = 1;
        user.GetInventory().RemoveItem(item, 1);
        return true;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment() || !m_canBeRemoved) return false;
        m_nview.InvokeRPC("RPC_DropItem");
        return true;
    }

    private void DropItem()
    {
        if (m_item == null) return;
        World.GiveBack(m_item);
        m_item = null;
    }

    public string GetHoverText()
    {
        if (HaveAttachment())
            return Localization.instance.Localize(m_name + " (" + m_item.m_shared.m_name + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_take");
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_HotbarUse</b></color>] $piece_itemstand_attach");
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
}

// A mannequin: a slot per place it shows gear, each used through its pedestal switch.
public class ArmorStand : MonoBehaviour
{
    [Serializable]
    public class ArmorStandSlot
    {
        public Switch m_switch;
        public VisSlot m_slot;
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
        public ItemDrop.ItemData m_item;
    }

    public string m_name = "$piece_armorstand";
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_DropItem", args => DropItem((int)args[0]));
        foreach (ArmorStandSlot slot in m_slots) slot.m_switch.m_onUse = OnUse;
        for (int i = 0; i < m_slots.Count; i++) UpdateHover(i);
    }

    public bool HaveAttachment(int index) => m_slots[index].m_item != null;
    public int GetAttachedItem(int index) => HaveAttachment(index) ? ObjectDB.Hash(m_slots[index].m_item.m_dropPrefab.name) : 0;

    private bool CanAttach(ArmorStandSlot slot, ItemDrop.ItemData item) =>
        slot.m_supportedTypes.Count == 0 || slot.m_supportedTypes.Contains(item.m_shared.m_itemType);

    // An item puts it on the pedestal's slot; an empty use takes back what is there.
    private bool OnUse(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        int i = m_slots.FindIndex(s => s.m_switch == caller);
        if (i < 0) return false;
        if (item == null)
        {
            if (!HaveAttachment(i)) return false;
            m_nview.InvokeRPC("RPC_DropItem", i);
            return true;
        }
        if (HaveAttachment(i) || !CanAttach(m_slots[i], item)) return false;
        if (item.m_equipped) user.UnequipItem(item, false);
        ItemDrop.ItemData copy = item.Clone();
        copy.m_stack = 1;
        copy.m_equipped = false;
        m_slots[i].m_item = copy;
        user.GetInventory().RemoveItem(item, 1);
        UpdateHover(i);
        return true;
    }

    private void DropItem(int index)
    {
        if (index < 0 || index >= m_slots.Count || !HaveAttachment(index)) return;
        World.GiveBack(m_slots[index].m_item);
        m_slots[index].m_item = null;
        UpdateHover(index);
    }

    private void UpdateHover(int i)
    {
        Switch sw = m_slots[i].m_switch;
        sw.m_name = m_name;
        sw.m_hoverText = HaveAttachment(i)
            ? "[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_take"
            : "[<color=yellow><b>$KEY_HotbarUse</b></color>] $piece_itemstand_attach";
    }
}

// A boss altar: offering enough of its item calls the boss.
public class OfferingBowl : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_offerbowl";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public bool m_useItemStands;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        (user as Player)?.Message(MessageHud.MessageType.Center, "$msg_offerwrong");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        Player player = user as Player;
        string name = m_bossItem.m_itemData.m_shared.m_name;
        if (item == null || item.m_shared.m_name != name)
        {
            player?.Message(MessageHud.MessageType.Center, "$msg_offerwrong");
            return false;
        }
        if (user.GetInventory().CountItems(name) < m_bossItems)
        {
            player?.Message(MessageHud.MessageType.Center, "$msg_incompleteoffering");
            return false;
        }
        // In this stub the offered items are taken and the done message shows, but nothing
        // appears. The game's altar spawns the boss near the bowl.
        user.GetInventory().RemoveItem(name, m_bossItems);
        player?.Message(MessageHud.MessageType.Center, "$msg_offerdone");
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_offerbowl_offeritem");
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

// A catapult: an item loaded at its load point is shot a moment later, then the arm swings back.
public class Catapult : MonoBehaviour
{
    public Switch m_loadPoint;
    public float m_shootDelay = 2f;
    public float m_armReturnTime = 3f;
    private ItemDrop.ItemData m_loadedItem;
    private float m_armAnimTime;

    private void Awake()
    {
        m_loadPoint.m_onUse = OnLoad;
        m_loadPoint.m_name = "$piece_catapult";
        m_loadPoint.m_hoverText = "[<color=yellow><b>$KEY_HotbarUse</b></color>] $piece_catapult_load";
    }

    private bool CanItemBeLoaded(ItemDrop.ItemData item) => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material;

    private bool OnLoad(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || m_loadedItem != null || m_armAnimTime != 0f || !CanItemBeLoaded(item)) return false;
        m_loadedItem = item.Clone();
        m_loadedItem.m_stack = 1;
        user.GetInventory().RemoveItem(item, 1);
        Invoke("Shoot", m_shootDelay);
        return true;
    }

    /// <summary>
    /// In this stub the loaded copy is cleared and the arm's return starts, but nothing is
    /// launched, so the item is simply gone. The game's catapult throws the loaded item as a
    /// projectile.
    /// </summary>
    private void Shoot()
    {
        if (m_loadedItem == null) return;
        m_loadedItem = null;
        m_armAnimTime = m_armReturnTime;
    }

    private void Update()
    {
        if (m_armAnimTime > 0f) m_armAnimTime = Mathf.Max(0f, m_armAnimTime - Time.deltaTime);
    }
}
