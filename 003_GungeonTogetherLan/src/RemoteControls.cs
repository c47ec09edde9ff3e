/*
 * Feeds player two's network input into the game as a virtual InControl device. The constructor
 * creates the device and an action set bound only to it. Bind installs that set into player two's
 * BraveInput and can be called again, for example after that input object is recreated. Apply
 * stores received packets, and the device's Update turns the latest one into control values each
 * input tick. Dispose restores the previous actions and input settings.
 */
using InControl;
using System;
using System.Reflection;
using UnityEngine;

namespace GungeonTogether.Lan {
    public sealed class RemoteControls : IDisposable {
        private static readonly FieldInfo IdField = typeof(BraveInput).GetField("m_playerID", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo ActionsField = typeof(BraveInput).GetField("m_activeGungeonActions", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo AttachActions = typeof(InputManager).GetMethod("AttachPlayerActionSet", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        private sealed class NetworkDevice : InputDevice {
            private readonly RemoteControls owner;
            public NetworkDevice(RemoteControls owner) : base("GungeonTogether remote player") {
                this.owner = owner;
                // Each of the 41 network actions gets its own control; the HasControl check keeps
                // a control from being added twice.
                Passive = true;
                for (int index = 0; index < 41; index++) {
                    if (!HasControl(ControlFor(index))) {
                        AddControl(ControlFor(index), "Network action " + index);
                    }
                }
            }

            public override void Update(ulong tick, float deltaTime) {
                RemoteInput input = owner.state;
                owner.ConsumedInputSequence = input.Sequence;
                owner.consumed = input;
                // Input expires after 0.25 seconds without a packet, or when disabled, and then
                // every control reads zero so the guest stops instead of repeating old input.
                bool expired = UnityEngine.Time.realtimeSinceStartup - owner.lastReceived > 0.25f || !owner.Enabled;
                for (int index = 0; index < 41; index++) {
                    float value;
                    if (expired) {
                        value = 0f;
                    } else {
                        switch (index) {
                            // Each signed axis is split into two non-negative halves: MoveX -0.6
                            // gives LeftStickLeft 0.6 and LeftStickRight 0.
                            case 0: value = Mathf.Max(0f, -input.MoveX); break;
                            case 1: value = Mathf.Max(0f, input.MoveX); break;
                            case 2: value = Mathf.Max(0f, input.MoveY); break;
                            case 3: value = Mathf.Max(0f, -input.MoveY); break;
                            case 4: value = Mathf.Max(0f, -input.AimX); break;
                            case 5: value = Mathf.Max(0f, input.AimX); break;
                            case 6: value = Mathf.Max(0f, input.AimY); break;
                            case 7: value = Mathf.Max(0f, -input.AimY); break;
                            // Button bits use the action index itself, so bit 8 drives
                            // RightTrigger; bits 0 to 7 are never read because those indices are
                            // axes.
                            default: value = (input.Buttons & (1ul << index)) != 0 ? 1f : 0f; break;
                        }
                    }
                    UpdateWithValue(ControlFor(index), value, tick, deltaTime);
                }
                base.Update(tick, deltaTime);
            }
        }

        /// <summary>
        /// Maps action indices 0 to 40 onto the device's controls: 0 to 7 are stick directions, 8
        /// is the right trigger, 10 maps to Action1, 9 and 11 to 19 map from Action1 onward (9 to
        /// Action2), 20 to 39 to Button0 onward, and 40 to Back.
        /// </summary>
        private static InputControlType ControlFor(int action) {
            InputControlType[] direct = {
                InputControlType.LeftStickLeft, InputControlType.LeftStickRight, InputControlType.LeftStickUp, InputControlType.LeftStickDown,
                InputControlType.RightStickLeft, InputControlType.RightStickRight, InputControlType.RightStickUp,
                InputControlType.RightStickDown
            };
            if (action < 8) return direct[action];
            if (action == 8) return InputControlType.RightTrigger;
            if (action == 10) return InputControlType.Action1;
            if (action < 20) return InputControlType.Action1 + action - 8;
            if (action < 40) return InputControlType.Button0 + action - 20;
            return InputControlType.Back;
        }

        /// <summary>
        /// state holds the newest accepted packet; consumed holds whatever the device read on its
        /// last update, which MarkSimulatedInput copies.
        /// </summary>
        private RemoteInput state = new RemoteInput();
        private RemoteInput consumed = new RemoteInput();
        public uint LastInputSequence { get { return state.Sequence; } }
        public uint ConsumedInputSequence { get; private set; }
        public uint SimulatedInputSequence { get; private set; }
        public float SimulatedMoveX { get; private set; }
        public float SimulatedMoveY { get; private set; }
        public void MarkSimulatedInput() { SimulatedInputSequence = consumed.Sequence; SimulatedMoveX = consumed.MoveX; SimulatedMoveY = consumed.MoveY; }
        public float LastMoveX { get { return state.MoveX; } }
        public float ViewAspect { get { return state.ViewAspect; } }
        public bool Enabled;
        private readonly NetworkDevice device;
        private readonly GungeonActions actions;
        private readonly bool previousSuspend;
        /// <summary>
        /// Saved when Bind first sees a given BraveInput, so Dispose can put that player's own
        /// actions back.
        /// </summary>
        private GungeonActions previousActions;
        private BraveInput target;
        private float lastReceived;

        public InputDevice Device { get { return device; } }
        public GungeonActions Actions { get { return actions; } }
        public static bool IsPlayerTwo(BraveInput input) { return input != null && IdField != null && (int)IdField.GetValue(input) == 1; }

        /// <summary>
        /// Requires InControl to be set up already, and turns off background suspension so remote
        /// input keeps flowing while the window is unfocused.
        /// </summary>
        public RemoteControls() {
            if (!InputManager.IsSetup) {
                throw new InvalidOperationException("Game input is not ready yet; wait in the foyer.");
            }
            previousSuspend = InputManager.SuspendInBackground;
            SetSuspend(false);
            device = new NetworkDevice(this);
            InputManager.AttachDevice(device);
            actions = new GungeonActions();
            // Default bindings are cleared and each GungeonActionType value 0 to 40 is bound to
            // the matching device control; types with no action are skipped.
            foreach (PlayerAction action in actions.Actions) {
                action.ClearBindings();
            }
            for (int index = 0; index < 41; index++) {
                PlayerAction action = actions.GetActionFromType((GungeonActions.GungeonActionType)index);
                if (action != null) {
                    action.AddBinding(new DeviceBindingSource(ControlFor(index)));
                }
            }
            actions.Device = device;
            actions.ForceDisable = false;
            actions.Enabled = true;
            actions.LastInputType = BindingSourceType.DeviceBindingSource;
        }

        public void Bind() {
            if (InputManager.SuspendInBackground) {
                SetSuspend(false);
            }
            if (!InputManager.Devices.Contains(device)) {
                InputManager.AttachDevice(device);
            }
            // AttachPlayerActionSet is invoked through reflection because it may not be public.
            AttachActions.Invoke(null, new object[] { actions });
            // Instance 1 is player two, matching IsPlayerTwo's m_playerID check; with no such
            // instance yet the method returns and binding waits for a later call.
            BraveInput input = BraveInput.GetInstanceForPlayer(1);
            if (input == null) {
                return;
            }
            if (input != target) {
                target = input;
                previousActions = (GungeonActions)ActionsField.GetValue(input);
            }
            ActionsField.SetValue(input, actions);
            actions.Device = device;
            actions.ForceDisable = false;
            actions.Enabled = true;
        }

        public void Apply(RemoteInput input) {
            // Packets are kept only when Wire.Newer accepts their sequence against the stored one;
            // others are ignored and do not refresh lastReceived.
            if (!Wire.Newer(input.Sequence, state.Sequence)) {
                return;
            }
            state = input;
            lastReceived = UnityEngine.Time.realtimeSinceStartup;
        }

        public void Reset() {
            state = new RemoteInput();
            // A zero receive time makes input read as expired until the next packet arrives.
            lastReceived = 0;
            Enabled = false;
        }

        public void Dispose() {
            Enabled = false;
            if (target != null && previousActions != null) {
                ActionsField.SetValue(target, previousActions);
            }
            actions.Destroy();
            InputManager.DetachDevice(device);
            SetSuspend(previousSuspend);
        }

        private static void SetSuspend(bool value) {
            // The setter is fetched with nonPublic true because SuspendInBackground may have no
            // public setter.
            typeof(InputManager).GetProperty("SuspendInBackground", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetSetMethod(true).Invoke(null, new object[] { value });
        }
    }
}
