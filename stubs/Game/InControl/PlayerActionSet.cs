// Stand-in for InControl's PlayerActionSet: a group of actions updated each input tick from its device (or the active device when none is set).
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace InControl {
    public abstract class PlayerActionSet {
        private readonly List<PlayerAction> actions = new List<PlayerAction>();
        public InputDevice Device { get; set; }
        public bool Enabled { get; set; }
        /// <summary>While set, every action reads zero whatever its bindings say.</summary>
        public bool ForceDisable { get; set; }
        public BindingSourceType LastInputType { get; set; }
        public ReadOnlyCollection<PlayerAction> Actions { get { return actions.AsReadOnly(); } }

        protected PlayerActionSet() {
            Enabled = true;
            InputManager.AttachPlayerActionSet(this);
        }

        internal void AddAction(PlayerAction action) { actions.Add(action); }

        protected PlayerAction CreatePlayerAction(string name) { return new PlayerAction(name, this); }

        protected PlayerTwoAxisAction CreateTwoAxisPlayerAction(PlayerAction negativeX, PlayerAction positiveX, PlayerAction negativeY, PlayerAction positiveY) {
            return new PlayerTwoAxisAction(negativeX, positiveX, negativeY, positiveY);
        }

        public PlayerAction GetPlayerActionByName(string name) {
            foreach (PlayerAction action in actions) if (action.Name == name) return action;
            return null;
        }

        /// <summary>The device this set reads: its own, or the manager's active device when none is set.</summary>
        public InputDevice ActiveDevice { get { return Device ?? InputManager.ActiveDevice; } }

        internal void Update(ulong tick, float deltaTime) {
            InputDevice device = ActiveDevice;
            bool enabled = Enabled && !ForceDisable;
            foreach (PlayerAction action in actions) action.Update(tick, deltaTime, device, enabled);
        }

        public void Destroy() {
            InputManager.DetachPlayerActionSet(this);
            foreach (PlayerAction action in actions) action.ClearBindings();
        }
    }
}
