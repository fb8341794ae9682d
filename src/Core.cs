using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ControllerPro;

internal static class Core
{
    // Seconds after the menu disappears during which we keep our own state
    // rather than reacting as if the game suddenly owns the controller.
    private const float CloseGrace = 0.5f;

    // Hold targets. None means no hold is running.
    private const int None = 0, BtnY = 1, BtnX = 2, BtnA = 3, BtnLS = 4;

    public static bool InGuiUpdate;
    public static bool InGridUpdate;
    public static bool SuppressY, SuppressB;
    public static bool SuppressA; // A on a stack, which splits when held
    public static bool SuppressAX; // LT A that lifts one
    public static bool SuppressX;         // X that assigns when held, on a player slot
    public static bool SuppressTriggers;
    public static bool SuppressGridAll;
    public static bool StripShowing;
    public static bool FavWorld;
    public static bool DownOwned;
    public static bool DownIsGP;
    public static bool FavLT;
    public static bool FavFace;
    public static bool PadRadialLt;

    /// <summary>
    /// The radial and hide buttons always belong to favourites; the face buttons only while FavFace
    /// is set.
    /// </summary>
    public static bool TakenByFavorites(string name) =>
        name == "JoyRadial" || name == "JoyHide"
        || (FavFace && (name == "JoyJump" || name == "JoyUse" || name == "JoyDodge" || name == "JoyBuildMenu" || name == "JoyInventory"));
    public static bool Assigning;
    public static bool QuickAssign;  // the picker opened on its own, without a bag item

    private static ItemDrop.ItemData assignItem;

    // Frame on which assignment last ended.
    public static int AssignEndFrame = -1;

    // Frame of the last injected button.
    private static int injectFrame = -10;

    public static void Inject() => injectFrame = Time.frameCount;

    // Returns true once if our synthetic button is for this frame.
    public static bool TakeInject()
    {
        // The difference is 0 when read on the injected frame and 1 on the next; from 2 on it is
        // stale. Inject on frame 100: a read on 100 or 101 returns true, one on 102 returns false.
        // Resetting to -10 makes a second read on the same frame return false.
        if (Time.frameCount - injectFrame > 1)
        {
            return false;
        }
        injectFrame = -10;
        return true;
    }

    // Failure recovery must not leave the panel forced open.
    public static void Fail(Exception e)
    {
        Assigning = false;
        QuickAssign = false;
        FavFace = false;
        FavLT = false;
        FavWorld = false;
        SuppressGridAll = false;
        SuppressTriggers = false;
        SuppressAX = false;
        SuppressA = false;
        SuppressB = false;
        SuppressY = false;
        InGridUpdate = false;
        InGuiUpdate = false;
        if (!failed)
        {
            failed = true;
            Plugin.Log.LogError("Controller Support Plus stopped a frame early: " + e);
        }
    }

    public static bool Bypass;

    /// <summary>
    /// Bypass is true only while the read runs.
    /// </summary>
    public static bool RawDown(string name)
    {
        Bypass = true;
        bool down = ZInput.GetButtonDown(name);
        Bypass = false;
        return down;
    }

    // Held across frames.
    public static bool RawHeld(string name)
    {
        Bypass = true;
        bool held = ZInput.GetButton(name);
        Bypass = false;
        return held;
    }
    public static int QuickFrame = -10;


    // Time the menu closed, for the grace period.
    private static float closedAt = -10f;

    // Whether a panel is shown.
    private static bool Open(GameObject go) => go != null && go.activeSelf;
    private static bool Open(Component c) => c != null && c.gameObject.activeSelf;

