// Stand-in for the game's per-player input holder: one per player id, owning that player's GungeonActions bound to the device of its port.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using InControl;
using UnityEngine;

public class BraveInput : MonoBehaviour {
    private static readonly Dictionary<int, BraveInput> instances = new Dictionary<int, BraveInput>();
    private int m_playerID;
    private GungeonActions m_activeGungeonActions;

    public int PlayerID { get { return m_playerID; } }

    /// <summary>The input of the given player, created on first use.</summary>
    public static BraveInput GetInstanceForPlayer(int id) {
        BraveInput input;
        if (instances.TryGetValue(id, out input) && input != null) return input;
        GameObject holder = new GameObject("BraveInput_" + id);
        DontDestroyOnLoad(holder);
        input = holder.AddComponent<BraveInput>();
        input.m_playerID = id;
        instances[id] = input;
        input.CheckForActionInitialization();
        return input;
    }

    public static bool HasInstanceForPlayer(int id) { BraveInput input; return instances.TryGetValue(id, out input) && input != null; }

    public GungeonActions ActiveActions {
        get { CheckForActionInitialization(); return m_activeGungeonActions; }
    }

    /// <summary>Creates the player's actions with default bindings and binds them to its port's device.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForActionInitialization() {
        if (m_activeGungeonActions != null) return;
        GungeonActions actions = new GungeonActions();
        actions.InitializeDefaults();
        TryLoadBindings(actions);
        m_activeGungeonActions = actions;
        AssignActionsDevice();
    }

    /// <summary>Applies saved binding options; the swapped-trigger preset is the one saved option this stand-in keeps.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryLoadBindings(GungeonActions actions) {
        if (actions == null) return;
        actions.InitializeSwappedTriggersPreset(SwappedTriggers);
        actions.PostProcessAdditionalBlankControls(m_playerID);
    }

    public static bool SwappedTriggers;

    /// <summary>Binds the actions to the device InputManager hands to this player's port.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AssignActionsDevice() {
        if (m_activeGungeonActions == null) return;
        m_activeGungeonActions.Device = InputManager.GetActiveDeviceForPlayer(m_playerID);
    }

    /// <summary>True when this player is on the keyboard device; a player other than the first counts only when <paramref name="includeSecondaryPlayers"/> is set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsKeyboardAndMouse(bool includeSecondaryPlayers) {
        if (m_playerID != 0 && !includeSecondaryPlayers) return false;
        return m_activeGungeonActions != null && m_activeGungeonActions.Device is KeyboardDevice;
    }

    /// <summary>Player input needs the input system, so the first BraveInput sets it up.</summary>
    private void Awake() {
        if (!InputManager.IsSetup) InputManager.Setup();
    }

    private void Update() {
        CheckForActionInitialization();
        AssignActionsDevice();
    }

    private void OnDestroy() {
        BraveInput current;
        if (instances.TryGetValue(m_playerID, out current) && ReferenceEquals(current, this)) instances.Remove(m_playerID);
    }
}
