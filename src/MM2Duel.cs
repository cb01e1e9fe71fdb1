using UnityEngine;

namespace Moonmail2 {
    /// <summary>
    /// Two units on flat ground, one turn at a time: the active unit aims, walks and fires a shell
    /// that ends the duel where it lands by the other unit and passes the turn where it does not.
    /// </summary>
    public sealed class MM2Duel : MonoBehaviour {
        public struct AimSnapshot {
            public float angle, power, speed;
        }

        const float Gravity = 10f;
        // Launch speed per point of power: a full charge at 45 degrees carries 40 units.
        const float SpeedPerPower = 0.2f;
        const float HitRadius = 1f;

        // Set in the scene: the arena's camera and its background material.
        public Camera arenaCamera;
        public Material background;

        readonly float[] x = new float[2], angle = new float[2], power = new float[2];
        bool flying;
        float shellX, shellY, shellVX, shellVY;

        public bool RemoteOwnsInput { get; set; }
        public bool MenuOpen { get; set; }
        // True while MM2DragLaunch holds a pull.
        public bool PointerAimHeld { get; set; }
        // Set by the online link when it ends; a new match clears it.
        public string NetworkEndReason { get; set; } = "";
        public bool IsFinished { get; private set; }
        public int MatchId { get; private set; }
        public int TurnNumber { get; private set; }
        public int ActivePlayer { get; private set; }
        public float AimDegrees { get { return angle[ActivePlayer]; } }
        public float Power { get { return power[ActivePlayer]; } }
        public float Position { get { return x[ActivePlayer]; } }
        public bool CanAct {
            get { return MatchId > 0 && !IsFinished && !flying && NetworkEndReason.Length == 0; }
        }

        void Start() {
            // Nothing else hands the arena to the macOS render policy.
            if (Application.platform != RuntimePlatform.OSXPlayer) return;
            MM2RenderMac.Configure(arenaCamera);
            MM2RenderMac.ConfigureBackground(background);
        }

        /// <summary>
        /// Starts a match with the units this far apart, each aiming at 45 degrees with 80 power.
        /// </summary>
        public void NewMatch(float distance) {
            MatchId++;
            TurnNumber = 1;
            ActivePlayer = 0;
            IsFinished = flying = false;
            NetworkEndReason = "";
            x[0] = -distance / 2f;
            x[1] = distance / 2f;
            for (int i = 0; i < 2; i++) { angle[i] = 45f; power[i] = 80f; }
        }

        public void SetAim(float degrees, float power) {
            if (!CanAct) return;
            angle[ActivePlayer] = Mathf.Clamp(degrees, 10f, 80f);
            this.power[ActivePlayer] = Mathf.Clamp(power, 10f, 100f);
        }

        // Right is positive.
        public void MoveActive(float distance) {
            if (CanAct) x[ActivePlayer] += distance;
        }

        public AimSnapshot CaptureAim() {
            return new AimSnapshot { angle = AimDegrees, power = Power, speed = Power * SpeedPerPower };
        }

        public void RestoreAim(AimSnapshot aim) { SetAim(aim.angle, aim.power); }

        public bool Fire() {
            if (!CanAct || PointerAimHeld) return false;
            float a = AimDegrees * Mathf.Deg2Rad, v = Power * SpeedPerPower;
            // Toward the other unit, wherever the walking has taken either.
            float toward = Mathf.Sign(x[1 - ActivePlayer] - x[ActivePlayer]);
            shellX = x[ActivePlayer];
            shellY = 0f;
            shellVX = toward * v * Mathf.Cos(a);
            shellVY = v * Mathf.Sin(a);
            flying = true;
            return true;
        }

        void Update() {
            if (!flying) return;
            float dt = Time.deltaTime;
            shellVY -= Gravity * dt;
            shellX += shellVX * dt;
            shellY += shellVY * dt;
            if (shellY > 0f) return;
            flying = false;
            // Positive is past the other unit, negative short of it.
            float miss = (shellX - x[1 - ActivePlayer]) * Mathf.Sign(shellVX);
            IsFinished = Mathf.Abs(miss) <= HitRadius;
            Debug.Log("MM2_DUEL shot player=" + ActivePlayer + " angle=" + AimDegrees.ToString("0")
                + " power=" + Power.ToString("0") + " " + (IsFinished ? "hit" : miss > 0f ? "long" : "short")
                + " by " + Mathf.Abs(miss).ToString("0.0"));
            // A hit leaves the turn with the winner.
            if (IsFinished) return;
            TurnNumber++;
            ActivePlayer = 1 - ActivePlayer;
        }
    }
}
