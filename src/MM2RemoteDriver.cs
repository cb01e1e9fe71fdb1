using UnityEngine;
using UnityEngine.InputSystem;

namespace Moonmail2 {
    /// <summary>
    /// Runs Update ahead of default-order scripts, so remote input is sampled before they read it
    /// that frame.
    /// </summary>
    [DefaultExecutionOrder(-150)]
    [DisallowMultipleComponent]
    public sealed class MM2RemoteDriver : MonoBehaviour {
        // Start() has already disabled the Mac pull; the Power Meter also
        // asks, because it must not play a foreign mode under remote charge.
        public bool ChargeShown {
            // Also needs CanAct, so the meter drops on a block in that same frame before Step
            // cancels the charge.
            get { return Gameplay.Charging && duel != null && duel.CanAct; }
        }
        public readonly MM2RemoteInput Input = new MM2RemoteInput();
        public readonly MM2RemoteGameplay Gameplay = new MM2RemoteGameplay();

        sealed class DuelPort : IMM2RemoteDuel {
            readonly MM2Duel d;
            readonly MM2Menu m;
            public DuelPort(MM2Duel duel, MM2Menu menu) { d = duel; m = menu; }
            public bool CanAct { get { return d.CanAct; } }
            public bool PointerAimHeld { get { return d.PointerAimHeld; } }
            public bool IsFinished { get { return d.IsFinished; } }
            public int MatchId { get { return d.MatchId; } }
            public int TurnNumber { get { return d.TurnNumber; } }
            public int ActivePlayer { get { return d.ActivePlayer; } }
            public float AimDegrees { get { return d.AimDegrees; } }
            public float Power { get { return d.Power; } }
            public void SetAim(float degrees, float power) { d.SetAim(degrees, power); }
            public void MoveActive(float distance) { d.MoveActive(distance); }
            public bool Fire() { return d.Fire(); }
            public MM2Duel.AimSnapshot CaptureAim() { return d.CaptureAim(); }
            public void RestoreAim(MM2Duel.AimSnapshot aim) { d.RestoreAim(aim); }
            public void Rematch() {
                // Prefers a rematch in a new arena and falls back only when that returns false.
                // With no menu nothing happens.
                if (m != null && !m.RematchNewArena()) m.Rematch();
            }
        }

        MM2Menu menu;
        MM2Duel duel;
        DuelPort port;
        MM2RemoteAppState app;

        public static bool PlatformSupported {
            get { return Application.platform == RuntimePlatform.tvOS; }
        }
        public bool Focused { get { return app.Active; } }
        // True only on Main, where Back closes the app: exactly the Mac
        // rule, with the remote's Back standing in for Escape.
        public bool ExitToHome { get; private set; }

        void Start() {
            menu = GetComponent<MM2Menu>();
            duel = GetComponent<MM2Duel>();
            port = duel != null ? new DuelPort(duel, menu) : null;
            if (duel != null) duel.RemoteOwnsInput = true;
            // Some macOS paths synthesize mouse events from touches.
            UnityEngine.Input.simulateMouseWithTouches = false;
            // Also called every Update, so a drag re-enabled elsewhere is switched off again.
            DisablePull();
            ApplyExitPolicy(true);
        }

        // Keyboard remains the Mac fallback but the remote owns this build's
        // drag, exactly like the iOS path. Disabling it can release a pull
        // that is mid-flight, so neither turn nor pause ever fires from it.
        void DisablePull() {
            var drag = GetComponent<MM2DragLaunch>();
            if (drag != null && drag.enabled) drag.enabled = false;
        }

        void ApplyExitPolicy(bool force = false) {
            // With no menu the policy is always on.
            bool on = menu == null
                || (menu.Current == MM2Menu.Page.Main && !menu.SettingsOpen && !menu.RemoteKeyboardOpen);
            if (!force && on == ExitToHome) return;
            // Going home while Back is physically held must not close the
            // app. New launches start released, so this cannot disarm one.
            if (on && !force && Input.Back.Held) return;
            ExitToHome = on;
        }

