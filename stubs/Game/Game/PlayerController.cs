// Stand-in for the game's player: moves by its input (its BraveInput actions or forced input), aims, fires its current gun, dodges, uses blanks and items, and holds its inventory, consumables and status meters.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

public enum PlayableCharacters { Pilot, Convict, Robot, Ninja, Cosmonaut, Soldier, Guide, CoopCultist, Bullet, Eevee, Gunslinger }

/// <summary>How much input the player takes; AllowAllInput is the later name of AllInput.</summary>
public enum PlayerInputState { AllInput = 0, AllowAllInput = 0, OnlyMovement = 1, NoMovement = 2, NoInput = 3 }

/// <summary>A flag that is set while any keyed reason holds it.</summary>
public class OverridableBool
{
    private readonly Dictionary<string, bool> m_overrides = new Dictionary<string, bool>();
    public bool Value { get { foreach (bool held in m_overrides.Values) if (held) return true; return false; } }
    public void SetOverride(string key, bool value) { if (value) m_overrides[key] = true; else m_overrides.Remove(key); }
}

/// <summary>The player's money, keys and blanks-independent consumables.</summary>
public class PlayerConsumables
{
    private int m_currency;
    private int m_keyBullets;
    private int m_ratKeys;
    private bool m_infiniteKeys;

    public int Currency
    {
        [MethodImpl(MethodImplOptions.NoInlining)] get { return m_currency; }
        [MethodImpl(MethodImplOptions.NoInlining)] set { m_currency = Mathf.Max(0, value); }
    }

    public int KeyBullets
    {
        [MethodImpl(MethodImplOptions.NoInlining)] get { return m_keyBullets; }
        [MethodImpl(MethodImplOptions.NoInlining)] set { m_keyBullets = Mathf.Max(0, value); }
    }

    public int ResourcefulRatKeys
    {
        [MethodImpl(MethodImplOptions.NoInlining)] get { return m_ratKeys; }
        [MethodImpl(MethodImplOptions.NoInlining)] set { m_ratKeys = Mathf.Max(0, value); }
    }

    public bool InfiniteKeys
    {
        [MethodImpl(MethodImplOptions.NoInlining)] get { return m_infiniteKeys; }
        set { m_infiniteKeys = value; }
    }

    /// <summary>Spends a key unless keys are infinite; false when there is none.</summary>
    public bool TrySpendKey()
    {
        if (InfiniteKeys) return true;
        if (KeyBullets <= 0) return false;
        KeyBullets--;
        return true;
    }
    /// <summary>Counts that changed outside a pickup; the HUD reads them each frame, so nothing is left to do.</summary>
    public void ForceUpdateUI() { }
}

public class PlayerStats : MonoBehaviour
{
    public float BaseMovementSpeed = 7f;
    public float MovementSpeedMultiplier = 1f;
    public float MovementSpeed { get { return BaseMovementSpeed * MovementSpeedMultiplier; } }

    /// <summary>The movement speed factor: the product of the synergies active for the owner with its co-op partner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RecalculateStatsInternal(PlayerController owner)
    {
        PlayerController partner = GameManager.HasInstance ? GameManager.Instance.GetOtherPlayer(owner) : null;
        // Only the movement speed multiplier is rebuilt in this stub, from synergies alone. The
        // game's PlayerStats recalculates its whole set of stats, including modifiers from the
        // guns and items the player carries.
        MovementSpeedMultiplier = 1f;
        if (!GameManager.HasInstance) return;
        foreach (AdvancedSynergyEntry synergy in GameManager.Instance.SynergyManager.synergies)
            if (synergy.SynergyIsActive(owner, partner)) MovementSpeedMultiplier *= synergy.SpeedMultiplier;
    }
}

public partial class PlayerController : GameActor
{
    public int PlayerIDX = -1;
    public PlayableCharacters characterIdentity;
    /// <summary>Pickup ids of the guns the character starts a run with.</summary>
    public List<int> startingGunIds = new List<int>();
    public List<int> startingActiveItemIds = new List<int>();
    public int startingBlanks = 2;
    public int startingKeys = 1;

    public GunInventory inventory;
    public List<PlayerItem> activeItems = new List<PlayerItem>();
    public List<PassiveItem> passiveItems = new List<PassiveItem>();
    public List<int> ActiveExtraSynergies = new List<int>();
    public PlayerConsumables carriedConsumables;
    public PlayerStats stats;
    public int Blanks;
    public bool usingForcedInput;
    public Vector2 forcedInput;
    public float CurrentFireMeterValue;
    public float CurrentPoisonMeterValue;
    public float CurrentCurseMeterValue;
    public float CurrentDrainMeterValue;
    public bool IsGhost;
    public bool IsFalling;
    public bool IsInMinecart;
    public bool IsFlying;
    public int m_selectedItemIndex;
    public int MasteryTokensCollectedThisRun;

