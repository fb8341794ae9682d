using System;
using HarmonyLib;
using UnityEngine;

namespace ControllerPro
{
    // Interacting with world objects as the local player. A tap first tries to
    // put fuel in, then to open the object's slot panel; a hold is taken over
    // only for objects whose slots Deposit opens.
    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class Patch_PlayerInteract
    {
        /// <summary>
        /// Returning false skips the game's Interact. Other players and alt use always pass
        /// through.
        /// </summary>
        static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
        {
            try
            {
                if (__instance != Player.m_localPlayer || alt) return true;
                if (!hold)
                {
                    if (Deposit.TryFire(go)) return false;
                    if (Deposit.TryOpen(go)) return false;
                }
                else if (Deposit.Opens(go))
                    return false;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Object slots: " + e.Message);
            }
            // After an exception the game's own interaction runs.
            return true;
        }
    }

    // While our slot panel is open the inventory treats it as an open container.
    [HarmonyPatch(typeof(InventoryGui), "IsContainerOpen")]
    internal static class Patch_IsContainerOpen
    {
        static void Postfix(ref bool __result)
        {
            // This also makes Dim and HudBehind treat the slot panel as an open container.
            if (Deposit.Active) __result = true;
        }
    }

    // While our slot panel is open, it is drawn in place of the game's
    // container panel.
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    internal static class Patch_UpdateContainer
    {
        static bool Prefix(InventoryGui __instance, Player player)
        {
            if (!Deposit.Active) return true;
            try
            {
                Deposit.ShowPanel(__instance, player);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Object slots: " + e.Message);
                // On failure the panel is closed, and the game's container drawing is still
                // skipped this frame.
                Deposit.Close();
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class Patch_OnSelectedItem
    {
        static bool Prefix(InventoryGui __instance, InventoryGrid grid,
                           ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            if (!Deposit.Active) return true;
            try
            {
                // A true from Selected means it handled the selection, so the game's handling is
                // skipped.
                return !Deposit.Selected(__instance, grid, item, mod);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Object slots: " + e.Message);
                // After an exception the selection is dropped.
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    internal static class Patch_OnRightClickItem
    {
        static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (!Deposit.Active) return true;
            // Right-clicking the player grid works as usual unless the item is locked.
            if (grid == __instance.m_playerGrid) return !Deposit.Locked(item);
            if (grid != __instance.ContainerGrid) return true;
            // On the slot grid a right click takes the item back. The game's handling never runs.
            if (item != null) Deposit.TakeItem(item);
            return false;
        }
    }

    [HarmonyPatch(typeof(Switch), "GetHoverText")]
    internal static class Patch_SwitchHover
    {
        static void Postfix(Switch __instance, ref string __result)
        {
            try
            {
                // The fire prompt first, otherwise the slot prompt.
                string act = Deposit.FireHover(__instance.gameObject, __result);
                // A null from FireHover means no fire prompt applies.
                __result = act ?? Deposit.Hover(__instance.gameObject, __result);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(ItemStand), "GetHoverText")]
    internal static class Patch_ItemStandHover
    {
        static void Postfix(ItemStand __instance, ref string __result)
        {
            try { __result = Deposit.Hover(__instance.gameObject, __result); } catch { }
        }
    }

    [HarmonyPatch(typeof(OfferingBowl), "GetHoverText")]
    internal static class Patch_OfferingBowlHover
    {
        static void Postfix(OfferingBowl __instance, ref string __result)
        {
            try { __result = Deposit.Hover(__instance.gameObject, __result); } catch { }
        }
    }

    // Take all and stack all do nothing while our slot panel is open.
    [HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
    internal static class Patch_OnTakeAll
    {
        static bool Prefix() { return !Deposit.Active; }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnStackAll")]
    internal static class Patch_OnStackAll
    {
        static bool Prefix() { return !Deposit.Active; }
    }
}
