/*
 * Drives the remote's input and gameplay layers through scripted frames against an in-memory duel,
 * and throws on the first broken expectation. Run resets the shared assertion counter, runs each
 * scenario in turn and returns how many Require calls were made. Each scenario builds its own Rig.
 * A Rig tick feeds one MM2RemoteFrame into MM2RemoteInput and then steps MM2RemoteGameplay against
 * the FakeDuel. The FakeDuel records aim writes, walking, shots and rematches for the assertions
 * to read. Every step uses a fixed 60 Hz delta, so hold times map to whole tick counts.
 */
using UnityEngine;

namespace Moonmail2 {
    // Self-checks for the remote charge rules over a fake duel, runnable
    // without a Player or a scene.
    public static class MM2RemoteChecks {
        /// <summary>
        /// Shared by every scenario and incremented before the test, so a failing assertion is also
        /// counted; Run zeroes it so repeated runs do not accumulate.
        /// </summary>
        static int checks;
        /// <summary>
        /// One 60 Hz frame; Rig.Run converts seconds into counts of this step.
        /// </summary>
        const float Dt = 1f / 60f;

        /// <summary>
        /// Stops the whole run at the first false value; the label, sometimes with the observed
        /// number appended, names the expectation that broke.
        /// </summary>
        static void Require(bool value, string label) {
            checks++;
            if (!value) throw new System.InvalidOperationException("MM2_REMOTE_CHECKS_FAIL " + label);
        }

        /// <summary>
        /// Float comparison with a default tolerance of 0.02, wide enough to absorb per-tick
        /// rounding in angle and power.
        /// </summary>
        static bool Near(float a, float b, float e = 0.02f) { return Mathf.Abs(a - b) <= e; }

        public static int Run(System.Action<string> log) {
            checks = 0;
            Buttons();
            Charge();
            MenuEntry();
            Cancels();
            AimAndWalk();
            Finished();
            Focus();
            PauseResume();
            HeldAcrossBlocks();
            if (log != null) log("MM2_REMOTE_CHECKS_PASS assertions=" + checks);
            return checks;
        }

        static void Buttons() {
            var b = new MM2RemoteButton();
            // A press from the released state must raise Pressed, Held and one Repeat together;
            // the next held update must raise none of the edge flags.
            b.Update(true, Dt); Require(b.Pressed && b.Held && b.Repeat, "press edge repeats once");
            b.Update(true, Dt); Require(!b.Pressed && !b.Repeat, "held is not a second press");
            int pulses = 0;
            // About one more second of hold, roughly 60 updates; expecting only 3 to 6 Repeat
            // pulses means navigation repeats start after a delay and then fire far less often
            // than every frame.
            for (float t = 0; t < 1f; t += Dt) { b.Update(true, Dt); if (b.Repeat) pulses++; }
            Require(pulses >= 3 && pulses <= 6, "navigation auto-repeat after delay: " + pulses);
            // Release must clear Held and zero HeldFor on the same update that reports Released.
            b.Update(false, Dt); Require(b.Released && !b.Held && b.HeldFor == 0, "release edge");

            var input = new MM2RemoteInput();
            // Left and Right pressed in one frame must leave both unheld, while an unrelated
            // button in the same frame still registers.
            input.Update(new MM2RemoteFrame { Connected = true, Select = true, Left = true, Right = true }, Dt);
            Require(input.Select.Pressed && !input.Left.Held && !input.Right.Held, "opposed ring presses cancel");
            // A frame marked disconnected must report the earlier Select as released, even though
            // that frame still carries Select.
            input.Update(new MM2RemoteFrame { Connected = false, Select = true }, Dt);
            Require(input.Select.Released && !input.Connected, "disconnect releases a held press");
        }