    /// <summary>
    /// Runs before Process each frame. Every Suppress flag starts false, so a flag holds only for
    /// the frame that sets it.
    /// </summary>
    public static void BeginFrame(InventoryGui gui)
    {
        SuppressGridAll = false;
        SuppressTriggers = false;
        SuppressX = false;
        SuppressAX = false;
        SuppressA = false;
        SuppressB = false;
        SuppressY = false;
        HoldMark.Progress = 0f;
        HoldMark.Grid = null;
        grid = null; item = null;
        noSlot = onSource = lt = dragging = subDialog = split = false;

        // Without exclusive gamepad use the add-on releases all its state.
        active = Plugin.Enabled.Value
            && Player.m_localPlayer != null
            && InventoryGui.IsVisible()
            && ZInput.IsExclusiveGamepadActive();

        if (!active)
        {
            StopAssign(false);
            QuickAssign = false;
            Favorites.QuickCover(false);
            Cursor.Stop();
            return;
        }

        // Trophies, achievements, skills, texts, the variant picker. They own their own input and
        // we stand back entirely.
        subDialog = Open(gui.m_trophiesPanel) || Open(gui.m_achievementsPanel)
            || Open(gui.m_skillsDialog) || Open(gui.m_textsDialog) || Open(gui.m_variantDialog);
        if (subDialog) { Cursor.Stop(); return; }

        SuppressY = true;

        // Stack dialog open: keep Y off and the cursor but let the game have the buttons.
        split = gui.m_splitDialog != null && gui.m_splitDialog.IsActive;
        if (split) { SuppressY = true; Cursor.Pause(); return; }

        // Start the quick picker.
        if (QuickAssign && !Assigning)
        {
            Assigning = true;
            assignItem = null;
            Favorites.BeginEditEmpty();
        }

        // Picker open without a bag item. Keep the cursor on rather than hand the
        // game the selection.
        if (Assigning && assignItem == null)
        {
            SuppressGridAll = true;
            SuppressTriggers = true;
            SuppressX = true;
            SuppressAX = true;
            SuppressA = true;
            SuppressB = true;
            SuppressY = true;
            Cursor.Pause();
            return;
        }

        // Nothing is being dragged and no assignment is running, or the settings panel may take
        // over.
        if (ModSettings.Frame(gui, !Assigning && F_dragGo.GetValue(gui) as GameObject == null)) { Cursor.Pause(); return; }

        // While assigning, Cursor.Step would see the item the player just put down and
        // carry it again. Pause until the picker closes.
        if (Assigning) Cursor.Pause();
        else           Cursor.Step(gui);

        dragging = (F_dragGo.GetValue(gui) as GameObject) != null;

        // Between panels. Suppress everything, and only react to B.
        if (Cursor.On && Cursor.OffGrid && !Assigning)
        {
            SuppressY = true;
            SuppressGridAll = true;
            SuppressB = dragging;
            // With nothing carried, the panel's grid is kept with noSlot set, so Process goes to
            // the grid path with no item rather than the button path.
            if (dragging || Cursor.PanelGrid == null) return;
            grid = Cursor.PanelGrid;
            item = null;
            noSlot = true;
            lt = ZInput.GetButton("JoyLTrigger");
            return;
        }

        InventoryGrid chest = gui.ContainerGrid;

        if (gui.m_playerGrid != null && gui.m_playerGrid.m_uiGroup != null &&
            gui.m_playerGrid.m_uiGroup.IsActive)
            grid = gui.m_playerGrid;
        else if (gui.IsContainerOpen() && chest != null && chest.m_uiGroup != null &&
                 chest.m_uiGroup.IsActive)
            grid = chest;
        if (grid == null) return;

        item = grid.GetGamepadSelectedItem();
        onSource = dragging && item != null && item == (F_dragItem.GetValue(gui) as ItemDrop.ItemData);
        lt = ZInput.GetButton("JoyLTrigger");

        bool replace = Plugin.ReplaceVanillaTriggers.Value;

        // Assigning reasserts here because Y can reopen Crafting underneath it. Close that path if
        // it stops pointing at the selected player slot.
        if (Assigning)
        {
            // Leaving the player grid, changing item or starting a drag ends the assignment.
            if (grid != gui.m_playerGrid || item == null || item != assignItem || dragging)
            {
                StopAssign(false);
            }
            else
            {
                SuppressGridAll = true;
                SuppressB = true;
                SuppressY = true;
                return;
            }
        }

        // Crafting and Transfer sit under both triggers now.
        SuppressY = true;

        SuppressTriggers = replace;
        // With LT, A lifts one only when nothing is carried or the carried item came from the
        // selected slot.
        SuppressAX = replace && lt && (!dragging || onSource);
        // Only a stack of two or more can split, so only then is A held back for the hold.
        SuppressA = !dragging && !lt && item != null && item.m_stack > 1;
        SuppressB = dragging;

        // X is taken for the tap-or-assign hold only on a filled player slot with favourites on
        // and the top row off.
        SuppressX = !dragging && !lt && Plugin.FavEnabled.Value && !Favorites.TopRow
                    && grid == gui.m_playerGrid && item != null;
    }

