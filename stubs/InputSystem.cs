// Stand-in for Unity's Input System, which is not on these machines: only the members that src/
// calls. A pad's controls are set from outside, as the device would change them.
using System.Collections.Generic;

namespace UnityEngine.InputSystem {
    public sealed class ButtonControl {
        public bool isPressed { get; set; }
    }

    public sealed class StickControl {
        Vector2 value;
        /// <summary>
        /// Gives back the written position unchanged; on a real gamepad, Unity's left stick applies
        /// a stick deadzone processor by default, so small deflections read as zero there.
        /// </summary>
        public Vector2 ReadValue() { return value; }
        public void WriteValue(Vector2 position) { value = position; }
    }

    public sealed class DpadControl {
        public readonly ButtonControl up = new ButtonControl(), down = new ButtonControl(),
            left = new ButtonControl(), right = new ButtonControl();
    }

    public class Gamepad {
        internal static readonly List<Gamepad> pads = new List<Gamepad>();
        public static IReadOnlyList<Gamepad> all { get { return pads; } }
        public bool added { get; internal set; }
        public readonly StickControl leftStick = new StickControl();
        public readonly DpadControl dpad = new DpadControl();
        public readonly ButtonControl buttonSouth = new ButtonControl(), buttonWest = new ButtonControl(),
            buttonEast = new ButtonControl(), startButton = new ButtonControl(), selectButton = new ButtonControl();
    }

    public static class InputSystem {
        public static T AddDevice<T>() where T : Gamepad, new() {
            var pad = new T { added = true };
            Gamepad.pads.Add(pad);
            return pad;
        }

        public static void RemoveDevice(Gamepad pad) {
            pad.added = false;
            Gamepad.pads.Remove(pad);
        }
    }
}