        sealed class FakeDuel : IMM2RemoteDuel {
            public bool pointer, finished;
            public bool canAct = true;
            /// <summary>
            /// Tests bump match or turn mid-charge to simulate a new match or a new turn; unit is
            /// the active player index.
            /// </summary>
            public int match = 1, turn = 1, unit, fires, rematches, aimWrites;
            public float angle = 45, power = 80, moved, firedPower = -1, firedAngle = -1;
            public bool CanAct { get { return canAct; } }
            public bool PointerAimHeld { get { return pointer; } }
            public bool IsFinished { get { return finished; } }
            public int MatchId { get { return match; } }
            public int TurnNumber { get { return turn; } }
            public int ActivePlayer { get { return unit; } }
            public float AimDegrees { get { return angle; } }
            public float Power { get { return power; } }
            /// <summary>
            /// Counts only accepted writes, so aimWrites stays zero when every attempt came while
            /// blocked; angle is clamped to 10..80 and power to 10..100.
            /// </summary>
            public void SetAim(float d, float p) {
                if (!canAct) return;
                aimWrites++; angle = Mathf.Clamp(d, 10, 80); power = Mathf.Clamp(p, 10, 100);
            }
            public void MoveActive(float x) { if (canAct) moved += x; }
            /// <summary>
            /// A pointer pull in progress also refuses the shot. A successful fire records the aim
            /// it used and drops canAct, so the same turn cannot fire again unless a test
            /// re-enables it.
            /// </summary>
            public bool Fire() {
                if (!canAct || pointer) return false;
                fires++; firedPower = power; firedAngle = angle; canAct = false; return true;
            }
            /// <summary>
            /// speed is set to -1 and is never read back; RestoreAim copies only angle and power.
            /// </summary>
            public MM2Duel.AimSnapshot CaptureAim() {
                return new MM2Duel.AimSnapshot { angle = angle, power = power, speed = -1 };
            }
            public void RestoreAim(MM2Duel.AimSnapshot a) {
                if (!canAct) return;
                angle = a.angle; power = a.power;
            }
            public void Rematch() { rematches++; }
        }

        // A simulated remote over a fake duel.
        sealed class Rig {
            public readonly FakeDuel duel = new FakeDuel();
            public readonly MM2RemoteInput input = new MM2RemoteInput();
            public readonly MM2RemoteGameplay play = new MM2RemoteGameplay();
            /// <summary>
            /// Tests flip fields on this frame between ticks to script button presses; it starts
            /// connected with nothing held.
            /// </summary>
            public MM2RemoteFrame frame = new MM2RemoteFrame { Connected = true };
            /// <summary>
            /// Passed as the gameplay step's active flag to simulate menus, focus loss and pause.
            /// </summary>
            public bool active = true;
            public void Run(float seconds) {
                // Rounds to whole ticks with a floor of one: 0.1 s gives 6 ticks, 0.8 s gives 48,
                // and 0.02 s rounds 1.2 to a single tick.
                int n = Mathf.Max(1, Mathf.RoundToInt(seconds / Dt));
                for (int i = 0; i < n; i++) Tick();
            }
            public void Tick() {
                // Input is updated before gameplay so that the step sees this frame's edges.
                input.Update(frame, Dt);
                play.Step(duel, input, Dt, active);
            }
        }

