// Stand-in for InControl's PlayerAction and PlayerTwoAxisAction: an action's value is the largest value of its bindings on the owning set's device.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace InControl {
    public class PlayerAction {
        private readonly List<BindingSource> bindings = new List<BindingSource>();
        public string Name { get; private set; }
        public PlayerActionSet Owner { get; private set; }
        public float Value { get; private set; }
        public float LastValue { get; private set; }
        public ulong UpdateTick { get; private set; }
        public bool IsPressed { get { return Value > InputControl.StateThreshold; } }
        public bool WasPressed { get { return IsPressed && LastValue <= InputControl.StateThreshold; } }
        public bool WasReleased { get { return !IsPressed && LastValue > InputControl.StateThreshold; } }
        public ReadOnlyCollection<BindingSource> Bindings { get { return bindings.AsReadOnly(); } }

        public PlayerAction(string name, PlayerActionSet owner) {
            Name = name;
            Owner = owner;
            // Any name is accepted here, even one already used in the set; InControl's action set
            // throws when a second action with the same name is added.
            if (owner != null) owner.AddAction(this);
        }

        public bool AddBinding(BindingSource binding) {
            if (binding == null || bindings.Contains(binding)) return false;
            bindings.Add(binding);
            return true;
        }

        public bool RemoveBinding(BindingSource binding) { return bindings.Remove(binding); }
        public void ClearBindings() { bindings.Clear(); }
        public bool HasBinding(BindingSource binding) { return bindings.Contains(binding); }

        internal void Update(ulong tick, float deltaTime, InputDevice device, bool enabled) {
            LastValue = Value;
            UpdateTick = tick;
            float value = 0f;
            BindingSource source = null;
            if (enabled) {
                foreach (BindingSource binding in bindings) {
                    float read = binding.GetValue(device);
                    if (read > value) { value = read; source = binding; }
                }
            }
            Value = value;
            if (source != null && Owner != null) Owner.LastInputType = source.BindingSourceType;
        }

        public static implicit operator bool(PlayerAction action) { return action != null && action.IsPressed; }
    }

    public class PlayerTwoAxisAction {
        private readonly PlayerAction negativeX, positiveX, negativeY, positiveY;
        public PlayerTwoAxisAction(PlayerAction negativeX, PlayerAction positiveX, PlayerAction negativeY, PlayerAction positiveY) {
            this.negativeX = negativeX; this.positiveX = positiveX; this.negativeY = negativeY; this.positiveY = positiveY;
        }
        /// <summary>
        /// X and Y here are the raw difference between the two paired actions, with no further
        /// filtering; InControl's two-axis action also passes the pair through its dead-zone
        /// settings before exposing them.
        /// </summary>
        public float X { get { return positiveX.Value - negativeX.Value; } }
        public float Y { get { return positiveY.Value - negativeY.Value; } }
        public Vector2 Vector { get { return new Vector2(X, Y); } }
        public Vector2 Value { get { return Vector; } }
        public bool IsPressed { get { return Vector.magnitude > InputControl.StateThreshold; } }
    }
}
