namespace Moonmail2 {
    /// <summary>
    /// One frame of remote state, as MM2RemoteDriver reads it from the pads.
    /// </summary>
    public struct MM2RemoteFrame {
        public bool Connected, Up, Down, Left, Right, Select, PlayPause, Back;
    }

    /// <summary>
    /// One remote button over frames: its edges, how long it is held, and a navigation pulse on the
    /// press that auto-repeats after a delay.
    /// </summary>
    public sealed class MM2RemoteButton {
        const float RepeatDelay = 0.5f, RepeatInterval = 0.15f;
        float nextRepeat;

        public bool Pressed { get; private set; }
        public bool Released { get; private set; }
        public bool Held { get; private set; }
        public float HeldFor { get; private set; }
        public bool Repeat { get; private set; }

        public void Update(bool down, float dt) {
            Pressed = down && !Held;
            Released = !down && Held;
            Held = down;
            if (!down) {
                HeldFor = 0f;
                Repeat = false;
            } else if (Pressed) {
                HeldFor = 0f;
                nextRepeat = RepeatDelay;
                Repeat = true;
            } else {
                HeldFor += dt;
                Repeat = HeldFor >= nextRepeat;
                if (Repeat) nextRepeat += RepeatInterval;
            }
        }
    }

    /// <summary>
    /// The remote's seven buttons, updated together from one frame.
    /// </summary>
    public sealed class MM2RemoteInput {
        public readonly MM2RemoteButton Up = new MM2RemoteButton(), Down = new MM2RemoteButton(),
            Left = new MM2RemoteButton(), Right = new MM2RemoteButton(), Select = new MM2RemoteButton(),
            PlayPause = new MM2RemoteButton(), Back = new MM2RemoteButton();
        public bool Connected { get; private set; }

        public void Update(MM2RemoteFrame f, float dt) {
            // An unconnected frame releases everything, whatever its buttons read.
            bool on = Connected = f.Connected;
            // Opposed presses on the ring cancel, so a rocked ring reads as neither side.
            Up.Update(on && f.Up && !f.Down, dt);
            Down.Update(on && f.Down && !f.Up, dt);
            Left.Update(on && f.Left && !f.Right, dt);
            Right.Update(on && f.Right && !f.Left, dt);
            Select.Update(on && f.Select, dt);
            PlayPause.Update(on && f.PlayPause, dt);
            Back.Update(on && f.Back, dt);
        }
    }
}
