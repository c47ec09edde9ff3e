// Stand-in for the game's HUD root: per-player heart, blank, ammo and item controllers, the status bars and the conversation bar, refreshed every frame from the players' state and drawn as one text line per shown player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameUIRoot : MonoBehaviour
{
    public static GameUIRoot Instance { get; private set; }

    public List<GameUIHeartController> heartControllers = new List<GameUIHeartController>();
    public List<GameUIBlankController> blankControllers = new List<GameUIBlankController>();
    public List<GameUIAmmoController> ammoControllers = new List<GameUIAmmoController>();
    public List<GameUIItemController> itemControllers = new List<GameUIItemController>();
    public GameUIReloadBarController p_playerReloadBar;
    /// <summary>The money and key counters; each sits in a panel beside its icon sprite.</summary>
    public dfLabel p_playerCoinLabel, p_playerKeyLabel;
    public ConversationBarController ConversationBar;
    public GameUIBossHealthController bossController;
    public GameUIBossHealthController bossController2;
    public GameUIBossHealthController bossControllerSide;
    private List<DefaultLabelController> extantBasicLabels = new List<DefaultLabelController>();
    private bool m_gunventoryUnfolded;
    public float Scale = 1f;

    private readonly HashSet<string> m_coreHidden = new HashSet<string>();
    private readonly HashSet<string> m_lowerHidden = new HashSet<string>();
    private readonly HashSet<string> m_labelsHidden = new HashSet<string>();
    private bool m_coopMode;
    private int selectedResponse;
    private string[] m_responses;
    private PlayerController m_respondingPlayer;
    private int m_chosenResponse = -1;
    private int m_conversationClosedFrame = -1;
    private int m_consumablesCurrency, m_consumablesKeys;
    private bool m_infiniteKeys;

    public bool CoreUIVisible { get { return m_coreHidden.Count == 0; } }
    public bool LowerPanelsVisible { get { return m_lowerHidden.Count == 0; } }
    public bool DefaultLabelsVisible { get { return m_labelsHidden.Count == 0; } }
    public bool IsCoopMode { get { return m_coopMode; } }
    /// <summary>True in the frame a response was confirmed, so that press does nothing else.</summary>
    public bool ConversationClosedThisFrame { get { return m_conversationClosedFrame == Time.frameCount; } }
    public bool DisplayingConversationBar { get { return ConversationBar != null && ConversationBar.IsShowing; } }
    public int DisplayedCurrency { get { return m_consumablesCurrency; } }
    public int DisplayedKeys { get { return m_consumablesKeys; } }

    /// <summary>Builds the HUD: a GUI manager with two slots of controllers, the status bars and the conversation bar.</summary>
    public static GameUIRoot Create()
    {
        GameObject go = new GameObject("GameUIRoot");
        DontDestroyOnLoad(go);
        go.AddComponent<dfGUIManager>();
        go.AddComponent<dfPanel>();
        return go.AddComponent<GameUIRoot>();
    }

    private void Awake()
    {
        Instance = this;
        for (int slot = 0; slot < 2; slot++)
        {
            heartControllers.Add(Child<GameUIHeartController>("HeartController" + slot));
            blankControllers.Add(Child<GameUIBlankController>("BlankController" + slot));
            ammoControllers.Add(Child<GameUIAmmoController>("AmmoController" + slot));
            itemControllers.Add(Child<GameUIItemController>("ItemController" + slot));
        }
        p_playerReloadBar = Child<GameUIReloadBarController>("ReloadBar");
        dfAtlas atlas = HudSprites.Atlas(gameObject, "heart_full", "heart_half", "heart_empty", "armor", "blank", "coin", "key", "gun_box", "item_box");
        for (int slot = 0; slot < 2; slot++)
        {
            heartControllers[slot].heartSpritePrefab = HudSprites.Widget(heartControllers[slot].transform, atlas, "heart_full");
            heartControllers[slot].armorSpritePrefab = HudSprites.Widget(heartControllers[slot].transform, atlas, "armor");
            blankControllers[slot].blankSpritePrefab = HudSprites.Widget(blankControllers[slot].transform, atlas, "blank");
            ammoControllers[slot].GunBoxSprite = HudSprites.Widget(ammoControllers[slot].transform, atlas, "gun_box");
            itemControllers[slot].ItemBoxSprite = HudSprites.Widget(itemControllers[slot].transform, atlas, "item_box");
        }
        p_playerCoinLabel = HudSprites.Counter(Child<dfPanel>("CoinPanel").transform, atlas, "coin");
        p_playerKeyLabel = HudSprites.Counter(Child<dfPanel>("KeyPanel").transform, atlas, "key");
        ConversationBar = Child<ConversationBarController>("ConversationBar");
        bossController = Child<GameUIBossHealthController>("BossHealth");
        bossController2 = Child<GameUIBossHealthController>("BossHealth2");
        bossControllerSide = Child<GameUIBossHealthController>("BossHealthSide");
        SetSlotVisible(1, false);
    }

    private void OnDestroy() { if (Instance == this) Instance = null; }

    private T Child<T>(string name) where T : MonoBehaviour
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(transform, false);
        child.AddComponent<dfPanel>();
        return child.AddComponent<T>();
    }

    private void SetSlotVisible(int slot, bool visible)
    {
        heartControllers[slot].Panel.IsVisible = visible;
        blankControllers[slot].Panel.IsVisible = visible;
        ammoControllers[slot].ToggleRenderers(visible);
        ammoControllers[slot].GetComponent<dfPanel>().IsVisible = visible;
        itemControllers[slot].ToggleRenderers(visible);
        itemControllers[slot].GetComponent<dfPanel>().IsVisible = visible;
    }

    /// <summary>Shows the second player's slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConvertCoreUIToCoopMode()
    {
        m_coopMode = true;
        SetSlotVisible(1, true);
    }

    public void ShowCoreUI(string reason = "") { m_coreHidden.Remove(reason ?? ""); }
    public void HideCoreUI(string reason = "") { m_coreHidden.Add(reason ?? ""); }
    public void ToggleAllDefaultLabels(bool visible, string reason) { if (visible) m_labelsHidden.Remove(reason ?? ""); else m_labelsHidden.Add(reason ?? ""); }
    public void ToggleLowerPanels(bool targetVisible, bool permanent = false, string source = "") { if (targetVisible) m_lowerHidden.Remove(source ?? ""); else m_lowerHidden.Add(source ?? ""); }

    private int SlotOf(PlayerController player) { return player != null && player.PlayerIDX == 1 && m_coopMode ? 1 : 0; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerHealthUI(PlayerController player, HealthHaver hh)
    {
        heartControllers[SlotOf(player)].UpdateHealth(hh);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerBlankUI(PlayerController player)
    {
        blankControllers[SlotOf(player)].UpdateBlanks(player.Blanks);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerConsumables(PlayerConsumables playerConsumables)
    {
        m_consumablesCurrency = playerConsumables.Currency;
        m_consumablesKeys = playerConsumables.KeyBullets;
        m_infiniteKeys = playerConsumables.InfiniteKeys;
        p_playerCoinLabel.Text = m_consumablesCurrency.ToString();
        p_playerKeyLabel.Text = m_infiniteKeys ? "inf" : m_consumablesKeys.ToString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGunData(GunInventory inventory, int inventoryShift, PlayerController currentPlayer)
    {
        ammoControllers[SlotOf(currentPlayer)].UpdateUIGun(inventory, inventoryShift);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateItemData(PlayerController targetPlayer, PlayerItem item, List<PlayerItem> items)
    {
        itemControllers[SlotOf(targetPlayer)].UpdateItem(item, items);
    }

    /// <summary>Shows the responses a player may pick in a conversation; false when there are none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DisplayPlayerConversationOptions(PlayerController interactingPlayer, string[] responses)
    {
        if (responses == null || responses.Length == 0) return false;
        m_responses = responses;
        m_respondingPlayer = interactingPlayer;
        m_chosenResponse = -1;
        selectedResponse = 0;
        ConversationBar.ShowBar(interactingPlayer, responses);
        ConversationBar.SetSelectedResponse(0);
        return true;
    }

    /// <summary>The response the player confirmed, once the bar has closed.</summary>
    public bool GetPlayerConversationResponse(out int responseIndex)
    {
        responseIndex = m_chosenResponse;
        return m_chosenResponse >= 0;
    }

    /// <summary>A text label that follows the target at the offset; returns the label's object.</summary>
    public GameObject RegisterDefaultLabel(Transform targetObject, Vector3 offset, string text)
    {
        GameObject go = new GameObject("DefaultLabel");
        go.transform.SetParent(transform, false);
        DefaultLabelController controller = go.AddComponent<DefaultLabelController>();
        controller.panel = go.AddComponent<dfPanel>();
        controller.label = go.AddComponent<dfLabel>();
        controller.label.Text = text ?? "";
        controller.targetObject = targetObject;
        controller.offset = offset;
        if (targetObject != null) go.transform.position = targetObject.position + offset;
        extantBasicLabels.Add(controller);
        return go;
    }

    /// <summary>Removes every label following the target.</summary>
    public void DeregisterDefaultLabel(Transform targetObject)
    {
        for (int i = extantBasicLabels.Count - 1; i >= 0; i--)
        {
            DefaultLabelController label = extantBasicLabels[i];
            if (label != null && label.targetObject != targetObject) continue;
            extantBasicLabels.RemoveAt(i);
            if (label != null) Destroy(label.gameObject);
        }
    }

    /// <summary>Opens the gun list beside the ammo counter (with the map).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnfoldGunventory(bool doMinimap = true) { m_gunventoryUnfolded = true; }

    public void RefoldGunventory() { m_gunventoryUnfolded = false; }

    public bool GunventoryUnfolded { get { return m_gunventoryUnfolded; } }

    public void UpdateScale() { Scale = Mathf.Max(1f, Mathf.Floor(Screen.height / 270f)); }

    /// <summary>The game refreshes every shown slot from its player each frame.</summary>
    private void Update()
    {
        if (!GameManager.HasInstance) return;
        // Back to one player (the co-op player left): the second slot is put away.
        if (m_coopMode && GameManager.Instance.SecondaryPlayer == null) { m_coopMode = false; SetSlotVisible(1, false); }
        foreach (PlayerController player in GameManager.Instance.AllPlayers)
        {
            if (player == null || (SlotOf(player) == 1 && !m_coopMode)) continue;
            UpdatePlayerHealthUI(player, player.healthHaver);
            UpdatePlayerBlankUI(player);
            if (player.carriedConsumables != null && player.PlayerIDX == 0) UpdatePlayerConsumables(player.carriedConsumables);
            if (player.inventory != null) UpdateGunData(player.inventory, 0, player);
            UpdateItemData(player, player.CurrentItem, player.activeItems);
            if (player.PlayerIDX == 0) p_playerReloadBar.UpdateStatusBars(player);
        }
        UpdateConversation();
        for (int i = extantBasicLabels.Count - 1; i >= 0; i--)
        {
            DefaultLabelController label = extantBasicLabels[i];
            if (label != null && label.targetObject != null) continue;
            extantBasicLabels.RemoveAt(i);
            if (label != null) Destroy(label.gameObject);
        }
    }

    private void UpdateConversation()
    {
        if (!DisplayingConversationBar || m_responses == null || m_respondingPlayer == null) return;
        GungeonActions actions = BraveInput.GetInstanceForPlayer(Mathf.Max(0, m_respondingPlayer.PlayerIDX)).ActiveActions;
        if (actions == null) return;
        if (actions.GetActionFromType(GungeonActions.GungeonActionType.SelectDown).WasPressed) selectedResponse = (selectedResponse + 1) % m_responses.Length;
        if (actions.GetActionFromType(GungeonActions.GungeonActionType.SelectUp).WasPressed) selectedResponse = (selectedResponse + m_responses.Length - 1) % m_responses.Length;
        ConversationBar.SetSelectedResponse(selectedResponse);
        if (actions.GetActionFromType(GungeonActions.GungeonActionType.MenuInteract).WasPressed || actions.InteractAction.WasPressed)
        {
            m_chosenResponse = selectedResponse;
            m_conversationClosedFrame = Time.frameCount;
            ConversationBar.HideBar();
        }
    }

    /// <summary>The HUD as text: one line per shown slot, plus the conversation choices.</summary>
    private void OnGUI()
    {
        if (!CoreUIVisible) return;
        for (int slot = 0; slot < 2; slot++)
        {
            if (!heartControllers[slot].Panel.IsVisible || !GameManager.HasInstance || GameManager.Instance.PrimaryPlayer == null) continue;
            string line = "HUD P" + (slot + 1) + " " + heartControllers[slot].Describe() + " " + blankControllers[slot].Describe();
            if (slot == 0) line += " $" + m_consumablesCurrency + " keys " + (m_infiniteKeys ? "inf" : m_consumablesKeys.ToString());
            if (LowerPanelsVisible) line += " " + ammoControllers[slot].Describe() + " " + itemControllers[slot].Describe();
            if (slot == 0) line += p_playerReloadBar.DescribeStatus();
            GUI.Label(new Rect(8, Screen.height - 24 - slot * 20, 900, 20), line);
        }
        foreach (GameUIBossHealthController boss in new[] { bossController, bossController2, bossControllerSide })
            if (boss != null && boss.IsActive) GUI.Label(new Rect(Screen.width / 2 - 200, 8, 400, 20), boss.Describe());
        if (DisplayingConversationBar) GUI.Label(new Rect(8, Screen.height - 72, 900, 20), ConversationBar.Describe());
    }
}

public class GameUIHeartController : MonoBehaviour
{
    public List<dfSprite> extantHearts = new List<dfSprite>();
    public List<dfSprite> extantArmors = new List<dfSprite>();
    /// <summary>The sprite each heart and armor copies, and the atlas names of the three heart states.</summary>
    public dfSprite heartSpritePrefab, armorSpritePrefab;
    public string fullHeartSpriteName = "heart_full", halfHeartSpriteName = "heart_half", emptyHeartSpriteName = "heart_empty";
    public float DisplayedHealth { get; private set; }
    public float DisplayedMaxHealth { get; private set; }
    public float DisplayedArmor { get; private set; }

    public dfPanel Panel { get { return GetComponent<dfPanel>(); } }

    /// <summary>One heart sprite per unit of maximum health (full, half or empty) and one per armor.</summary>
    public void UpdateHealth(HealthHaver hh)
    {
        if (hh == null) return;
        DisplayedHealth = hh.GetCurrentHealth();
        DisplayedMaxHealth = hh.GetMaxHealth();
        DisplayedArmor = hh.Armor;
        int hearts = Mathf.CeilToInt(DisplayedMaxHealth);
        HudSprites.Resize(extantHearts, hearts, transform, "Heart");
        for (int i = 0; i < hearts; i++)
            extantHearts[i].SpriteName = DisplayedHealth >= i + 1 ? fullHeartSpriteName : DisplayedHealth > i ? halfHeartSpriteName : emptyHeartSpriteName;
        HudSprites.Resize(extantArmors, Mathf.CeilToInt(DisplayedArmor), transform, "Armor");
    }

    public string Describe() { return "hp " + DisplayedHealth + "/" + DisplayedMaxHealth + (DisplayedArmor > 0f ? " armor " + DisplayedArmor : ""); }
}

public class GameUIBlankController : MonoBehaviour
{
    public List<dfSprite> extantBlanks = new List<dfSprite>();
    public dfSprite blankSpritePrefab;
    public int DisplayedBlanks { get; private set; }

    public dfPanel Panel { get { return GetComponent<dfPanel>(); } }

    public void UpdateBlanks(int numBlanks)
    {
        DisplayedBlanks = numBlanks;
        HudSprites.Resize(extantBlanks, numBlanks, transform, "Blank");
    }

    public string Describe() { return "blanks " + DisplayedBlanks; }
}

public class GameUIAmmoController : MonoBehaviour
{
    /// <summary>The frame drawn around the gun.</summary>
    public dfSprite GunBoxSprite;
    public string DisplayedGunName { get; private set; }
    public int DisplayedClip { get; private set; }
    public int DisplayedClipCapacity { get; private set; }
    public int DisplayedAmmo { get; private set; }
    public bool DisplayedInfinite { get; private set; }
    public bool DisplayedReloading { get; private set; }
    public bool RenderersVisible { get; private set; } = true;

    /// <summary>Shows the held gun of the inventory: its name, clip and ammo.</summary>
    public void UpdateUIGun(GunInventory inventory, int inventoryShift)
    {
        Gun gun = inventory == null ? null : inventory.CurrentGun;
        DisplayedGunName = gun == null ? "" : gun.EncounterNameOrDisplayName;
        DisplayedClip = gun == null ? 0 : gun.ClipShotsRemaining;
        DisplayedClipCapacity = gun == null ? 0 : gun.ClipCapacity;
        DisplayedAmmo = gun == null ? 0 : gun.CurrentAmmo;
        DisplayedInfinite = gun != null && gun.InfiniteAmmo;
        DisplayedReloading = gun != null && gun.IsReloading;
    }

    public void ToggleRenderers(bool value) { RenderersVisible = value; }

    public string Describe()
    {
        if (string.IsNullOrEmpty(DisplayedGunName)) return "no gun";
        return DisplayedGunName + " " + DisplayedClip + "/" + DisplayedClipCapacity + " ammo " + (DisplayedInfinite ? "inf" : DisplayedAmmo.ToString()) + (DisplayedReloading ? " reloading" : "");
    }
}

public class GameUIItemController : MonoBehaviour
{
    /// <summary>The frame drawn around the active item.</summary>
    public dfSprite ItemBoxSprite;
    public string DisplayedItemName { get; private set; }
    public bool DisplayedReady { get; private set; }
    public float DisplayedCooldown { get; private set; }
    public bool RenderersVisible { get; private set; } = true;

    public void UpdateItem(PlayerItem current, List<PlayerItem> items)
    {
        DisplayedItemName = current == null ? "" : current.EncounterNameOrDisplayName;
        UpdateItemSprite(current);
    }

    /// <summary>The item's icon: ready when its owner can use it now, else the cooldown or active fill.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateItemSprite(PlayerItem current)
    {
        if (current == null) { DisplayedReady = false; DisplayedCooldown = 0f; return; }
        DisplayedReady = current.CanBeUsed(current.LastOwner);
        DisplayedCooldown = current.IsActive ? current.ActivePercentage : current.IsOnCooldown ? current.CooldownPercentage : 0f;
    }

    public void ToggleRenderers(bool value) { RenderersVisible = value; }

    public string Describe()
    {
        if (string.IsNullOrEmpty(DisplayedItemName)) return "no item";
        return DisplayedItemName + (DisplayedReady ? " ready" : " " + Mathf.CeilToInt(DisplayedCooldown * 10f) * 10 + "%");
    }
}

public class GameUIReloadBarController : MonoBehaviour
{
    public float DisplayedFire { get; private set; }
    public float DisplayedPoison { get; private set; }
    public float DisplayedCurse { get; private set; }
    public float DisplayedDrain { get; private set; }
    public bool DisplayedBurning { get; private set; }
    /// <summary>The burning mark and the meters that are filling, as text (empty when none).</summary>
    public string DescribeStatus() { return (DisplayedBurning ? " burning" : "") + Meter(" fire ", DisplayedFire) + Meter(" poison ", DisplayedPoison) + Meter(" curse ", DisplayedCurse) + Meter(" drain ", DisplayedDrain); }
    private static string Meter(string name, float value) { return value > 0f ? name + Mathf.CeilToInt(value * 10f) * 10 + "%" : ""; }
    private readonly HashSet<string> m_invisibleReasons = new HashSet<string>();
    /// <summary>Hidden while any reason holds it invisible.</summary>
    public bool IsInvisible { get { return m_invisibleReasons.Count > 0; } }

    public void SetInvisibility(bool invisible, string reason)
    {
        if (invisible) m_invisibleReasons.Add(reason ?? ""); else m_invisibleReasons.Remove(reason ?? "");
    }

    /// <summary>The fire, poison, curse and drain meters of the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStatusBars(PlayerController player)
    {
        if (player == null) return;
        DisplayedFire = player.CurrentFireMeterValue;
        DisplayedPoison = player.CurrentPoisonMeterValue;
        DisplayedCurse = player.CurrentCurseMeterValue;
        DisplayedDrain = player.CurrentDrainMeterValue;
        DisplayedBurning = player.IsOnFire;
    }
}

/// <summary>The bar of conversation responses a player chooses from.</summary>
public class ConversationBarController : MonoBehaviour
{
    public bool IsShowing { get; private set; }
    public string[] Responses { get; private set; } = new string[0];
    public int SelectedResponse { get; private set; }
    public PlayerController Speaker { get; private set; }

    public void ShowBar(PlayerController interactingPlayer, string[] responses)
    {
        Speaker = interactingPlayer;
        Responses = responses == null ? new string[0] : (string[])responses.Clone();
        SelectedResponse = 0;
        IsShowing = true;
    }

    public void SetSelectedResponse(int selected) { SelectedResponse = Mathf.Clamp(selected, 0, Mathf.Max(0, Responses.Length - 1)); }

    public void HideBar() { IsShowing = false; }

    public string Describe()
    {
        List<string> parts = new List<string>();
        for (int i = 0; i < Responses.Length; i++) parts.Add(i == SelectedResponse ? "[" + Responses[i] + "]" : Responses[i]);
        return "Responses: " + string.Join(" | ", parts.ToArray());
    }
}

/// <summary>Keeps a list of HUD sprites at a count, adding or removing child sprites.</summary>
internal static class HudSprites
{
    internal static void Resize(List<dfSprite> sprites, int count, Transform parent, string name)
    {
        sprites.RemoveAll(s => s == null);
        while (sprites.Count < count)
        {
            GameObject child = new GameObject(name + sprites.Count);
            child.transform.SetParent(parent, false);
            dfSprite sprite = child.AddComponent<dfSprite>();
            sprite.SpriteName = name.ToLowerInvariant();
            sprites.Add(sprite);
        }
        while (sprites.Count > count)
        {
            dfSprite last = sprites[sprites.Count - 1];
            sprites.RemoveAt(sprites.Count - 1);
            Destroy(last.gameObject);
        }
    }

    private static void Destroy(Object target) { Object.Destroy(target); }

    /// <summary>One atlas for the HUD's icons: a blank 16x16 placeholder cell per name, side by side.</summary>
    internal static dfAtlas Atlas(GameObject owner, params string[] names)
    {
        dfAtlas atlas = owner.AddComponent<dfAtlas>();
        atlas.Texture = new Texture2D(16 * names.Length, 16);
        for (int i = 0; i < names.Length; i++)
            atlas.items.Add(new dfAtlas.ItemInfo { name = names[i], region = new Rect((float)i / names.Length, 0f, 1f / names.Length, 1f), sizeInPixels = new Vector2(16f, 16f) });
        return atlas;
    }

    /// <summary>A child sprite showing one atlas entry.</summary>
    internal static dfSprite Widget(Transform parent, dfAtlas atlas, string spriteName)
    {
        GameObject child = new GameObject(spriteName);
        child.transform.SetParent(parent, false);
        dfSprite sprite = child.AddComponent<dfSprite>();
        sprite.Atlas = atlas;
        sprite.SpriteName = spriteName;
        return sprite;
    }

    /// <summary>A counter: its icon and its label, side by side in the panel.</summary>
    internal static dfLabel Counter(Transform panel, dfAtlas atlas, string icon)
    {
        Widget(panel, atlas, icon);
        GameObject label = new GameObject(icon + "_label");
        label.transform.SetParent(panel, false);
        return label.AddComponent<dfLabel>();
    }
}