        static void Charge() {
            var r = new Rig();
            // Settling ticks with nothing held, so that the following Select is a fresh press from
            // a released state; later scenarios use the same pattern.
            r.Run(0.1f);
            // The press tick itself must already start a charge and pull power from the duel's 80
            // down to the 10 floor.
            r.frame.Select = true; r.Tick();
            Require(r.play.Charging && Near(r.duel.power, 10), "fresh press starts at minimum power");
            // After 48 more ticks, power must sit between 50 and 62, about half of the 10..100
            // range.
            r.Run(0.8f);
            Require(r.play.Charging && r.duel.power > 50 && r.duel.power < 62, "half hold builds about half power: " + r.duel.power);
            // After 120 further ticks, power must stop at 100 with no shot, so only the release
            // fires.
            r.Run(2f);
            Require(Near(r.duel.power, 100) && r.duel.fires == 0, "hold caps at max and never auto-fires");
            // The angle is captured before release to prove the shot uses the held aim.
            float held = r.duel.angle;
            r.frame.Select = false; r.Tick();
            Require(r.duel.fires == 1 && Near(r.duel.firedPower, 100) && Near(r.duel.firedAngle, held) && !r.play.Charging, "release fires once at charged power");
            r.Run(0.5f);
            Require(r.duel.fires == 1, "no duplicate shot after release");

            // A shorter hold of 24 ticks after the press must release a shot with power between 30
            // and 40.
            var soft = new Rig();
            soft.Run(0.1f);
            soft.frame.Select = true; soft.Tick();
            soft.Run(0.4f);
            soft.frame.Select = false; soft.Tick();
            Require(soft.duel.fires == 1 && soft.duel.firedPower > 30 && soft.duel.firedPower < 40, "short hold is a soft shot: " + soft.duel.firedPower);

            // With the duel reporting a pointer pull in progress, the same press, hold and release
            // must neither charge nor fire.
            var mouse = new Rig();
            mouse.duel.pointer = true;
            mouse.Run(0.1f);
            mouse.frame.Select = true; mouse.Run(0.3f);
            mouse.frame.Select = false; mouse.Tick();
            Require(mouse.duel.fires == 0 && !mouse.play.Charging, "a held mouse pull owns the turn");
        }

        // Select already held when a menu closes must not become a shot: the
        // first tick charges it and the release fires it, with no valid aim.
        static void MenuEntry() {
            // Select is first held while gameplay is inactive. It stays held through ticks where
            // the duel cannot act and then half a second where it can; none of that may charge or
            // write aim.
            var r = new Rig { active = false };
            r.frame.Select = true; r.Run(0.2f);
            r.active = true; r.duel.canAct = false; r.Run(0.1f);
            r.duel.canAct = true; r.Run(0.5f);
            Require(!r.play.Charging && r.duel.aimWrites == 0, "menu press held into gameplay does not charge");
            r.frame.Select = false; r.Tick();
            Require(r.duel.fires == 0, "menu press released in gameplay does not fire");
            r.Run(0.1f);
            // Only after a release and settling ticks does a new press charge.
            r.frame.Select = true; r.Tick();
            Require(r.play.Charging, "the next fresh press charges");

            // A press that began while the duel could not act never becomes
            // this turn's charge, even after the block clears mid-hold.
            var closing = new Rig { duel = { canAct = false } };
            closing.Run(0.1f);
            // This press lands while canAct is false; canAct turns true on the next line, in the
            // middle of the hold.
            closing.frame.Select = true; closing.Tick();
            closing.duel.canAct = true;
            closing.Run(0.3f);
            closing.frame.Select = false; closing.Tick();
            Require(closing.duel.fires == 0, "press begun while blocked never fires");
        }

        /// <summary>
        /// Returns a rig that is mid-charge: the duel starts at angle 52 and power 70, then a fresh
        /// press is made and held for 30 ticks. The nested initializer sets fields on the FakeDuel
        /// that the readonly field already holds. Cancel tests compare against 52 and 70 to check
        /// that the pre-charge aim comes back.
        /// </summary>
        static Rig Charging() {
            var r = new Rig { duel = { angle = 52, power = 70 } };
            r.Run(0.1f);
            r.frame.Select = true; r.Tick(); r.Run(0.5f);
            return r;
        }

