// Stand-in for InControl's InputDevice: a named set of controls, updated once per input tick by the input manager.
using System.Collections.Generic;

namespace InControl {
    public class InputDevice {
        public static readonly InputDevice Null = new InputDevice("None");
        private readonly Dictionary<InputControlType, InputControl> controls = new Dictionary<InputControlType, InputControl>();
        private readonly List<InputControl> ordered = new List<InputControl>();
        public string Name { get; protected set; }
        /// <summary>A passive device never becomes the active device and is skipped when devices are handed to player ports.</summary>
        public bool Passive { get; set; }
        public bool IsAttached { get; internal set; }
        public ulong LastChangeTick { get; private set; }
        public IList<InputControl> Controls { get { return ordered.AsReadOnly(); } }

        public InputDevice() : this("") { }
        public InputDevice(string name) { Name = name; }

        public bool HasControl(InputControlType control) { return controls.ContainsKey(control); }

        public InputControl AddControl(InputControlType control, string handle) {
            InputControl added = new InputControl(control, handle);
            controls[control] = added;
            ordered.RemoveAll(c => c.Target == control);
            ordered.Add(added);
            return added;
        }

        public InputControl GetControl(InputControlType control) {
            InputControl found;
            return controls.TryGetValue(control, out found) ? found : InputControl.Null;
        }

        public InputControl this[InputControlType control] { get { return GetControl(control); } }

        public void UpdateWithValue(InputControlType control, float value, ulong updateTick, float deltaTime) {
            InputControl target = GetControl(control);
            float before = target.Value;
            target.UpdateWithValue(value, updateTick, deltaTime);
            if (target.Value != before) LastChangeTick = updateTick;
        }

        /// <summary>Called once per input tick; a device with its own source writes its controls here.</summary>
        public virtual void Update(ulong updateTick, float deltaTime) { }

        /// <summary>True when any control of this device is pressed in the latest tick.</summary>
        public bool AnyControlPressed {
            get { foreach (InputControl control in ordered) if (control.IsPressed) return true; return false; }
        }

        public override string ToString() { return Name; }
    }
}