    private static void StopAssign(bool save)
    {
        if (!Assigning) return;
        Assigning = false;
        // Records the frame the assignment ended on.
        AssignEndFrame = Time.frameCount;
        Favorites.FinishEdit();
    }

    public static void Process(InventoryGui gui)
    {
        if (!Assigning) Favorites.HidePicker();
        Deposit.Frame(gui, active && !subDialog);

        // Holds and arming are reset so a press seen while blocked cannot complete later.
        if (ModSettings.Blocking)
        {
            holdBtn = None; xArmed = aArmed = bArmed = yArmed = false;
            return;
        }

        // Empty slot only. Does not need an item grid.
        if (Assigning && assignItem == null && active && !subDialog)
        {
            holdBtn = None; xArmed = aArmed = bArmed = yArmed = false;
            Favorites.PickInput(RawDown("JoyButtonA"));
            // B and Menu are ignored on QuickFrame and the frame after it. With QuickFrame 50 they
            // count from frame 52.
            if (Time.frameCount > QuickFrame + 1)
            {
                if (RawDown("JoyButtonB") || RawDown("JoyMenu")) { StopAssign(true); }
            }
            UITooltip.HideTooltip();
            // StopAssign above may just have cleared Assigning. A picker opened on its own also
            // hides the whole menu when it closes.
            if (!Assigning)
            {
                Favorites.HidePicker();
                Favorites.QuickCover(false);
                Hints.Hide();
                if (QuickAssign) { QuickAssign = false; gui.Hide(); }
                return;
            }
            Favorites.ShowPicker(gui, null);
            Favorites.QuickCover(QuickAssign);
            Hints.Show(gui, gui.IsContainerOpen());
            Hints.Cell(0, Favorites.PickCanA(), Favorites.PickCarrying ? "Place" : "Grab");
            Hints.Cell(1, false);
            Hints.Cell(2, false);
            Hints.Cell(3, true, "Close");
            Hints.Extra("LT");
            return;
        }

        // Menu gone, or a sub dialog is open. Stand back. Right after the menu closes we
        // leave everything as it is for a short grace period.
        if (!active || subDialog)
        {
            holdBtn = None; xArmed = aArmed = bArmed = yArmed = false;
            bool gone = !subDialog && !InventoryGui.IsVisible();
            // closedAt is stamped only on the first frame after the menu was on. Closed at 10.0,
            // hints, dimming and chest buttons are left alone until 10.5.
            if (wasOn && gone) closedAt = Time.unscaledTime;
            wasOn = false;
            if (gone && Time.unscaledTime - closedAt < CloseGrace) return;
            Hints.Hide();
            Dim.Clear();
            CraftHints.Hide();
            ChestButtons.Apply(gui, false, 0f);
            return;
        }

        wasOn = true;
        Dim.Apply(gui);

        int page = Dim.Current;
        bool pagePanel = (page == 2 || page == 3) && !dragging && !split && !Assigning;
        CraftHints.Show(gui, pagePanel && page == 2);
        if (!split && !Assigning) Scroll.Tick(gui);
        float now = Time.unscaledTime;

        bool pressedY = ZInput.GetButton("JoyButtonY");
        bool pressedB = ZInput.GetButton("JoyButtonB");
        bool pressedA = ZInput.GetButton("JoyButtonA");

        bool yGo = yArmed && ZInput.GetButtonDown("JoyButtonY");
        bool bGo = bArmed && ZInput.GetButtonDown("JoyButtonB");
        bool clickRaw = RawDown("JoyButtonA");
        bool aGo = aArmed && clickRaw;
        bool xHeld = RawHeld("JoyButtonX");
        bool xGo = xArmed && RawDown("JoyButtonX");

        // A button is armed only after a frame with it up, so a press already held when arming was
        // reset does not count as new. Arming is computed after the Go values, so the releasing
        // frame itself never fires.
        if (!xHeld) xArmed = true;
        Cursor.FollowDrag(gui);
        if (!pressedY) yArmed = true;
        if (!pressedB) bArmed = true;
        if (!pressedA) aArmed = true;

        bool yIsOpen = gui.IsContainerOpen();
        float yProgress = 0f;
        bool yBlocked = yIsOpen && !split && !Assigning && !dragging
                        && !Deposit.Active;

        if (!yBlocked)
        {
            yTracking = false;
        }
        else
        {
            if (yGo) { yTracking = true; yFired = false; yStart = now; }

            if (yTracking)
            {
                float held = now - yStart;
                float shortS = Mathf.Max(0.05f, Plugin.HoldShort.Value);

                // Auto fire happens only once the ring is full.
                if (!yFired && held >= shortS && (!pressedY
                    || held >= shortS + Plugin.RingFullBeat.Value))
                {
                    yFired = true;
                    if (gui.m_takeAllButton != null) gui.m_takeAllButton.onClick.Invoke();
                }
                else if (!pressedY && !yFired)
                {
                    if (gui.m_stackAllButton != null) gui.m_stackAllButton.onClick.Invoke();
                }
                else if (!yFired)
                {
                    // Stays invisible through the ring delay, then grows to the full length.
                    float wait  = Mathf.Min(Plugin.RingDelay.Value, shortS * 0.8f);
                    float span  = shortS - wait;
                    yProgress   = held < wait ? 0f : Mathf.Clamp01((held - wait) / span);
                }

                if (!pressedY) yTracking = false;
            }
        }

        Hints.SetY(yBlocked, yProgress);
        ChestButtons.Apply(gui, true, yProgress);

        // Split dialog open: the stick sets the amount, RT sends it across.
        if (split)
        {
            holdBtn = None;
            ProcessSplit(gui, now, yIsOpen && RawDown("JoyRTrigger"));
            Hints.Show(gui, yIsOpen);
            Hints.Cell(0, true, "Carry");
            Hints.Cell(1, false); Hints.Cell(2, false);
            Hints.Cell(5, yIsOpen, "Transfer");
            Hints.Cell(3, true, "Cancel");
            Hints.Extra("LS", true, "Amount");
            return;
        }

        // On a button with no slot under it. A is what lets you pick one up, so it stays.
        if (Cursor.On && Cursor.OffGrid && !Assigning && !noSlot)
        {
            holdBtn = None;
            if (pagePanel)
            {
                if (aGo) Cursor.Click(gui);
                Hints.Hide();
                StripShowing = Plugin.ShowHints.Value;
                return;
            }

            Hints.Show(gui, yIsOpen);
            if (dragging)
            {
                if (aGo && Cursor.Outside) Cursor.Drop(gui);
                Hints.Cell(0, Cursor.Outside, "Drop");
                Hints.Cell(3, true, "Cancel");
            }
            else
            {
                if (aGo) Cursor.Click(gui);
                Hints.Cell(0, Cursor.OverButton, "Select");
                Hints.Cell(3, true, "Close");
            }
            Hints.Cell(1, false); Hints.Cell(2, false);
            Hints.Extra("LT");
            return;
        }

        if (grid == null)
        {
            holdBtn = None;
            Hints.Hide();
            StripShowing = Plugin.ShowHints.Value;
            return;
        }

        bool onPlayer = grid == gui.m_playerGrid;
        Inventory inv = grid.GetInventory();
        int stack = item != null ? item.m_stack : 0;

        // Picker open on a bag item.
        if (Assigning)
        {
            holdBtn = None;
            Favorites.PickInput(aGo);
            if (bGo) StopAssign(true);
            UITooltip.HideTooltip();
            if (Assigning) Favorites.ShowPicker(gui, item);

            Hints.Show(gui, yIsOpen);
            Hints.Cell(0, Favorites.PickCanA(), Favorites.PickCarrying ? "Place" : "Grab");
            Hints.Cell(1, false); Hints.Cell(2, false);
            Hints.Cell(3, true, "Close");
            Hints.Extra("LT");
            return;
        }

        // Dragging. With LT on the source slot, A takes one more.
        if (dragging)
        {
            holdBtn = None;
            bool takeOne = SuppressAX && onSource;
            // LT and A on the source slot raise the carried amount by one, never past the stack.
            int alreadyDrawn = (int)F_dragAmount.GetValue(gui);
            if (takeOne && clickRaw && alreadyDrawn < stack)
            {
                F_dragAmount.SetValue(gui, alreadyDrawn + 1);
                Fx(gui);
            }
            Hints.Show(gui, yIsOpen);
            Hints.Cell(0, !takeOne || alreadyDrawn < stack,
                takeOne ? "Take 1" : "Place");
            Hints.Cell(1, false); Hints.Cell(2, false);
            Hints.Cell(3, true, "Cancel");
            Hints.Extra("LT");
            return;
        }

        if (onPlayer && Deposit.Locked(item))
        {
            holdBtn = None;
            Hints.Show(gui, yIsOpen);
            Hints.Cell(0, false, "Move");
            Hints.Cell(1, false); Hints.Cell(2, false);
            Hints.Cell(5, false, Deposit.Why(item));
            Hints.Cell(6, false, "Sort");
            Hints.Cell(3, true, "Close");
            Hints.Extra("LT");
            return;
        }

        // While Deposit is active, RT puts the item straight where it belongs.
        if (RawDown("JoyRTrigger") && item != null && Deposit.Active && onPlayer && !lt) { holdBtn = None; Deposit.Put(item); }
        // Chest open with LT: RT moves all but one across.
        else if (RawDown("JoyRTrigger") && item != null && yIsOpen && lt && !Deposit.Active)
        {
            holdBtn = None;
            InventoryGrid toGrid = onPlayer ? gui.ContainerGrid : gui.m_playerGrid;
            var before = Landed.Snapshot(toGrid);
            // Moves stack minus one, so one is left behind. Stack 10 sends 9; a single item sends
            // none.
            int n = stack > 1 ? AllButOne.Move(inv, toGrid.GetInventory(), item, stack - 1) : 0;
            if (n > 0) Landed.Mark(toGrid, before);
        }
        else if (RawDown("JoyRTrigger") && item != null) { holdBtn = None;
            // Toward the other grid when a chest is open, else a plain drop.
            bool across = yIsOpen && !lt;
            InventoryGrid toGrid = across ? (onPlayer ? gui.ContainerGrid : gui.m_playerGrid) : null;
            // Taken before the move so Landed can mark what arrived.
            var before = across ? Landed.Snapshot(toGrid) : null;
            Select(gui, grid, item, across ? InventoryGrid.Modifier.Move : InventoryGrid.Modifier.Drop);
            if (across) Landed.Mark(toGrid, before);
        }
        // Hold LS to sort the grid under the cursor.
        else if (RawDown("JoyLStick"))
        {
            StartHold(BtnLS, now, Plugin.HoldLong.Value);
            holdInv = inv;
            holdBag = onPlayer;
        }
        else if (lt)
        {
            // An LS sort hold keeps running while LT is down; any other hold ends.
            if (holdBtn != BtnLS) holdBtn = None;
            if (clickRaw && stack > 1) M_SetupDragItem.Invoke(gui, new object[] { item, inv, 1 });
            // LT plus X on a player slot begins assigning that item.
            else if (Plugin.FavEnabled.Value && !Favorites.TopRow)
            {
                if (onPlayer && item != null && ZInput.GetButtonDown("JoyButtonX")) { Assigning = true; assignItem = item; Favorites.BeginEdit(item); }
            }
        }
        else if (aGo && stack > 1) StartHold(BtnA, now, Plugin.HoldShort.Value);
        // X without LT is a hold: a tap uses the item, a long hold assigns it.
        else if (xGo && SuppressX) StartHold(BtnX, now, Plugin.HoldShort.Value);

        float holdProgress = 0f;
        if (holdBtn != None)
        {
            bool held = holdBtn == BtnY ? pressedY : holdBtn == BtnX ? xHeld : holdBtn == BtnLS ? RawHeld("JoyLStick") : pressedA;

            // Any hold but LS is dropped when the cursor moves to another slot or grid. LS sorts
            // holdInv, captured at start, so moving does not cancel it.
            if (holdBtn != BtnLS && (grid != holdGrid || item != holdItem)) holdBtn = None;
            else if (!holdFired && now - holdStart >= holdDur)
            {
                // Fires on release once full, or by itself after a short beat.
                if (!held || now - holdStart >= holdDur + Plugin.RingFullBeat.Value)
                {
                    holdFired = true;
                    if (holdBtn == BtnA) M_ShowSplitDialog.Invoke(gui, new object[] { item, inv });
                    else if (holdBtn == BtnX && !Favorites.TopRow) { Assigning = true; assignItem = item; Favorites.BeginEdit(item); }
                    else if (holdBtn == BtnLS && holdInv != null) { Sorter.Run(holdInv, holdBag); Favorites.EquipSound(); }
                    // After an automatic fire the hold stays set with holdFired true until
                    // release, so the release below does not also do the tap action.
                    if (!held) { holdBtn = None; }
                }
            }
            if (holdBtn != None && !held)
            {
                // Released before full counts as a tap: A does a plain select and X runs the
                // grid's right-click handler.
                if (!holdFired)
                {
                    if (holdBtn == BtnA)      Select(gui, grid, item, InventoryGrid.Modifier.Select);
                    else if (holdBtn == BtnX && grid.m_onRightClick != null)
                                              grid.m_onRightClick(grid, item, item.m_gridPos);
                }
                holdBtn = None;
            }
            else if (holdBtn != None && !holdFired)
            {
                float el = now - holdStart;
                float delay = Mathf.Min(Plugin.RingDelay.Value, holdDur * 0.8f);
                // The ring stays empty for the delay, then fills. holdDur 0.5 and RingDelay 0.15:
                // at 0.325 s it is half full. The delay is capped at 0.8 of holdDur, so the
                // divisor is at least 0.2 of it.
                holdProgress = el < delay ? 0f : Mathf.Clamp01((el - delay) / (holdDur - delay));
            }
        }

        HoldMark.Progress = Mathf.Max(holdProgress, yProgress);
        HoldMark.Grid = grid;

        // --- Top bar. ---
        Hints.Show(gui, yIsOpen);
        if (Deposit.Active && onPlayer && !lt)
        {
            string why = item != null ? Deposit.Why(item) : null;
            Hints.Cell(5, item != null && why == null, why ?? Deposit.PutLabel());
        }
        else if (Deposit.Active && !lt)
        {
            Hints.Cell(5, item != null, "Take");
        }
        else if (yIsOpen && lt && !Deposit.Active)
            Hints.Cell(5, item != null && stack > 1, "All but 1");
        else
            Hints.Cell(5, item != null, yIsOpen && !lt ? "Transfer" : "Drop");
        Hints.Cell(6, true, "Sort", "Hold", true, holdBtn == BtnLS ? holdProgress : 0f);
        if (lt)
        {
            Hints.Cell(0, stack > 1, "Take 1");
            if (Favorites.TopRow) Hints.Cell(1, false);
            else Hints.Cell(1, Plugin.FavEnabled.Value && onPlayer && item != null, "Assign");
            Hints.Cell(2, false);
            Hints.Cell(3, true, "Close");
            Hints.Extra("LT", true, "Held");
            return;
        }

        // Held hints are phrased as gestures, not as an Assign mode switch.
        bool canSplit = stack > 1;
        Hints.Cell(0, item != null, "Move",
            (canSplit ? "Hold · Split" : null), canSplit,
            holdBtn == BtnA ? holdProgress : 0f);
        string secondary = null;
        if (item != null)
        {
            if (onPlayer && item.IsEquipable())
                secondary = Player.m_localPlayer.IsItemEquiped(item) ? "Unequip" : "Equip";
            else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                secondary = "Use";
        }
        bool holdAssign = Plugin.FavEnabled.Value && !Favorites.TopRow && onPlayer && item != null;
        if (holdAssign && secondary != null)
            Hints.Cell(1, true, secondary, "Hold · Assign", true, holdBtn == BtnX ? holdProgress : 0f);
        else if (holdAssign)
            Hints.Cell(1, false, null, "Hold · Assign", true, holdBtn == BtnX ? holdProgress : 0f);
        else
            Hints.Cell(1, secondary != null, secondary);
        Hints.Cell(3, true, "Close");
        Hints.Extra("LT", item != null && (canSplit || onPlayer), "More");
    }