    private bool m_isOnFire;
    private RoomHandler m_currentRoom;
    private OverridableBool m_disableInput;
    private PlayerInputState m_inputState = PlayerInputState.AllInput;
    private Vector2 m_lastAim = Vector2.right;
    private Vector2 m_lastMove;
    private float m_dodgeRemaining;
    private Vector2 m_dodgeDirection;
    private Vector2 m_smoothedCameraCenter;
    private bool m_inventoryInitialized;

    public const float DodgeDuration = 0.5f;
    public const float InteractRange = 1.5f;
    public const float DodgeSpeedMultiplier = 1.6f;
    public const float BlankSecretRadius = 6f;

    public bool IsOnFire { get { return m_isOnFire; } set { m_isOnFire = value; } }
    public RoomHandler CurrentRoom { get { return m_currentRoom; } }
    public bool IsInputOverridden { get { return m_disableInput != null && m_disableInput.Value; } }
    public PlayerInputState CurrentInputState { get { return m_inputState; } set { m_inputState = value; } }
    public bool IsDodgeRolling { get { return m_dodgeRemaining > 0f; } }
    public Vector2 SmoothedCameraCenter { get { return m_smoothedCameraCenter; } }
    public Vector2 AimDirection { get { return m_lastAim; } }
    public bool IsPrimaryPlayer { get { return PlayerIDX == 0; } }
    public Gun CurrentGun { get { return inventory == null ? null : inventory.CurrentGun; } }
    public PlayerItem CurrentItem
    {
        get
        {
            if (activeItems.Count == 0) return null;
            m_selectedItemIndex = Mathf.Clamp(m_selectedItemIndex, 0, activeItems.Count - 1);
            return activeItems[m_selectedItemIndex];
        }
    }

    private void Awake()
    {
        // Players are kept across level loads; reference-type state is made per instance here, so a
        // copy of a prefab never shares it.
        DontDestroyOnLoad(gameObject);
        m_disableInput = new OverridableBool();
        carriedConsumables = new PlayerConsumables { KeyBullets = startingKeys };
        inventory = new GunInventory(this);
        stats = GetComponent<PlayerStats>();
        if (stats == null) stats = gameObject.AddComponent<PlayerStats>();
        Blanks = startingBlanks;
        if (specRigidbody != null) specRigidbody.MovementRestrictor += CameraBoundsMovementRestrictor;
    }

    private void Start()
    {
        if (!m_inventoryInitialized) InitializeInventory();
        if (GameManager.HasInstance && GameManager.Instance.IsFoyer) inventory.ForceNoGun = true;
        m_smoothedCameraCenter = CenterPosition;
    }

    /// <summary>Gives the character its starting guns and active items.</summary>
    private void InitializeInventory()
    {
        m_inventoryInitialized = true;
        if (inventory == null) inventory = new GunInventory(this);
        foreach (int id in startingGunIds)
        {
            Gun prefab = PickupObjectDatabase.GetById(id) as Gun;
            if (prefab != null) inventory.AddGunToInventory(prefab, true);
        }
        foreach (int id in startingActiveItemIds)
        {
            PlayerItem prefab = PickupObjectDatabase.GetById(id) as PlayerItem;
            if (prefab == null) continue;
            PlayerItem item = Instantiate(prefab);
            item.gameObject.SetActive(true);
            item.Pickup(this);
        }
    }

    public void SetInputOverride(string reason) { m_disableInput.SetOverride(reason, true); }

    public void ClearInputOverride(string reason) { m_disableInput.SetOverride(reason, false); }

    /// <summary>Moves the player into a room and marks the room as the one the player stands in.</summary>
    public void ForceChangeRoom(RoomHandler newRoom)
    {
        if (newRoom == null) return;
        if (m_currentRoom != null && m_currentRoom != newRoom && m_currentRoom.visibility == RoomHandler.VisibilityStatus.CURRENT)
            m_currentRoom.visibility = RoomHandler.VisibilityStatus.VISITED;
        if (m_currentRoom != null && m_currentRoom != newRoom) m_currentRoom.SetCurrentlyVisible(false);
        m_currentRoom = newRoom;
        newRoom.visibility = RoomHandler.VisibilityStatus.CURRENT;
        newRoom.SetCurrentlyVisible(true);
    }

