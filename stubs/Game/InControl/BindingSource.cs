// Stand-in for InControl's binding sources: where a player action reads its value; a device binding reads one control of the action set's device.
namespace InControl {
    public abstract class BindingSource {
        public abstract BindingSourceType BindingSourceType { get; }
        public abstract float GetValue(InputDevice device);
        public abstract string Name { get; }
    }

    public class DeviceBindingSource : BindingSource {
        public InputControlType Control { get; private set; }
        public DeviceBindingSource(InputControlType control) { Control = control; }
        public override BindingSourceType BindingSourceType { get { return BindingSourceType.DeviceBindingSource; } }
        public override float GetValue(InputDevice device) { return device == null ? 0f : device.GetControl(Control).Value; }
        public override string Name { get { return Control.ToString(); } }
        public override bool Equals(object obj) { DeviceBindingSource other = obj as DeviceBindingSource; return other != null && other.Control == Control; }
        public override int GetHashCode() { return (int)Control; }
    }
}
