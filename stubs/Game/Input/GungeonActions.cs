// Stand-in for the game's action set: one action per GungeonActionType (0..40), the Move/Aim two-axis pairs and default bindings to pad controls.
using InControl;

public class GungeonActions : PlayerActionSet {
    public enum GungeonActionType {
        Left = 0, Right = 1, Up = 2, Down = 3, AimLeft = 4, AimRight = 5, AimUp = 6, AimDown = 7,
        Shoot = 8, DodgeRoll = 9, Interact = 10, Reload = 11, UseItem = 12, Map = 13,
        CycleGunUp = 14, CycleGunDown = 15, CycleItemUp = 16, CycleItemDown = 17, Keybullet = 18, Pause = 19,
        SelectUp = 20, SelectDown = 21, SelectLeft = 22, SelectRight = 23, MenuInteract = 24, Cancel = 25,
        EquipmentMenu = 26, QuickEquip = 27, Blank = 28, MenuBack = 29, DropGun = 30, DropItem = 31,
        SwapGun = 32, SwapItem = 33,
        MinigameLeft = 34, MinigameRight = 35, MinigameUp = 36, MinigameDown = 37, MinigameA = 38, MinigameB = 39, MinigameC = 40
    }

    public const int ActionCount = 41;
    private readonly PlayerAction[] byType = new PlayerAction[ActionCount];
    public readonly PlayerTwoAxisAction Move;
    public readonly PlayerTwoAxisAction Aim;

    public GungeonActions() {
        for (int i = 0; i < ActionCount; i++) byType[i] = CreatePlayerAction(((GungeonActionType)i).ToString());
        Move = CreateTwoAxisPlayerAction(byType[(int)GungeonActionType.Left], byType[(int)GungeonActionType.Right], byType[(int)GungeonActionType.Down], byType[(int)GungeonActionType.Up]);
        Aim = CreateTwoAxisPlayerAction(byType[(int)GungeonActionType.AimLeft], byType[(int)GungeonActionType.AimRight], byType[(int)GungeonActionType.AimDown], byType[(int)GungeonActionType.AimUp]);
    }

    public PlayerAction GetActionFromType(GungeonActionType type) {
        int index = (int)type;
        return index >= 0 && index < ActionCount ? byType[index] : null;
    }

    public PlayerAction ShootAction { get { return byType[(int)GungeonActionType.Shoot]; } }
    public PlayerAction DodgeRollAction { get { return byType[(int)GungeonActionType.DodgeRoll]; } }
    public PlayerAction InteractAction { get { return byType[(int)GungeonActionType.Interact]; } }
    public PlayerAction ReloadAction { get { return byType[(int)GungeonActionType.Reload]; } }
    public PlayerAction UseItemAction { get { return byType[(int)GungeonActionType.UseItem]; } }
    public PlayerAction MapAction { get { return byType[(int)GungeonActionType.Map]; } }
    public PlayerAction PauseAction { get { return byType[(int)GungeonActionType.Pause]; } }
    public PlayerAction BlankAction { get { return byType[(int)GungeonActionType.Blank]; } }
    public PlayerAction CycleGunUpAction { get { return byType[(int)GungeonActionType.CycleGunUp]; } }
    public PlayerAction CycleGunDownAction { get { return byType[(int)GungeonActionType.CycleGunDown]; } }

    private void Bind(GungeonActionType type, InputControlType control) { byType[(int)type].AddBinding(new DeviceBindingSource(control)); }

    /// <summary>Pad-style defaults: left stick moves, right stick aims, right trigger shoots, left trigger dodges, face buttons act.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void InitializeDefaults() {
        Bind(GungeonActionType.Left, InputControlType.LeftStickLeft);
        Bind(GungeonActionType.Right, InputControlType.LeftStickRight);
        Bind(GungeonActionType.Up, InputControlType.LeftStickUp);
        Bind(GungeonActionType.Down, InputControlType.LeftStickDown);
        Bind(GungeonActionType.AimLeft, InputControlType.RightStickLeft);
        Bind(GungeonActionType.AimRight, InputControlType.RightStickRight);
        Bind(GungeonActionType.AimUp, InputControlType.RightStickUp);
        Bind(GungeonActionType.AimDown, InputControlType.RightStickDown);
        Bind(GungeonActionType.Shoot, InputControlType.RightTrigger);
        Bind(GungeonActionType.DodgeRoll, InputControlType.LeftTrigger);
        Bind(GungeonActionType.Interact, InputControlType.Action1);
        Bind(GungeonActionType.Blank, InputControlType.Action2);
        Bind(GungeonActionType.Reload, InputControlType.Action3);
        Bind(GungeonActionType.UseItem, InputControlType.Action4);
        Bind(GungeonActionType.CycleGunDown, InputControlType.LeftBumper);
        Bind(GungeonActionType.CycleGunUp, InputControlType.RightBumper);
        Bind(GungeonActionType.Map, InputControlType.Back);
        Bind(GungeonActionType.Pause, InputControlType.Start);
        Bind(GungeonActionType.EquipmentMenu, InputControlType.Select);
        ReinitializeMenuDefaults();
    }

    /// <summary>Drops every binding and applies the defaults again.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ReinitializeDefaults() {
        foreach (PlayerAction action in Actions) action.ClearBindings();
        InitializeDefaults();
    }

    /// <summary>Menu navigation follows the left stick, confirm is Action1 and cancel Action2.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ReinitializeMenuDefaults() {
        Bind(GungeonActionType.SelectUp, InputControlType.LeftStickUp);
        Bind(GungeonActionType.SelectDown, InputControlType.LeftStickDown);
        Bind(GungeonActionType.SelectLeft, InputControlType.LeftStickLeft);
        Bind(GungeonActionType.SelectRight, InputControlType.LeftStickRight);
        Bind(GungeonActionType.MenuInteract, InputControlType.Action1);
        Bind(GungeonActionType.Cancel, InputControlType.Action2);
    }

    /// <summary>Swaps the triggers: left shoots and right dodges when <paramref name="swapped"/> is set.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void InitializeSwappedTriggersPreset(bool swapped) {
        PlayerAction shoot = byType[(int)GungeonActionType.Shoot], dodge = byType[(int)GungeonActionType.DodgeRoll];
        shoot.RemoveBinding(new DeviceBindingSource(InputControlType.LeftTrigger)); shoot.RemoveBinding(new DeviceBindingSource(InputControlType.RightTrigger));
        dodge.RemoveBinding(new DeviceBindingSource(InputControlType.LeftTrigger)); dodge.RemoveBinding(new DeviceBindingSource(InputControlType.RightTrigger));
        shoot.AddBinding(new DeviceBindingSource(swapped ? InputControlType.LeftTrigger : InputControlType.RightTrigger));
        dodge.AddBinding(new DeviceBindingSource(swapped ? InputControlType.RightTrigger : InputControlType.LeftTrigger));
    }

    /// <summary>Adds the extra blank control (pressing both sticks) unless the blank already has it.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void PostProcessAdditionalBlankControls(int playerID) {
        byType[(int)GungeonActionType.Blank].AddBinding(new DeviceBindingSource(InputControlType.LeftStickButton));
    }
}
