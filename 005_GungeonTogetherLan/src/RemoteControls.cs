/*
 * Feeds player two's input from network messages through InControl. A NetworkDevice exposes 41
 * controls whose values come from the latest RemoteInput on every device update, and a dedicated
 * GungeonActions set binds action i to the control for index i. Bind must run every frame to keep
 * that set installed in player two's BraveInput. Apply stores newer input messages, and Dispose
 * restores the player's original actions and the InputManager setting that was changed.
 */
using System;
using System.Reflection;
using InControl;

namespace GungeonTogether.Lan
{
    /// <summary>
    /// Replaces only player 2's native control set with a network input device.
    /// The production player scripts therefore execute their ordinary gameplay
    /// methods and remain authoritative on the host.
    /// </summary>
    public sealed class RemoteControls : IDisposable
    {
        /// <summary>
        /// Private members reached by reflection; GetField and GetMethod give null if the game
        /// lacks them.
        /// </summary>
        private static readonly FieldInfo IdField = typeof(BraveInput).GetField("m_playerID", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo ActionsField = typeof(BraveInput).GetField("m_activeGungeonActions", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo AttachActions = typeof(InputManager).GetMethod("AttachPlayerActionSet", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        private sealed class NetworkDevice : InputDevice
        {
            private readonly RemoteControls owner;
            public NetworkDevice(RemoteControls owner) : base("GungeonTogether remote player")
            {
                this.owner = owner;
                Passive = true;
                // Adds one control per action index, skipping any control type the base device
                // already has.
                for (int i = 0; i < 41; i++)
                    if (!HasControl(ControlFor(i)))
                        AddControl(ControlFor(i), "Network action " + i);
            }
            public override void Update(ulong tick, float deltaTime)
            {
                RemoteInput input = owner.state;
                // Input more than 0.25 seconds of real time old, or a disabled instance, makes
                // every control read zero, so a stalled link releases held buttons and sticks.
                bool stale = UnityEngine.Time.realtimeSinceStartup - owner.lastReceived > 0.25f || !owner.Enabled;
                for (int action = 0; action < 41; action++)
                {
                    float value = 0f;
                    if (!stale)
                        switch (action)
                        {
                            // Each axis is split into two one-sided controls: a MoveX of -0.6
                            // gives action 0 the value 0.6 and action 1 zero.
                            case 0: value = UnityEngine.Mathf.Max(0f, -input.MoveX); break;
                            case 1: value = UnityEngine.Mathf.Max(0f, input.MoveX); break;
                            case 2: value = UnityEngine.Mathf.Max(0f, input.MoveY); break;
                            case 3: value = UnityEngine.Mathf.Max(0f, -input.MoveY); break;
                            case 4: value = UnityEngine.Mathf.Max(0f, -input.AimX); break;
                            case 5: value = UnityEngine.Mathf.Max(0f, input.AimX); break;
                            case 6: value = UnityEngine.Mathf.Max(0f, input.AimY); break;
                            case 7: value = UnityEngine.Mathf.Max(0f, -input.AimY); break;
                            // Indices 8 to 40 read the Buttons bit with the same index; bits 0 to
                            // 7 are never read.
                            default: value = (((long)input.Buttons & (1L << action)) != 0) ? 1f : 0f; break;
                        }
                    UpdateWithValue(ControlFor(action), value, tick, deltaTime);
                }
                base.Update(tick, deltaTime);
            }
        }

        public InputDevice Device { get { return device; } }
        public GungeonActions Actions { get { return actions; } }
        public uint LastInputSequence { get { return state.Sequence; } }
        public float LastMoveX { get { return state.MoveX; } }
        public bool Enabled;

        private readonly NetworkDevice device;
        private readonly GungeonActions actions;
        private readonly bool previousSuspend;
        /// <summary>
        /// Player two's BraveInput and the action set it had before Bind replaced it; Dispose
        /// restores that set.
        /// </summary>
        private GungeonActions previousActions;
        private BraveInput target;
        private RemoteInput state = new RemoteInput();
        /// <summary>
        /// realtimeSinceStartup at the last accepted input; zero until the first Apply.
        /// </summary>
        private float lastReceived;

        public RemoteControls()
        {
            if (!InputManager.IsSetup)
                throw new InvalidOperationException("Game input is not ready yet; wait in the foyer.");
            // Turns SuspendInBackground off and saves the old value for Dispose.
            previousSuspend = InputManager.SuspendInBackground;
            SetSuspend(false);
            device = new NetworkDevice(this);
            InputManager.AttachDevice(device);
            actions = new GungeonActions();
            // Starts from a blank set, then binds the action type with value i to the control for
            // index i.
            foreach (PlayerAction action in actions.Actions)
                action.ClearBindings();
            for (int i = 0; i < 41; i++)
            {
                PlayerAction action = actions.GetActionFromType((GungeonActions.GungeonActionType)i);
                if (action != null)
                    action.AddBinding(new DeviceBindingSource(ControlFor(i)));
            }
            actions.Device = device;
            actions.ForceDisable = false; actions.Enabled = true;
            actions.LastInputType = BindingSourceType.DeviceBindingSource;
        }

        /// <summary>
        /// Maps indices 0-7 to stick directions, 8-19 to Action1 onward, 20-39 to Button0 onward,
        /// and 40 to Back. NetworkDevice and the constructor both use this mapping, so each value
        /// meets its binding.
        /// </summary>
        private static InputControlType ControlFor(int action)
        {
            InputControlType[] sticks =
            {
                InputControlType.LeftStickLeft, InputControlType.LeftStickRight,
                InputControlType.LeftStickUp, InputControlType.LeftStickDown,
                InputControlType.RightStickLeft, InputControlType.RightStickRight,
                InputControlType.RightStickUp, InputControlType.RightStickDown
            };
            if (action < 8) return sticks[action];
            if (action < 20) return (InputControlType)((int)InputControlType.Action1 + action - 8);
            if (action < 40) return (InputControlType)((int)InputControlType.Button0 + action - 20);
            return InputControlType.Back;
        }

        public static bool IsPlayerTwo(BraveInput input)
        {
            return input != null && IdField != null && (int)IdField.GetValue(input) == 1;
        }

        /// <summary>Call every frame after the native player bootstrap has created its input.</summary>
        public void Bind()
        {
            if (InputManager.SuspendInBackground) SetSuspend(false);
            if (!InputManager.Devices.Contains(device)) InputManager.AttachDevice(device);
            AttachActions.Invoke(null, new object[] { actions });
            BraveInput input = BraveInput.GetInstanceForPlayer(1);
            if (input == null)
                return;
            if (input != target)
            {
                target = input;
                previousActions = (GungeonActions)ActionsField.GetValue(input);
            }
            ActionsField.SetValue(input, actions);
            actions.Device = device;
            actions.ForceDisable = false; actions.Enabled = true;
        }

        public void Apply(RemoteInput input)
        {
            // Wire.Newer decides whether a message replaces the current state; any other message
            // is ignored.
            if (!Wire.Newer(input.Sequence, state.Sequence))
                return;
            state = input;
            lastReceived = UnityEngine.Time.realtimeSinceStartup;
        }

        public void Reset()
        {
            // With state and lastReceived zeroed and Enabled false, NetworkDevice reports no input
            // until Enabled is set again and fresh input is applied.
            state = new RemoteInput();
            lastReceived = 0f;
            Enabled = false;
        }

        public void Dispose()
        {
            Enabled = false;
            // The original actions are restored only if Bind captured them.
            if (target != null && previousActions != null)
                ActionsField.SetValue(target, previousActions);
            actions.Destroy();
            InputManager.DetachDevice(device);
            SetSuspend(previousSuspend);
        }

        private static void SetSuspend(bool value)
        {
            typeof(InputManager).GetProperty("SuspendInBackground", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .GetSetMethod(true).Invoke(null, new object[] { value });
        }
    }
}