    private void Update()
    {
        HandlePlayerInput();
        float delta = BraveTime.DeltaTime;
        if (m_dodgeRemaining > 0f) m_dodgeRemaining = Mathf.Max(0f, m_dodgeRemaining - delta);
        if (m_isOnFire)
        {
            CurrentFireMeterValue = Mathf.Clamp01(CurrentFireMeterValue + delta * 0.5f);
            if (CurrentFireMeterValue >= 1f) { healthHaver.ApplyDamage(0.5f, Vector2.zero, "fire"); CurrentFireMeterValue = 0f; m_isOnFire = false; }
        }
        else CurrentFireMeterValue = Mathf.Max(0f, CurrentFireMeterValue - delta);
        UpdateCurrentRoom();
        UpdateSprite();
        if (GameManager.HasInstance) GameManager.Instance.SynergyManager.RebuildSynergies(this);
        if (stats != null) stats.RecalculateStatsInternal(this);
        m_smoothedCameraCenter = Vector2.Lerp(m_smoothedCameraCenter, CenterPosition, Mathf.Clamp01(delta * 8f));
    }

    /// <summary>
    /// Reads this player's actions (or the forced input): sets the body's velocity from Move, keeps the aim
    /// from Aim (or the mouse for a keyboard player), and fires, reloads, dodges, cycles guns, uses items
    /// and blanks on their buttons. Overridden input, a dead or ghost player, or a pause leave it standing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandlePlayerInput()
    {
        SpeculativeRigidbody body = specRigidbody;
        bool blocked = IsInputOverridden || m_inputState == PlayerInputState.NoInput || (healthHaver != null && healthHaver.IsDead)
            || (GameManager.HasInstance && GameManager.Instance.IsPaused);
        BraveInput input = PlayerIDX >= 0 ? BraveInput.GetInstanceForPlayer(PlayerIDX) : null;
        GungeonActions actions = input == null ? null : input.ActiveActions;
        Vector2 move = usingForcedInput ? forcedInput : actions != null ? actions.Move.Vector : Vector2.zero;
        if (blocked || m_inputState == PlayerInputState.NoMovement) move = Vector2.zero;
        move = Vector2.ClampMagnitude(move, 1f);
        if (!blocked && actions != null)
        {
            Vector2 aim = actions.Aim.Vector;
            if (input.IsKeyboardAndMouse(false) && GameManager.Instance.MainCameraController != null && GameManager.Instance.MainCameraController.Camera != null)
            {
                Vector3 world = GameManager.Instance.MainCameraController.Camera.ScreenToWorldPoint(Input.mousePosition);
                Vector2 toMouse = new Vector2(world.x, world.y) - CenterPosition;
                if (toMouse.sqrMagnitude > 0.01f && Input.mousePosition != Vector3.zero) aim = toMouse;
            }
            if (aim.sqrMagnitude < 0.01f && move.sqrMagnitude > 0.01f) aim = move;
            if (aim.sqrMagnitude >= 0.01f) m_lastAim = aim.normalized;
        }
        if (move.sqrMagnitude > 0.01f) m_lastMove = move;
        if (!blocked && actions != null && m_inputState == PlayerInputState.AllInput) HandleButtons(actions, move);
        float speed = stats == null ? 7f : stats.MovementSpeed;
        if (body != null) body.Velocity = IsDodgeRolling ? m_dodgeDirection * speed * DodgeSpeedMultiplier : move * speed;
    }

    private void HandleButtons(GungeonActions actions, Vector2 move)
    {
        Gun gun = CurrentGun;
        if (actions.DodgeRollAction.WasPressed && !IsDodgeRolling && move.sqrMagnitude > 0.01f)
        {
            m_dodgeDirection = move.normalized;
            m_dodgeRemaining = DodgeDuration;
        }
        if (IsDodgeRolling) return;
        if (gun != null && gun.gameObject.activeSelf)
        {
            if (actions.ReloadAction.WasPressed) gun.Reload();
            else if (actions.ShootAction.IsPressed) gun.Attack(m_lastAim);
        }
        if (actions.CycleGunUpAction.WasPressed) inventory.ChangeGun(1);
        if (actions.CycleGunDownAction.WasPressed) inventory.ChangeGun(-1);
        if (actions.UseItemAction.WasPressed && CurrentItem != null && CurrentItem.CanBeUsed(this)) CurrentItem.Use(this);
        if (actions.BlankAction.WasPressed && Blanks > 0) DoBlank();
        bool talking = GameUIRoot.Instance != null && (GameUIRoot.Instance.DisplayingConversationBar || GameUIRoot.Instance.ConversationClosedThisFrame);
        if (actions.InteractAction.WasPressed && m_currentRoom != null && !talking)
        {
            IPlayerInteractable nearest = m_currentRoom.GetNearestInteractable(CenterPosition, InteractRange, this);
            if (nearest != null) nearest.Interact(this);
        }
    }