        // focus/menu/disconnect/match/turn/block/cancel: nothing fires and
        // angle+power are restored, so the next charge starts from that aim.
        static void Cancels() {
            var menu = Charging();
            // One inactive tick must cancel with reason inactive and put power and angle back to
            // 70 and 52.
            menu.active = false; menu.Tick();
            Require(!menu.play.Charging && menu.play.LastCancel == "inactive" && Near(menu.duel.power, 70) && Near(menu.duel.angle, 52), "menu/focus/disconnect cancel restores aim");
            // Reactivating with Select still held, then releasing it, must not fire the cancelled
            // charge.
            menu.active = true; menu.Run(0.2f);
            menu.frame.Select = false; menu.Tick();
            Require(menu.duel.fires == 0, "release after a cancel does not fire");

            var turn = Charging();
            // The power of 33 stands for the next unit's own aim; the cancel must leave it alone
            // and not restore 70 over it.
            turn.duel.turn++; turn.duel.unit = 1; turn.duel.power = 33;
            turn.Tick();
            Require(!turn.play.Charging && turn.play.LastCancel == "turn" && Near(turn.duel.power, 33), "turn change cancels without writing the next unit");
            turn.frame.Select = false; turn.Tick();
            Require(turn.duel.fires == 0, "turn change never fires");

            var match = Charging(); match.duel.match++; match.Tick();
            Require(!match.play.Charging, "match change cancels");

            var blocked = Charging();
            // canAct false stands for a network or input block.
            blocked.duel.canAct = false; blocked.Tick();
            Require(!blocked.play.Charging && blocked.play.LastCancel == "blocked", "network/input block cancels");
            blocked.duel.canAct = true;
            blocked.frame.Select = false; blocked.Tick();
            Require(blocked.duel.fires == 0, "blocked charge never fires");

            var pause = Charging();
            // Play/Pause during a charge cancels with reason cancelled and restores power 70.
            pause.frame.PlayPause = true; pause.Tick();
            Require(!pause.play.Charging && pause.play.LastCancel == "cancelled" && Near(pause.duel.power, 70), "Play/Pause cancels and restores");
            pause.frame.PlayPause = false; pause.Run(0.1f);
            pause.frame.Select = false; pause.Tick();
            Require(pause.duel.fires == 0, "cancelled hold released does not fire");

            var dc = Charging();
            // Disconnect comes together with inactive, matching the driver, whose gameplay step is
            // active only while Input.Connected.
            dc.frame.Connected = false; dc.active = false;
            dc.Tick(); Require(!dc.play.Charging && dc.duel.fires == 0, "remote disconnect cancels");
        }

        static void AimAndWalk() {
            var r = new Rig();
            r.Run(0.1f);
            // Up from 45 must move exactly one degree on the press tick and leave power at 80.
            r.frame.Up = true; r.Tick();
            Require(Near(r.duel.angle, 46) && Near(r.duel.power, 80), "Up click nudges one degree, power kept");
            r.Run(0.2f);
            // Twelve more held ticks stay at 46, so the sweep waits for a hold delay.
            Require(Near(r.duel.angle, 46), "no sweep before the hold delay");
            // After 30 more ticks, the held sweep must have lifted the angle into 50..62.
            r.Run(0.5f);
            Require(r.duel.angle > 50 && r.duel.angle < 62, "held Up sweeps the angle: " + r.duel.angle);
            float before = r.duel.angle;
            // One Down tick lowers the angle one degree, and the following release tick leaves it
            // there.
            r.frame.Up = false; r.frame.Down = true; r.Tick();
            float after1 = r.duel.angle;
            r.frame.Down = false; r.Tick();
            Require(Near(after1, before - 1) && Near(after1, r.duel.angle), "Down click lowers one degree");
            Require(r.duel.moved == 0, "angle never walks");

            // 60 held ticks plus the release tick must walk about 2.5, roughly 2.5 units per
            // second; 30 Left ticks then take 1.25 back.
            r.frame.Right = true; r.Run(1f);
            r.frame.Right = false; r.Tick();
            Require(Near(r.duel.moved, 2.5f, 0.1f), "held Right walks right: " + r.duel.moved);
            r.frame.Left = true; r.Run(0.5f);
            r.frame.Left = false; r.Tick();
            Require(Near(r.duel.moved, 1.25f, 0.1f), "held Left walks left");
            float stopped = r.duel.moved; r.Run(1f);
            Require(r.duel.moved == stopped, "no walking without a held press");

            // While charging, a held Left must not walk, but a held Up must still raise the angle
            // without ending the charge.
            var c = Charging(); c.frame.Left = true; c.Run(0.5f);
            Require(c.duel.moved == 0, "no walking while charging");
            c.frame.Up = true; float a = c.duel.angle;
            c.Tick(); Require(c.duel.angle > a && c.play.Charging, "angle stays adjustable while charging");
        }