        void Update() {
            if (menu == null || duel == null) return;
            // Unscaled time keeps charge and repeat timers independent of timeScale. The cap means
            // one long stall adds at most 0.1 s to a hold.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // Synced before input is read, so this frame's Step sees the current focus.
            app.Sync(Application.isFocused);
            Input.Update(Read(), dt);
            DisablePull();
            bool playing = menu.Current == MM2Menu.Page.Playing;

            // Checked before the Back branch, so Back on an ended online match opens Main and does
            // not take the in-game back.
            if (playing && duel.NetworkEndReason.Length > 0 && menu.OnlineMatchActive) {
                // Ended match: Select or Back leaves it, like Duel Again.
                Gameplay.Cancel(port, "disconnect");
                if (Input.Select.Pressed || Input.Back.Pressed)
                    menu.OpenMain();
            } else if (playing && Input.Back.Pressed) {
                Gameplay.Cancel(port, "menu");
                menu.RemoteBack();
            } else if (playing) {
                // Gameplay is active only when focused, connected and no duel menu is open.
                // Otherwise Step cancels and treats a held Select as stale.
                Gameplay.Step(port, Input, dt, Focused && Input.Connected && !duel.MenuOpen);
            } else {
                // Stepping inactive off the Playing page keeps a press held in menus from later
                // becoming a charge.
                Gameplay.Step(port, Input, dt, false);
                menu.RemoteStep(Input);
            }
            ApplyExitPolicy();
        }

        void OnApplicationFocus(bool value) {
            app.Focus(value);
            if (!value) Gameplay.Cancel(port, "focus");
        }

        void OnApplicationPause(bool value) {
            // Relaunch pauses with focused=false, which is what keeps a
            // stale button from being read on the wrong screen.
            app.Pause(value);
            if (value) Gameplay.Cancel(port, "pause");
        }

        void OnDisable() { Gameplay.Cancel(port, "disabled"); }

        // The only path from remote hold time into the game. Exact angle and
        // power are rewritten next Update by the authoritative duel.
        public bool TryChargeReading(out MM2PowerMeter.Reading reading) {
            reading = new MM2PowerMeter.Reading();
            if (!ChargeShown) return false;
            // Maps the duel's 10..100 power onto 0..1, so 55 gives 0.5 and 100 shows MAX.
            float t = Mathf.InverseLerp(10f, 100f, duel.Power);
            bool max = t >= 1f;
            reading = new MM2PowerMeter.Reading {
                Mode = max ? MM2PowerMeter.Mode.Max : MM2PowerMeter.Mode.Charge,
                Fill = t, Live = true, Caption = max ? "MAX" : "CHARGE"
            };
            return true;
        }

        static MM2RemoteFrame Read() {
            var f = new MM2RemoteFrame();
            var pads = Gamepad.all;
            for (int i = 0; i < pads.Count; i++) {
                Gamepad pad = pads[i];
                // Skips unadded devices. Any added pad marks the remote connected.
                if (pad == null || !pad.added) continue;
                f.Connected = true;
                Vector2 s = pad.leftStick.ReadValue();
                // All pads are ORed together. The stick counts only past 0.6, so a small
                // deflection never reads as an arrow.
                f.Up |= pad.dpad.up.isPressed || s.y > 0.6f;
                f.Down |= pad.dpad.down.isPressed || s.y < -0.6f;
                f.Left |= pad.dpad.left.isPressed || s.x < -0.6f;
                f.Right |= pad.dpad.right.isPressed || s.x > 0.6f;
                f.Select |= pad.buttonSouth.isPressed;
                f.PlayPause |= pad.buttonWest.isPressed;
                f.Back |= pad.startButton.isPressed || pad.selectButton.isPressed || pad.buttonEast.isPressed;
            }
            return f;
        }
    }
}
