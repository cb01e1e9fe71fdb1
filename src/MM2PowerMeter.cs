using UnityEngine;

namespace Moonmail2 {
    /// <summary>
    /// The power meter beside the driver: the remote's charge while there is one, else at rest.
    /// Drawing it is the renderer's part.
    /// </summary>
    public sealed class MM2PowerMeter : MonoBehaviour {
        public enum Mode { Rest, Charge, Max }

        public struct Reading {
            public Mode Mode;
            public float Fill;
            public bool Live;
            public string Caption;
        }

        public Reading Shown { get; private set; }

        void Update() {
            var driver = GetComponent<MM2RemoteDriver>();
            Reading reading;
            Shown = driver != null && driver.TryChargeReading(out reading) ? reading : new Reading { Caption = "" };
        }
    }
}
