using UnityEngine;

namespace Moonmail2 {
    /// <summary>
    /// The duel as the remote plays it; MM2RemoteDriver wraps MM2Duel in it.
    /// </summary>
    public interface IMM2RemoteDuel {
        bool CanAct { get; }
        bool PointerAimHeld { get; }
        bool IsFinished { get; }
        int MatchId { get; }
        int TurnNumber { get; }
        int ActivePlayer { get; }
        float AimDegrees { get; }
        float Power { get; }
        void SetAim(float degrees, float power);
        void MoveActive(float distance);
        bool Fire();
        MM2Duel.AimSnapshot CaptureAim();
        void RestoreAim(MM2Duel.AimSnapshot aim);
        void Rematch();
    }

    /// <summary>
    /// The remote's turn: arrows aim and walk, a held Select charges from the power floor and its
    /// release fires. Anything that changes under a charge cancels it, and only a fresh press after a
    /// settled release charges again.
    /// </summary>
    public sealed class MM2RemoteGameplay {
        const float MinPower = 10f, MaxPower = 100f;
        // Power per second, so a full charge from the floor takes 1.6 s.
        const float ChargeRate = (MaxPower - MinPower) / 1.6f;
        // Up or Down held past the delay sweeps the angle, in degrees per second.
        const float SweepDelay = 0.5f, SweepRate = 30f;
        const float WalkSpeed = 2.5f;
        // One released frame is a blip; a release must last this long while the duel can act.
        const float SettleSeconds = 0.05f;
        const float RematchDelay = 1f;

        MM2Duel.AimSnapshot saved;
        int match, turn, unit;
        float releasedFor, finishedFor;

        public bool Charging { get; private set; }
        public string LastCancel { get; private set; } = "";

        public void Step(IMM2RemoteDuel duel, MM2RemoteInput input, float dt, bool active) {
            if (Charging) {
                // A new match or turn is not this charge's aim, so nothing is restored onto it.
                if (!active) Cancel(duel, "inactive");
                else if (duel.MatchId != match) Stop("match");
                else if (duel.TurnNumber != turn || duel.ActivePlayer != unit) Stop("turn");
                else if (!duel.CanAct) Cancel(duel, "blocked");
                else if (input.PlayPause.Pressed) Cancel(duel, "cancelled");
            }
            bool settled = releasedFor >= SettleSeconds;
            releasedFor = active && duel.CanAct && !input.Select.Held ? releasedFor + dt : 0f;
            if (!active) return;
            if (duel.IsFinished) {
                finishedFor += dt;
                if (finishedFor >= RematchDelay && input.Select.Pressed) duel.Rematch();
                return;
            }
            finishedFor = 0f;
            if (!duel.CanAct) return;
            if (Charging && input.Select.Released) {
                Charging = false;
                duel.Fire();
                return;
            }
            float angle = duel.AimDegrees, power = duel.Power;
            if (input.Up.Pressed) angle += 1f;
            if (input.Down.Pressed) angle -= 1f;
            if (input.Up.HeldFor > SweepDelay) angle += SweepRate * dt;
            if (input.Down.HeldFor > SweepDelay) angle -= SweepRate * dt;
            if (Charging) {
                power = Mathf.Min(power + ChargeRate * dt, MaxPower);
            } else if (input.Select.Pressed && settled && !duel.PointerAimHeld) {
                // The aim before the charge, for a cancel to put back.
                saved = duel.CaptureAim();
                match = duel.MatchId; turn = duel.TurnNumber; unit = duel.ActivePlayer;
                Charging = true;
                power = MinPower;
            }
            if (angle != duel.AimDegrees || power != duel.Power) duel.SetAim(angle, power);
            if (Charging) return;
            if (input.Right.Held) duel.MoveActive(WalkSpeed * dt);
            if (input.Left.Held) duel.MoveActive(-WalkSpeed * dt);
        }

        /// <summary>
        /// Ends a charge without firing and puts its aim back. Takes a null duel, and no charge.
        /// </summary>
        public void Cancel(IMM2RemoteDuel duel, string reason) {
            releasedFor = 0f;
            if (!Charging) return;
            Stop(reason);
            if (duel != null) duel.RestoreAim(saved);
        }

        void Stop(string reason) {
            Charging = false;
            LastCancel = reason;
        }
    }
}