    private static void StartHold(int btn, float now, float dur)
    {
        holdBtn = btn;
        holdStart = now;
        // The 0.05 floor keeps the ring's divisor above zero.
        holdDur = Mathf.Max(0.05f, dur);
        holdFired = false;
        holdItem = item;
        holdGrid = grid;
    }

    private static bool split;
    private static bool subDialog;
    private static bool wasOn;

    private static bool onSource, noSlot, dragging, lt;
    private static InventoryGrid grid;
    private static ItemDrop.ItemData item;

    // The inventory an LS hold sorts, and whether it is the player's bag.
    private static Inventory holdInv;
    private static bool holdBag;
    private static bool aArmed;

    private static bool yTracking, yFired;
    private static float yStart;
    private static bool active;

    private static int holdBtn;
    private static float holdStart, holdDur;
    private static bool holdFired;
    private static ItemDrop.ItemData holdItem;
    private static InventoryGrid holdGrid;

    private static bool yArmed, bArmed, xArmed;
    private static int stickDir;
    private static float stickT0, stickAcc;
    private static float dpadNext;
    private static int dpadDir;

    // Only the first failure is logged.
    private static bool failed;

    private static readonly FieldInfo F_dragGo      = AccessTools.Field(typeof(InventoryGui), "m_dragGo");
    private static readonly FieldInfo F_dragItem    = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    private static readonly FieldInfo F_dragAmount  = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
    private static readonly FieldInfo F_splitItem   = AccessTools.Field(typeof(InventoryGui), "m_splitItem");
    private static readonly FieldInfo F_splitInventory = AccessTools.Field(typeof(InventoryGui), "m_splitInventory");

