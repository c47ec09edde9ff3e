// Stand-in for the keyboard-and-mouse device: maps engine keys onto pad controls (WASD stick, arrow aim, Space/left mouse fire, Shift/right mouse dodge, E interact, R reload, Q item, F blank, 1/2 cycle guns, Tab map, Escape pause, I equipment menu).
using UnityEngine;

namespace InControl {
    /// <summary>
    /// InControl reads keyboard input through key binding sources on player actions, which can be
    /// rebound; this stub instead exposes the keyboard as a device with a fixed key map, so no
    /// rebinding reaches it.
    /// </summary>
    public sealed class KeyboardDevice : InputDevice {
        private static readonly InputControlType[] Mapped = {
            InputControlType.LeftStickUp, InputControlType.LeftStickDown, InputControlType.LeftStickLeft, InputControlType.LeftStickRight,
            InputControlType.RightStickUp, InputControlType.RightStickDown, InputControlType.RightStickLeft, InputControlType.RightStickRight,
            InputControlType.RightTrigger, InputControlType.LeftTrigger, InputControlType.Action1, InputControlType.Action2,
            InputControlType.Action3, InputControlType.Action4, InputControlType.Back, InputControlType.Start,
            InputControlType.LeftBumper, InputControlType.RightBumper, InputControlType.Select
        };

        public KeyboardDevice() : base("Keyboard/Mouse") {
            foreach (InputControlType control in Mapped) AddControl(control, control.ToString());
        }

        /// <summary>
        /// Each key reads as 0 or 1, so stick directions are digital and never take a partial
        /// value.
        /// </summary>
        private static float Key(KeyCode a) { return Input.GetKey(a) ? 1f : 0f; }
        private static float KeyOrMouse(KeyCode a, int button) { return Input.GetKey(a) || Input.GetMouseButton(button) ? 1f : 0f; }

        public override void Update(ulong updateTick, float deltaTime) {
            UpdateWithValue(InputControlType.LeftStickUp, Key(KeyCode.W), updateTick, deltaTime);
            UpdateWithValue(InputControlType.LeftStickDown, Key(KeyCode.S), updateTick, deltaTime);
            UpdateWithValue(InputControlType.LeftStickLeft, Key(KeyCode.A), updateTick, deltaTime);
            UpdateWithValue(InputControlType.LeftStickRight, Key(KeyCode.D), updateTick, deltaTime);
            UpdateWithValue(InputControlType.RightStickUp, Key(KeyCode.UpArrow), updateTick, deltaTime);
            UpdateWithValue(InputControlType.RightStickDown, Key(KeyCode.DownArrow), updateTick, deltaTime);
            UpdateWithValue(InputControlType.RightStickLeft, Key(KeyCode.LeftArrow), updateTick, deltaTime);
            UpdateWithValue(InputControlType.RightStickRight, Key(KeyCode.RightArrow), updateTick, deltaTime);
            UpdateWithValue(InputControlType.RightTrigger, KeyOrMouse(KeyCode.Space, 0), updateTick, deltaTime);
            UpdateWithValue(InputControlType.LeftTrigger, KeyOrMouse(KeyCode.LeftShift, 1), updateTick, deltaTime);
            UpdateWithValue(InputControlType.Action1, Key(KeyCode.E), updateTick, deltaTime);
            UpdateWithValue(InputControlType.Action2, Key(KeyCode.F), updateTick, deltaTime);
            UpdateWithValue(InputControlType.Action3, Key(KeyCode.R), updateTick, deltaTime);
            UpdateWithValue(InputControlType.Action4, Key(KeyCode.Q), updateTick, deltaTime);
            UpdateWithValue(InputControlType.Back, Key(KeyCode.Tab), updateTick, deltaTime);
            UpdateWithValue(InputControlType.Start, Key(KeyCode.Escape), updateTick, deltaTime);
            UpdateWithValue(InputControlType.LeftBumper, Key(KeyCode.Alpha1), updateTick, deltaTime);
            UpdateWithValue(InputControlType.RightBumper, Key(KeyCode.Alpha2), updateTick, deltaTime);
            UpdateWithValue(InputControlType.Select, Key(KeyCode.I), updateTick, deltaTime);
        }
    }
}