    /// <summary>Called when this player's shot damaged something.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDidDamage(float damageDone, bool fatal, HealthHaver target)
    {
        if (GameStatsManager.HasInstance) GameStatsManager.Instance.RegisterStatChange(TrackedStats.TOTAL_DAMAGE_DEALT, damageDone);
        if (fatal && GameStatsManager.HasInstance) GameStatsManager.Instance.RegisterStatChange(TrackedStats.ENEMIES_KILLED, 1f);
    }

    /// <summary>Called after this player bought a shop item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleItemPurchased(ShopItemController item)
    {
        if (GameStatsManager.HasInstance && item != null) GameStatsManager.Instance.RegisterStatChange(TrackedStats.MONEY_COLLECTED, -item.ModifiedPrice);
    }

    /// <summary>Called after this player stole a shop item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleItemStolen(ShopItemController item)
    {
        if (item != null && item.parentShop != null) item.parentShop.PurchaseItem(item, false, false);
    }

    /// <summary>Spends a blank: every enemy projectile in the player's room is removed, and secret walls near the player break open.</summary>
    public void DoBlank()
    {
        Blanks--;
        foreach (Projectile projectile in FindObjectsOfType<Projectile>())
            if (projectile != null && !(projectile.Owner is PlayerController)) Destroy(projectile.gameObject);
        foreach (SecretRoomDoorBeer wall in FindObjectsOfType<SecretRoomDoorBeer>())
            if (wall.collider.colliderObject != null && (wall.collider.colliderObject.transform.position.XY() + Vector2.one - CenterPosition).magnitude < BlankSecretRadius) wall.BreakOpen();
        DidUseBlank();
    }

    /// <summary>
    /// Keeps co-op players on one screen: a move that would take this player further than the shared
    /// view allows from the other player is refused.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CameraBoundsMovementRestrictor(SpeculativeRigidbody specRigidbody, IntVector2 prevPixelOffset, IntVector2 pixelOffset, ref bool validLocation)
    {
        if (!validLocation || !GameManager.HasInstance) return;
        PlayerController other = GameManager.Instance.GetOtherPlayer(this);
        if (other == null || !other.gameObject.activeInHierarchy || GameManager.Instance.CurrentGameType != GameManager.GameType.COOP_2_PLAYER) return;
        Vector2 next = specRigidbody.UnitCenter + new Vector2(pixelOffset.x - prevPixelOffset.x, pixelOffset.y - prevPixelOffset.y) / PhysicsEngine.PixelsPerUnit;
        Vector2 gap = next - other.CenterPosition;
        Vector2 before = specRigidbody.UnitCenter - other.CenterPosition;
        bool outside = Mathf.Abs(gap.x) > CameraController.SharedViewHalfWidth * 2f || Mathf.Abs(gap.y) > CameraController.SharedViewHalfHeight * 2f;
        if (outside && gap.sqrMagnitude > before.sqrMagnitude) validLocation = false;
    }

    private void UpdateCurrentRoom()
    {
        if (!GameManager.HasInstance || GameManager.Instance.Dungeon == null || GameManager.Instance.Dungeon.data == null) return;
        DungeonData data = GameManager.Instance.Dungeon.data;
        Vector2 center = CenterPosition;
        IntVector2 cell = new IntVector2(Mathf.FloorToInt(center.x), Mathf.FloorToInt(center.y));
        if (!data.CheckInBoundsAndValid(cell)) return;
        RoomHandler room = data[cell].parentRoom;
        if (room != null && room != m_currentRoom) ForceChangeRoom(room);
    }

    /// <summary>Idle or run frame by the body's velocity, flipped to face the aim.</summary>
    private void UpdateSprite()
    {
        tk2dBaseSprite body = sprite;
        if (body == null || body.Collection == null) return;
        bool moving = specRigidbody != null && specRigidbody.Velocity.sqrMagnitude > 0.01f;
        int frame = body.Collection.GetSpriteIdByName(IsDodgeRolling ? "dodge" : moving ? "run" : "idle");
        if (frame >= 0 && frame != body.spriteId) body.SetSprite(frame);
        body.FlipX = m_lastAim.x < 0f;
        Gun gun = CurrentGun;
        if (gun != null) gun.transform.localPosition = new Vector3(m_lastAim.x * 0.4f, 0.4f + m_lastAim.y * 0.2f, 0f);
    }

    private void OnDestroy()
    {
        if (specRigidbody != null) specRigidbody.MovementRestrictor -= CameraBoundsMovementRestrictor;
    }
}