        static void Finished() {
            // With the duel finished, a Select tapped right away must not rematch. After a
            // one-second wait, a fresh press rematches exactly once and fires nothing.
            var r = new Rig { duel = { finished = true } };
            r.Run(0.1f);
            r.frame.Select = true; r.Tick();
            r.frame.Select = false; r.Tick();
            Require(r.duel.rematches == 0, "rematch waits after the final shot");
            r.Run(1.0f);
            r.frame.Select = true; r.Tick();
            r.Run(0.2f);
            Require(r.duel.rematches == 1 && r.duel.fires == 0, "fresh Select after the delay rematches once");
        }

        static void Focus() {
            // Main focus clamps at both ends: 0 stays 0 going back, and 3 stays 3 going forward.
            Require(MM2RemoteFocus.Main(0, -1) == 0 && MM2RemoteFocus.Main(2, 1) == 3 && MM2RemoteFocus.Main(3, 1) == 3 && MM2RemoteFocus.Main(3, -1) == 2, "main focus clamps through Settings");
            // In a 12-entry crew grid, going back from 0 wraps to 11. Vertical moves step by four
            // with wrap: down from 1 gives 5, and up from 1 gives 9.
            Require(MM2RemoteFocus.Crew(0, -1, 0, 12) == 11 && MM2RemoteFocus.Crew(3, 1, 0, 12) == 4 && MM2RemoteFocus.Crew(1, 0, 1, 12) == 5 && MM2RemoteFocus.Crew(1, 0, -1, 12) == 9, "crew grid wraps like the Mac arrows");
            var field = MM2RemoteFocus.Online.Field; var connect = MM2RemoteFocus.Online.Connect; var retry = MM2RemoteFocus.Online.Retry;
            Require(MM2RemoteFocus.OnlineMove(field, 1, 0, false) == connect && MM2RemoteFocus.OnlineMove(connect, -1, 0, false) == field, "online field <-> connect");
            // Retry sits above the field only while the last flag is true; with it false, Up from
            // the field stays put and a zero move from Retry falls back to the field.
            Require(MM2RemoteFocus.OnlineMove(field, 0, -1, true) == retry && MM2RemoteFocus.OnlineMove(retry, 0, 1, true) == field, "online retry above the field");
            Require(MM2RemoteFocus.OnlineMove(field, 0, -1, false) == field && MM2RemoteFocus.OnlineMove(retry, 0, 0, false) == field, "retry focus leaves once a code exists");
        }

