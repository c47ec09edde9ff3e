// Stand-in for InControl's InputManager: attached devices and action sets, advanced once per frame by InControlManager (UpdateInternal).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace InControl {
    public static class InputManager {
        private static readonly List<InputDevice> devices = new List<InputDevice>();
        private static readonly List<PlayerActionSet> actionSets = new List<PlayerActionSet>();
        private static InputDevice activeDevice = InputDevice.Null;
        private static ulong tick;

        public static bool IsSetup { get; private set; }
        public static bool SuspendInBackground { get; internal set; } = true;
        public static ReadOnlyCollection<InputDevice> Devices { get { return devices.AsReadOnly(); } }
        public static ulong CurrentTick { get { return tick; } }
        /// <summary>The non-passive device that changed most recently, else the first non-passive one, else the null device.</summary>
        public static InputDevice ActiveDevice { get { return activeDevice ?? InputDevice.Null; } }
        public static KeyboardDevice Keyboard { get; private set; }

        /// <summary>Marks input as ready, attaches the keyboard device and makes sure a manager component drives the updates.</summary>
        private static void SetupInternal() {
            if (IsSetup) return;
            IsSetup = true;
            tick = 0;
            Keyboard = new KeyboardDevice();
            AttachDevice(Keyboard);
            if (InControlManager.Instance == null) {
                GameObject host = new GameObject("InControl");
                Object.DontDestroyOnLoad(host);
                host.AddComponent<InControlManager>();
            }
        }

        internal static void Setup() { SetupInternal(); }

        public static void AttachDevice(InputDevice device) {
            if (device == null || devices.Contains(device)) return;
            devices.Add(device);
            device.IsAttached = true;
            if ((activeDevice == null || activeDevice == InputDevice.Null) && !device.Passive) activeDevice = device;
        }

        public static void DetachDevice(InputDevice device) {
            if (device == null || !devices.Remove(device)) return;
            device.IsAttached = false;
            if (activeDevice == device) activeDevice = FirstActive();
        }

        private static InputDevice FirstActive() {
            foreach (InputDevice device in devices) if (!device.Passive) return device;
            return InputDevice.Null;
        }

        internal static void AttachPlayerActionSet(PlayerActionSet actionSet) {
            if (actionSet != null && !actionSets.Contains(actionSet)) actionSets.Add(actionSet);
        }

        internal static void DetachPlayerActionSet(PlayerActionSet actionSet) { actionSets.Remove(actionSet); }

        /// <summary>One input tick: every attached device updates its controls, then every attached action set reads them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateInternal() {
            if (!IsSetup) return;
            if (SuspendInBackground && !Application.isFocused) return;
            tick++;
            float deltaTime = Time.deltaTime;
            foreach (InputDevice device in devices.ToArray()) {
                device.Update(tick, deltaTime);
                if (!device.Passive && device.LastChangeTick == tick && device.AnyControlPressed) activeDevice = device;
            }
            foreach (PlayerActionSet actionSet in actionSets.ToArray()) actionSet.Update(tick, deltaTime);
        }

        /// <summary>Port N gets the Nth attached non-passive device; a port with no device gets the null device.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static InputDevice GetActiveDeviceForPlayer(int playerIndex) {
            int port = 0;
            foreach (InputDevice device in devices) {
                if (device.Passive) continue;
                if (port == playerIndex) return device;
                port++;
            }
            return InputDevice.Null;
        }
    }

    /// <summary>Drives InputManager each frame, as the input package's scene component does.</summary>
    public class InControlManager : MonoBehaviour {
        public static InControlManager Instance { get; private set; }
        private void Awake() {
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            InputManager.Setup();
        }
        private void Update() { InputManager.UpdateInternal(); }
    }
}
