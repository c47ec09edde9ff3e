// Stand-in for InControl's InputControl: one named control of a device holding its value for the current update tick.
namespace InControl {
    public class InputControl {
        public const float StateThreshold = 0.5f;
        public static readonly InputControl Null = new InputControl(InputControlType.None, "None");
        public readonly InputControlType Target;
        public readonly string Handle;
        public float Value { get; private set; }
        public float LastValue { get; private set; }
        public ulong UpdateTick { get; private set; }
        public bool IsPressed { get { return System.Math.Abs(Value) > StateThreshold; } }
        public bool WasPressed { get { return IsPressed && System.Math.Abs(LastValue) <= StateThreshold; } }
        public bool WasReleased { get { return !IsPressed && System.Math.Abs(LastValue) > StateThreshold; } }

        public InputControl(InputControlType target, string handle) { Target = target; Handle = handle; }

        /// <summary>The first value of a new tick replaces the old one; within one tick the value of largest magnitude wins.</summary>
        public void UpdateWithValue(float value, ulong tick, float deltaTime) {
            if (ReferenceEquals(this, Null)) return;
            if (tick != UpdateTick) { LastValue = Value; UpdateTick = tick; Value = value; }
            else if (System.Math.Abs(value) > System.Math.Abs(Value)) Value = value;
        }
    }
}