    private static readonly MethodInfo M_SetupDragItem   = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
    private static readonly MethodInfo M_ShowSplitDialog = AccessTools.Method(typeof(InventoryGui), "ShowSplitDialog");
    private static readonly MethodInfo M_HideSplitDialog = AccessTools.Method(typeof(InventoryGui), "HideSplitDialog");
    private static readonly MethodInfo M_OnSelectedItem  = AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");

    private static void Select(InventoryGui gui, InventoryGrid g, ItemDrop.ItemData it, InventoryGrid.Modifier mod)
        => M_OnSelectedItem.Invoke(gui, new object[] { g, it, it.m_gridPos, mod });

    // The grid we are not on. Just the player or the open container, whichever is shown.
    private static Inventory Other(InventoryGui gui, Inventory from)
    {
        Inventory player = Player.m_localPlayer.GetInventory();
        return from != player ? player : gui.ContainerGrid.GetInventory();
    }

    private static void Fx(InventoryGui gui)
        => gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);

    // Moves part of a stack, or all of it, to the other inventory.
    private static bool MovePartial(InventoryGui gui, Inventory from, Inventory to,
                                    ItemDrop.ItemData it, int amount)
    {
        // Quest items and non-positive amounts are refused. A true result from Deposit.Moving
        // counts as done without a move here.
        if (from == null || to == null || it == null || amount <= 0 || it.m_shared.m_questItem) return false;
        if (!from.ContainsItem(it)) return false;
        if (Deposit.Moving(from, to, it)) return true;

        // A whole stack moves as the item itself rather than as a clone.
        if (amount >= it.m_stack)
        {
            // Taking off something you're wearing unequip it the same way the game would, so
            // a weapon never ends up in hand with nothing in the inventory behind it.
            Player p = Player.m_localPlayer;
            if (p != null && from == p.GetInventory() && p.IsItemEquiped(it))
            {
                p.RemoveEquipAction(it);
                p.UnequipItem(it, false);
            }
            to.MoveItemToThis(from, it);
            return true;
        }

        // Adding a clone is only safe once CanAddItem has said the far side can hold it alone.
        ItemDrop.ItemData part = it.Clone();
        part.m_stack = amount;
        part.m_equipped = false;
        if (!to.CanAddItem(part, amount) || !to.AddItem(part))
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$inventory_full");
            return false;
        }
        from.RemoveItem(it, amount);
        return true;
    }
    /// <summary>
    /// Left stick or D-pad left/right nudges the slider with acceleration, up/down steps it by
    /// DpadStep, and send moves the chosen amount to the other inventory.
    /// </summary>
    private static void ProcessSplit(InventoryGui gui, float now, bool send)
    {
        var slider = gui.m_splitDialog.m_splitSlider;
        if (slider == null) return;

        float x = ZInput.GetJoyLeftStickX();
        // A stick deflection under 0.25 counts as none; the D-pad overrides it with full
        // deflection.
        if (Mathf.Abs(x) < 0.25f) x = 0f;
        if (ZInput.GetButton("JoyDPadLeft"))  x = -1f;
        else if (ZInput.GetButton("JoyDPadRight")) x =  1f;

        int dir = x < 0 ? -1 : x > 0 ? 1 : 0;
        // A change of direction, including letting go, restarts the ramp and drops any fractional
        // progress.
        if (dir != stickDir) { stickDir = dir; stickT0 = now; stickAcc = 0f; }
        else if (dir != 0 && now - stickT0 > 0.25f)
        {
            // After 0.25 s in one direction the rate ramps from SliderStartSpeed to SliderMaxSpeed
            // over 0.9 s. With 5 and 30 per second, at 0.7 s f is 0.5, giving 17.5 per second,
            // about 0.29 a frame at 60 fps, so one whole step lands every three or four frames.
            float f = Mathf.Clamp01((now - stickT0 - 0.25f) / 0.9f);
            stickAcc += Mathf.Abs(x) * Mathf.Lerp(Plugin.SliderStartSpeed.Value,
                                                  Plugin.SliderMaxSpeed.Value, f) * Time.unscaledDeltaTime;
            // Only whole units reach the slider; the remainder carries into the next frame.
            int whole = Mathf.FloorToInt(stickAcc);
            if (whole > 0)
            {
                stickAcc -= whole;
                slider.value = Mathf.Clamp(slider.value + dir * whole,
                                           slider.minValue, slider.maxValue);
            }
        }

        int pad = ZInput.GetButton("JoyDPadUp") ? 1 : ZInput.GetButton("JoyDPadDown") ? -1 : 0;
        if (pad != 0 && (pad != dpadDir || now >= dpadNext))
        {
            // The first press steps at once, then waits 0.28 s before repeating every 0.11 s.
            dpadNext = now + (pad != dpadDir ? 0.28f : 0.11f);
            slider.value = Mathf.Clamp(slider.value + pad * Plugin.DpadStep.Value,
                                       slider.minValue, slider.maxValue);
            // Keeps the slider selected so the game does not move the selection elsewhere.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(slider.gameObject);
        }
        dpadDir = pad;

        if (send)
        {
            // Send the chosen amount across and leave the rest where it was.
            ItemDrop.ItemData it = F_splitItem.GetValue(gui) as ItemDrop.ItemData;
            Inventory from = F_splitInventory.GetValue(gui) as Inventory;
            if (it != null && from != null) {
                if (MovePartial(gui, from, Other(gui, from), it, Mathf.RoundToInt(slider.value))) Fx(gui); }
            // The dialog is closed and its item and inventory fields are cleared whether or not
            // the move succeeded.
            M_HideSplitDialog.Invoke(gui, null);
            F_splitItem.SetValue(gui, null);
            F_splitInventory.SetValue(gui, null);
        }
    }
}
