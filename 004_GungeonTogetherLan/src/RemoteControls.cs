/*
 * Drives player two from a network guest's input. The constructor attaches a passive virtual
 * InputDevice and a fresh GungeonActions set whose actions are bound only to that device's
 * controls. Bind installs this set in player two's BraveInput, remembering the set it replaces.
 * Apply stores the newest accepted RemoteInput, and each device Update turns it into control
 * values, releasing every control when input is stale or Enabled is false. Dispose puts back the
 * replaced set, detaches the device and restores the background-suspend setting.
 */
using System;
using System.Reflection;
using InControl;
using UnityEngine;

namespace GungeonTogether.Lan
{
    public sealed class RemoteControls : IDisposable
    {
        /// <summary>
        /// Private game members reached by reflection; IsPlayerTwo tolerates IdField being null.
        /// </summary>
        private static readonly FieldInfo IdField = typeof(BraveInput).GetField("m_playerID", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo ActionsField = typeof(BraveInput).GetField("m_activeGungeonActions", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo AttachActions = typeof(InputManager).GetMethod("AttachPlayerActionSet", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        private readonly NetworkDevice device;
        private readonly GungeonActions actions;
        /// <summary>
        /// Background-suspend setting captured at construction, restored by Dispose.
        /// </summary>
        private readonly bool previousSuspend;
        /// <summary>
        /// Action set player two had before Bind replaced it.
        /// </summary>
        private GungeonActions previousActions;
        private BraveInput target;
        /// <summary>
        /// state is the newest packet accepted by Apply; consumed is the one the device read on its
        /// last Update, which MarkSimulatedInput snapshots.
        /// </summary>
        private RemoteInput state = new RemoteInput();
        private RemoteInput consumed = new RemoteInput();
        /// <summary>
        /// Real time of the last accepted packet; resetting it to 0 makes input stale immediately.
        /// </summary>
        private float lastReceived;
        public bool Enabled;
        public InputDevice Device { get { return device; } }
        public GungeonActions Actions { get { return actions; } }
        public uint LastInputSequence { get { return state.Sequence; } }
        public uint ConsumedInputSequence { get; private set; }
        public uint SimulatedInputSequence { get; private set; }
        public float SimulatedMoveX { get; private set; }
        public float SimulatedMoveY { get; private set; }

        public void MarkSimulatedInput()
        {
            SimulatedInputSequence = consumed.Sequence;
            SimulatedMoveX = consumed.MoveX;
            SimulatedMoveY = consumed.MoveY;
        }
        public float LastMoveX { get { return state.MoveX; } }
        public float ViewAspect { get { return state.ViewAspect; } }

        public RemoteControls()
        {
            if (!InputManager.IsSetup) throw new InvalidOperationException("Game input is not ready yet; wait in the foyer.");
            previousSuspend = InputManager.SuspendInBackground;
            // Turned off so InControl keeps updating the device while the window is in the
            // background.
            SetSuspend(false);
            device = new NetworkDevice(this);
            InputManager.AttachDevice(device);
            actions = new GungeonActions();
            // Removes every default binding so only the network device drives these actions.
            foreach (var original in actions.Actions) original.ClearBindings();
            // Action types 0–40 are taken as integers and bound through the same ControlFor
            // mapping the device uses to create its controls.
            for (int i = 0; i < 41; i++)
            {
                var action = actions.GetActionFromType((GungeonActions.GungeonActionType)i);
                if (action != null) action.AddBinding(new DeviceBindingSource(ControlFor(i)));
            }
            actions.Device = device;
            actions.ForceDisable = false;
            actions.Enabled = true;
            actions.LastInputType = BindingSourceType.DeviceBindingSource;
        }

        /// <summary>
        /// Maps an action index to a device control. Indices 0–7 map to stick directions, 8 to the
        /// right trigger and 10 to Action1. Index 9 and indices 11–19 map by one offset, 20–39 by
        /// another, and 40 and above to Back.
        /// </summary>
        private static InputControlType ControlFor(int action)
        {
            var map = new[] {
                InputControlType.LeftStickLeft, InputControlType.LeftStickRight, InputControlType.LeftStickUp, InputControlType.LeftStickDown,
                InputControlType.RightStickLeft, InputControlType.RightStickRight, InputControlType.RightStickUp, InputControlType.RightStickDown
            };
            if (action < 8) return map[action];
            if (action == 8) return InputControlType.RightTrigger;
            if (action == 10) return InputControlType.Action1;
            if (action < 20) return (InputControlType)(19 + action - 8);
            if (action < 40) return (InputControlType)(500 + action - 20);
            return InputControlType.Back;
        }

        public static bool IsPlayerTwo(BraveInput input)
        {
            // Player two is the BraveInput whose private player ID is 1; returns false if the
            // field wasn't found.
            return input != null && IdField != null && (int)IdField.GetValue(input) == 1;
        }

        /// <summary>
        /// Safe to call repeatedly. Each call re-disables suspension, re-attaches the device if it
        /// was removed and reinstalls the action set. The previous set is captured only when the
        /// player-two BraveInput changes, so repeat calls don't record this class's own set as the
        /// previous one. Returns early while there is no player two.
        /// </summary>
        public void Bind()
        {
            if (InputManager.SuspendInBackground) SetSuspend(false);
            if (!InputManager.Devices.Contains(device)) InputManager.AttachDevice(device);
            AttachActions.Invoke(null, new object[] { actions });
            var input = BraveInput.GetInstanceForPlayer(1);
            if (input == null) return;
            if (input != target) { target = input; previousActions = (GungeonActions)ActionsField.GetValue(input); }
            ActionsField.SetValue(input, actions);
            actions.Device = device;
            actions.ForceDisable = false;
            actions.Enabled = true;
        }

        public void Apply(RemoteInput input)
        {
            // Only packets that Wire.Newer accepts against the current sequence replace state and
            // refresh the receive time.
            if (!Wire.Newer(input.Sequence, state.Sequence)) return;
            state = input;
            lastReceived = Time.realtimeSinceStartup;
        }

        public void Reset()
        {
            state = new RemoteInput();
            lastReceived = 0;
            Enabled = false;
        }

        public void Dispose()
        {
            Enabled = false;
            // Player two's original actions are restored only if Bind captured them.
            if (target != null && previousActions != null) ActionsField.SetValue(target, previousActions);
            actions.Destroy();
            InputManager.DetachDevice(device);
            SetSuspend(previousSuspend);
        }

        private static void SetSuspend(bool value)
        {
            // Fetches the setter including non-public ones, so the property is written even if its
            // setter isn't public.
            typeof(InputManager).GetProperty("SuspendInBackground", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetSetMethod(true).Invoke(null, new object[] { value });
        }

        private sealed class NetworkDevice : InputDevice
        {
            private readonly RemoteControls owner;
            /// <summary>
            /// Passive device with one control per action index, skipping any control already
            /// present so no control is added twice.
            /// </summary>
            public NetworkDevice(RemoteControls owner) : base("GungeonTogether remote player") { this.owner = owner; Passive = true; for (int i = 0; i < 41; i++) if (!HasControl(ControlFor(i))) AddControl(ControlFor(i), "Network action " + i); }
            public override void Update(ulong tick, float deltaTime)
            {
                var input = owner.state;
                owner.ConsumedInputSequence = input.Sequence;
                owner.consumed = input;
                // Input counts as stale after 0.25 s without a new packet, or when Enabled is
                // false; then every control is fed 0, releasing anything held.
                bool stale = Time.realtimeSinceStartup - owner.lastReceived > 0.25f || !owner.Enabled;
                for (int i = 0; i < 41; i++)
                {
                    float pressed = 0;
                    if (!stale)
                    {
                        switch (i)
                        {
                            // Each axis is split into two one-sided controls: MoveX = -0.6 gives
                            // 0.6 on control 0 and 0 on control 1.
                            case 0: pressed = Mathf.Max(0, -input.MoveX); break;
                            case 1: pressed = Mathf.Max(0, input.MoveX); break;
                            case 2: pressed = Mathf.Max(0, input.MoveY); break;
                            case 3: pressed = Mathf.Max(0, -input.MoveY); break;
                            case 4: pressed = Mathf.Max(0, -input.AimX); break;
                            case 5: pressed = Mathf.Max(0, input.AimX); break;
                            case 6: pressed = Mathf.Max(0, input.AimY); break;
                            case 7: pressed = Mathf.Max(0, -input.AimY); break;
                            // Indices 8–40 read bit i of Buttons; for example, action 10 is
                            // pressed when bit 10 is set.
                            default: pressed = ((long)input.Buttons & (1L << i)) != 0 ? 1 : 0; break;
                        }
                    }
                    UpdateWithValue(ControlFor(i), pressed, tick, deltaTime);
                }
                // Called after every control has its new value for this tick.
                base.Update(tick, deltaTime);
            }
        }
    }
}
