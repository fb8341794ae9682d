// Stand-in for the game: an inventory that holds items at grid positions, and the grid position.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 7919 + y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public float GetTotalWeight() => m_totalWeight;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == name) n += it.m_stack;
        return n;
    }

    // Every item fills from the top here.
    public bool TopFirst(ItemDrop.ItemData item) => true;

    // The first free cell, row by row from the top or from the bottom; (-1, -1) when full.
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int r = 0; r < m_height; r++)
        {
            int y = topFirst ? r : m_height - 1 - r;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality
        && a.m_worldLevel == b.m_worldLevel && a.m_shared.m_maxStackSize > 1;

    // Whether `stack` of the item fits, in partly filled stacks and free cells together.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (Stacks(it, item)) room += Mathf.Max(0, max - it.m_stack);
        room += (m_width * m_height - m_inventory.Count) * max;
        return room >= stack;
    }

    // Moves as much of the item as fits onto matching stacks here; gives the stack size.
    private int TopUp(ItemDrop.ItemData item)
    {
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (item.m_stack <= 0 || !Stacks(it, item) || it.m_stack >= max) continue;
            int n = Mathf.Min(item.m_stack, max - it.m_stack);
            it.m_stack += n;
            item.m_stack -= n;
        }
        return max;
    }

    // Tops up matching stacks first, then takes free cells. False when it does not all fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int max = TopUp(item);
        while (item.m_stack > max)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = max;
            item.m_stack -= max;
            part.m_gridPos = FindEmptySlot(TopFirst(part));
            m_inventory.Add(part);
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = FindEmptySlot(TopFirst(item));
            m_inventory.Add(item);
        }
        Changed(false, false);
        return true;
    }

    // Puts the item at a given cell, which must be free.
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed(false, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    // Takes `amount` of the named item, from any of its stacks.
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData it in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (it.m_shared.m_name != name) continue;
            int n = Mathf.Min(amount, it.m_stack);
            it.m_stack -= n;
            amount -= n;
            if (it.m_stack <= 0) m_inventory.Remove(it);
        }
        Changed(false, false);
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed(false, false);
    }

    // Moves the whole stack in: onto matching stacks first, the rest into a free cell. True when
    // all of it moved.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == this || !fromInventory.ContainsItem(item)) return false;
        TopUp(item);
        Vector2i pos = FindEmptySlot(TopFirst(item));
        if (item.m_stack <= 0 || pos.x >= 0) fromInventory.m_inventory.Remove(item);
        if (item.m_stack > 0 && pos.x >= 0)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        fromInventory.Changed(false, false);
        Changed(false, false);
        return item.m_stack <= 0 || m_inventory.Contains(item);
    }

    // Moves `amount` of the item to cell (x, y): onto a matching stack, into a free cell, or, for a
    // whole stack, in exchange for what is there.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height || !fromInventory.ContainsItem(item)) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == item) return true;
        if (there != null && Stacks(there, item))
        {
            int n = Mathf.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            if (n <= 0) return false;
            there.m_stack += n;
            fromInventory.RemoveItem(item, n);
        }
        else if (there != null)
        {
            if (amount < item.m_stack) return false;
            m_inventory.Remove(there);
            fromInventory.m_inventory.Remove(item);
            there.m_gridPos = item.m_gridPos;
            fromInventory.m_inventory.Add(there);
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        else if (amount == item.m_stack)
        {
            fromInventory.m_inventory.Remove(item);
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        else
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            part.m_equipped = false;
            part.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(part);
            item.m_stack -= amount;
        }
        fromInventory.Changed(false, false);
        Changed(false, false);
        return true;
    }

    // Called after every change. Nothing listens here, so both flags only keep the game's call
    // shape; the weight is recounted either way.
    public void Changed(bool quiet, bool weightOnly)
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData it in m_inventory) m_totalWeight += it.m_shared.m_weight * it.m_stack;
    }
}
