// Stand-in for InControl's control identifiers: sticks, triggers, face buttons Action1..Action12 (19..30) and generic Button0..Button19 (500..519), each run contiguous.
namespace InControl {
    /// <summary>
    /// Only some of InControl's control types are declared here; the library's enum has many more,
    /// such as analog and system-button members.
    /// </summary>
    public enum InputControlType {
        None = 0,
        LeftStickUp = 1, LeftStickDown = 2, LeftStickLeft = 3, LeftStickRight = 4, LeftStickButton = 5,
        RightStickUp = 6, RightStickDown = 7, RightStickLeft = 8, RightStickRight = 9, RightStickButton = 10,
        DPadUp = 11, DPadDown = 12, DPadLeft = 13, DPadRight = 14,
        LeftTrigger = 15, RightTrigger = 16, LeftBumper = 17, RightBumper = 18,
        Action1 = 19, Action2, Action3, Action4, Action5, Action6, Action7, Action8, Action9, Action10, Action11, Action12,
        Back = 100, Start = 101, Select = 102, Menu = 103,
        Button0 = 500, Button1, Button2, Button3, Button4, Button5, Button6, Button7, Button8, Button9,
        Button10, Button11, Button12, Button13, Button14, Button15, Button16, Button17, Button18, Button19
    }

    public enum BindingSourceType { None, DeviceBindingSource, KeyBindingSource, MouseBindingSource }
}
