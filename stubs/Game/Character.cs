// Stand-in for the game: characters, the humanoid body that holds and equips items, and the
// local player with its vitals, actions, status effects, foods and Forsaken power. No physics:
// moves, dodges and attacks are timers and stamina, and what the player did is logged in m_done.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Character : MonoBehaviour
{
    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    public float m_health = 50f, m_maxHealth = 50f;
    public bool m_running, m_crouchToggled;
    protected float m_dodgeTimer, m_attackTimer;
    // What the character did, newest last.
    public readonly List<string> m_done = new List<string>();

    public void Did(string what)
    {
        m_done.Add(what);
        if (m_done.Count > 20) m_done.RemoveAt(0);
    }

    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public bool IsDead() => m_health <= 0f;
    public bool InAttack() => m_attackTimer > 0f;
    public bool InDodge() => m_dodgeTimer > 0f;
    /// <summary>
    /// Both are fixed here: never swimming and always on the ground. In the game they follow the
    /// water and the ground contact.
    /// </summary>
    public bool IsSwimming() => false;
    public bool IsOnGround() => true;
    public bool IsRunning() => m_running;
    public bool IsCrouching() => m_crouchToggled;

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount)
    {
        Player p = this as Player;
        if (p != null) p.Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public EffectList m_equipEffects = new EffectList();
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem;
    protected ItemDrop.ItemData m_hiddenRightItem, m_hiddenLeftItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;

    // Uses an item as the hotbar or the bag does: food is eaten, gear is equipped or taken off.
    public virtual void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) Consume(inventory ?? m_inventory, item);
        else if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else EquipItem(item);
        }
    }

    protected virtual void Consume(Inventory inventory, ItemDrop.ItemData item) { }

    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || item.m_equipped) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            // Ammo is only marked as equipped here; the game also puts it in its own ammo slot and
            // takes off the ammo that was there before.
            case ItemDrop.ItemData.ItemType.Ammo: break;
            default: UnequipItem(m_rightItem, false); m_rightItem = item; break;
        }
        item.m_equipped = true;
        m_hiddenRightItem = m_hiddenLeftItem = null;
        if (triggerEquipEffects)
        {
            m_equipEffects.Create(transform.position, Quaternion.identity);
            Did("equip " + item.m_shared.m_name);
        }
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        item.m_equipped = false;
        if (triggerEquipEffects) Did("unequip " + item.m_shared.m_name);
    }

    public virtual void RemoveEquipAction(ItemDrop.ItemData item) { }

    // Sheathes: the hand items are put away, still equipped, until shown again.
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null && m_leftItem == null) return;
        m_hiddenRightItem = m_rightItem;
        m_hiddenLeftItem = onlyRightHand ? null : m_leftItem;
        m_rightItem = null;
        if (!onlyRightHand) m_leftItem = null;
        Did("sheathe");
    }

    private void ShowHandItems(bool onlyRightHand, bool animation)
    {
        if (m_hiddenRightItem == null && m_hiddenLeftItem == null) return;
        Did("draw");
        if (m_hiddenRightItem != null) m_rightItem = m_hiddenRightItem;
        if (!onlyRightHand && m_hiddenLeftItem != null) m_leftItem = m_hiddenLeftItem;
        m_hiddenRightItem = m_hiddenLeftItem = null;
    }

    protected void ToggleHandItems()
    {
        if (m_rightItem != null || m_leftItem != null) HideHandItems();
        else ShowHandItems(false, true);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public class MinorActionData
    {
        public ItemDrop.ItemData m_item;
        public string m_progressText = "";
        public float m_time;
        public float m_duration;
    }

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    public float m_stamina = 100f, m_maxStamina = 100f, m_eitr = 40f, m_maxEitr = 40f;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public readonly List<Food> m_foods = new List<Food>();
    public readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    public GameObject m_hovering;
    public bool m_placeMode, m_sitting;
    bool m_crouchWas;
    float m_staminaRegenAt, m_useHoldNext;

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public bool InIntro() => false;
    public bool InPlaceMode() => m_placeMode;

    // Build mode, as with the hammer in hand; leaving it closes the build panel.
    public void SetPlaceMode(bool on)
    {
        m_placeMode = on;
        if (!on && Hud.instance != null) Hud.instance.HidePieceSelection();
    }

    public void UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenAt = Time.time + 1f;
    }

    public void UseEitr(float v)
    {
        m_eitr = Mathf.Max(0f, m_eitr - v);
    }

    // A refused action flashes the empty bar.
    public bool HaveStamina(float amount = 0f)
    {
        if (m_stamina >= amount && m_stamina > 0f) return true;
        if (this == m_localPlayer && Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
        return false;
    }

    public bool HaveEitr(float amount = 0f)
    {
        if (m_eitr >= amount && m_eitr > 0f) return true;
        if (this == m_localPlayer && Hud.instance != null) Hud.instance.EitrBarEmptyFlash();
        return false;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool silent = false)
    {
        if (this != m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // The player takes input only while no menu, map, chat, bag, wheel or build panel is up.
    public bool TakeInput()
    {
        return !(Chat.instance != null && Chat.instance.HasFocus()) && !Menu.IsVisible() &&
            !InventoryGui.IsVisible() && !Minimap.IsOpen() && !TextInput.IsVisible() &&
            !StoreGui.IsVisible() && !Hud.InRadial() && !Hud.IsPieceSelectionVisible();
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack,
        bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run,
        bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        if (movedir.magnitude > 0.1f) m_lookDir = movedir.normalized;
        if (block) Did("block");
        m_running = run && movedir.magnitude > 0.1f && m_stamina > 0f;
        // Crouch is the button held; each new press toggles sneaking.
        if (crouch && !m_crouchWas) { m_crouchToggled = !m_crouchToggled; Did(m_crouchToggled ? "crouch" : "stand"); }
        m_crouchWas = crouch;
        if (jump && HaveStamina(10f)) { UseStamina(10f); Did("jump"); }
        if (dodge) Dodge(movedir.magnitude > 0.1f ? movedir : -m_lookDir);
        if (attack && !InAttack() && HaveStamina(15f)) { UseStamina(15f); m_attackTimer = 0.5f; Did("attack"); }
        if (secondaryAttack && !InAttack() && HaveEitr(10f)) { UseEitr(10f); m_attackTimer = 0.8f; Did("secondary attack"); }
    }

    private void Dodge(Vector3 dodgeDir)
    {
        if (InDodge() || !HaveStamina(10f)) return;
        UseStamina(10f);
        m_dodgeTimer = 0.6f;
        m_crouchToggled = false;
        Did("dodge");
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable i = go != null ? go.GetComponentInParent<Interactable>() : null;
        if (i == null) return false;
        Did((hold ? "hold " : "use ") + go.name);
        return i.Interact(this, hold, alt);
    }

    public void GetActionProgress(out string name, out float progress, out MinorActionData data)
    {
        data = m_actionQueue.Count > 0 ? m_actionQueue[0] : null;
        name = data != null ? data.m_progressText : null;
        progress = data != null && data.m_duration > 0f ? Mathf.Clamp01(data.m_time / data.m_duration) : 0f;
    }

    // Equipping gear with an equip time waits in the action queue, with a progress bar.
    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item.m_equipped) return false;
        if (item.m_shared.m_equipDuration <= 0f || !triggerEquipEffects) return base.EquipItem(item, triggerEquipEffects);
        RemoveEquipAction(item);
        m_actionQueue.Add(new MinorActionData
        {
            m_item = item, m_duration = item.m_shared.m_equipDuration,
            m_progressText = "$hud_equipping " + item.m_shared.m_name
        });
        return true;
    }

    public override void RemoveEquipAction(ItemDrop.ItemData item)
    {
        m_actionQueue.RemoveAll(a => a.m_item == item);
    }

    protected override void Consume(Inventory inventory, ItemDrop.ItemData item)
    {
        foreach (Food f in m_foods) if (f.m_item.m_shared.m_name == item.m_shared.m_name) { Message(MessageHud.MessageType.Center, "$msg_nomore"); return; }
        if (m_foods.Count >= 3) { Message(MessageHud.MessageType.Center, "$msg_full"); return; }
        ItemDrop.ItemData eaten = item.Clone();
        eaten.m_stack = 1;
        // Every food lasts a fixed 1200 seconds here and adds nothing to health or stamina; in the
        // game the time is the item's own food burn time, and the food raises the player's maximum
        // health and stamina.
        m_foods.Add(new Food { m_item = eaten, m_time = 1200f });
        inventory.RemoveItem(item, 1);
        Did("eat " + item.m_shared.m_name);
    }

    // Picks up items from the ground: into the bag, then the pickup message.
    public bool Pickup(string prefab, int amount = 1)
    {
        ItemDrop.ItemData item = World.Item(prefab, amount);
        if (!m_inventory.AddItem(item)) { Message(MessageHud.MessageType.Center, "$inventory_full"); return false; }
        ShowPickupMessage(item, amount);
        Did("pick up " + prefab);
        return true;
    }

    // A status effect for the given seconds (0 lasts until removed); the icon comes from the
    // effect of that name in ObjectDB, if there is one.
    public StatusEffect AddStatusEffect(string name, float ttl)
    {
        StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
        se.name = name;
        se.m_name = name;
        se.m_ttl = ttl;
        if (ObjectDB.instance != null)
            foreach (StatusEffect like in ObjectDB.instance.m_StatusEffects)
                if (like != null && (like.name == name || like.m_name == name)) { se.m_name = like.m_name; se.m_icon = like.m_icon; }
        m_statusEffects.RemoveAll(e => e.name == name);
        m_statusEffects.Add(se);
        return se;
    }

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    public bool StartGuardianPower()
    {
        if (m_guardianSE == null) return false;
        if (m_guardianPowerCooldown > 0f) { Message(MessageHud.MessageType.Center, "$hud_powernotready"); return false; }
        // The 1200-second cooldown and the 300-second effect are fixed here; in the game both come
        // from the power's status effect.
        m_guardianPowerCooldown = 1200f;
        AddStatusEffect(m_guardianSE.name, 300f).m_icon = m_guardianSE.m_icon;
        Did("forsaken power");
        return true;
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        float dt = Time.deltaTime;
        m_dodgeTimer -= dt;
        m_attackTimer -= dt;
        if (m_running) UseStamina(10f * dt);
        else if (Time.time >= m_staminaRegenAt) m_stamina = Mathf.Min(m_maxStamina, m_stamina + 15f * dt);
        m_eitr = Mathf.Min(m_maxEitr, m_eitr + 2f * dt);
        m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        foreach (StatusEffect se in m_statusEffects) se.m_time += dt;
        m_statusEffects.RemoveAll(se => se.m_ttl > 0f && se.m_time >= se.m_ttl);
        foreach (Food f in m_foods) f.m_time -= dt;
        m_foods.RemoveAll(f => f.m_time <= 0f);
        UpdateActions(dt);
        UpdateHover();

        if (!TakeInput()) return;
        bool alt = GameInput.Held("JoyAltKeys");
        if (GameInput.Down("JoyUse")) { Interact(m_hovering, false, alt); m_useHoldNext = Time.time + 0.2f; }
        else if (m_hovering != null && GameInput.Held("JoyUse") && Time.time >= m_useHoldNext)
        { Interact(m_hovering, true, alt); m_useHoldNext = Time.time + 0.2f; }
        if (GameInput.Down("JoyHide")) ToggleHandItems();
        // Sit goes on the button's release.
        if (GameInput.Up("JoySit")) { m_sitting = !m_sitting; Did(m_sitting ? "sit" : "stand up"); }
        if (GameInput.Down("JoyGP")) StartGuardianPower();
        if (Hud.instance != null)
        {
            if (GameInput.Timer("JoyRadial") >= 0.3f) Hud.instance.m_radialMenu.Open();
            if (m_placeMode && GameInput.Down("JoyBuildMenu")) Hud.instance.ShowPieceSelection();
        }
    }

    void UpdateActions(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        MinorActionData a = m_actionQueue[0];
        a.m_time += dt;
        if (a.m_time < a.m_duration) return;
        m_actionQueue.RemoveAt(0);
        base.EquipItem(a.m_item);
    }

    // The nearest world object that shows a hover text, within reach; the later one on a tie.
    void UpdateHover()
    {
        m_hovering = null;
        float best = 3f;
        foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
        {
            if (root == gameObject || root.transform is RectTransform || !root.activeInHierarchy) continue;
            Component h = root.GetComponentInChildren<Hoverable>() as Component;
            if (h == null) continue;
            float d = Vector3.Distance(h.transform.position, transform.position);
            if (d <= best) { best = d; m_hovering = h.gameObject; }
        }
    }
}