        static void PauseResume() {
            // The expectations below show that pause outweighs a focused reading, and that resume
            // alone reactivates once Sync reports focus.
            var a = new MM2RemoteAppState();
            Require(a.Active, "starts active");
            a.Pause(true); a.Sync(true);
            Require(!a.Active, "paused stays inactive even if focus still reads true");
            a.Pause(false); a.Sync(true);
            Require(a.Active, "resume restores Focused without an OnApplicationFocus(true)");
            a.Focus(false); Require(!a.Active, "focus loss deactivates");
            a.Pause(true); a.Pause(false); a.Sync(false);
            Require(!a.Active, "resume while unfocused stays inactive");
            a.Focus(true); a.Sync(true); Require(a.Active, "focus return reactivates");

            // A held charge cancels on pause and does not fire on resume, and
            // a release-blip must not silently re-arm, even held through the
            // stale frames between SetActive(false) and the next Update.
            var b = new MM2RemoteAppState();
            var r = Charging();
            // The pause reaches the rig through active, in the same way the driver passes Focused,
            // which reads the app state's Active.
            b.Pause(true);
            r.active = b.Active;
            // Select is still held across these stale ticks; the charge must cancel as inactive
            // without firing.
            r.Run(0.3f); // stale frame: Select still held
            Require(!r.play.Charging && r.play.LastCancel == "inactive" && r.duel.fires == 0, "pause cancels a held charge");
            b.Pause(false); b.Sync(true);
            r.active = b.Active;
            // After resume, one released tick followed by Select again must not count as a fresh
            // press, and the eventual release must not fire.
            r.Tick(); r.frame.Select = false; r.Tick(); // blip: released post-resume
            r.frame.Select = true; r.Tick(); // still held from before the cancel
            Require(!r.play.Charging, "held Select is not re-armed by a resume release blip");
            r.Run(0.3f);
            r.frame.Select = false; r.Tick();
            Require(r.duel.fires == 0, "held Select released after resume does not fire");
            // Only a real press after a settled release charges, and its release fires exactly
            // once.
            r.Run(0.1f);
            r.frame.Select = true; r.Tick();
            Require(r.play.Charging, "a deliberate press after resume charges");
            r.frame.Select = false; r.Tick();
            Require(r.duel.fires == 1, "and releasing fires once");

            // Re-arming also needs a release observed while active.
            var c = Charging();
            // Here the release happens only while inactive, then one active tick passes (Run(0.02)
            // rounds to one); that is not enough settled release for the next press to charge.
            c.active = false; c.Tick();
            c.frame.Select = false; c.Run(0.2f);
            c.active = true; c.Run(0.02f);
            c.frame.Select = true; c.Tick();
            Require(!c.play.Charging, "re-arming needs a settled release after reactivation");
        }

        // Held across a block: while blocked no fake release accumulates,
        // and the first frame of the next turn cancels instead of charging.
        static void HeldAcrossBlocks() {
            var r = new Rig();
            r.Run(0.1f);
            // Select is pressed while blocked and held through the block into a new turn for unit
            // 1.
            r.duel.canAct = false;
            r.frame.Select = true; r.Tick(); r.Run(0.2f);
            r.duel.turn++; r.duel.unit = 1; r.duel.canAct = true;
            r.Run(0.1f);
            Require(!r.play.Charging && r.duel.aimWrites == 0, "press swallowed by a block never charges the next turn");
            // A one-tick release followed by a press still does not count as a fresh press after
            // the block.
            r.frame.Select = false; r.Tick();
            r.frame.Select = true; r.Tick();
            Require(!r.play.Charging, "a blip after a turn block is not a fresh press");
            r.frame.Select = false; r.Tick();
            Require(r.duel.fires == 0, "held press across a turn never fires");

            var t = Charging();
            // A turn change during a real charge cancels as turn, and a quick release then press
            // afterwards must not revive it.
            t.duel.turn++; t.duel.unit = 1; t.Tick();
            t.frame.Select = false; t.Tick();
            t.frame.Select = true; t.Tick();
            Require(!t.play.Charging && t.play.LastCancel == "turn", "turn-cancelled hold is not re-armed");
            t.frame.Select = false; t.Tick();
            Require(t.duel.fires == 0, "turn-cancelled hold never fires");

            var n = new Rig();
            n.Run(0.1f);
            n.frame.Select = true; n.Tick();
            n.frame.Select = false; n.Tick();
            // The earlier shot dropped canAct in the fake, so the test re-enables it and advances
            // the turn to stand in for the next turn; a press after settling must charge while the
            // fire count stays at the first shot.
            n.duel.canAct = true; n.duel.turn++;
            n.Run(0.1f);
            n.frame.Select = true; n.Tick();
            Require(n.duel.fires == 1 && n.play.Charging, "next turn's deliberate press charges");
        }
    }
}
