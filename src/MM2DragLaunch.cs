using UnityEngine;

namespace Moonmail2 {
    /// <summary>
    /// The pointer pull: the left button held drags back from where it went down, setting angle and
    /// power, and its release fires.
    /// </summary>
    public sealed class MM2DragLaunch : MonoBehaviour {
        // A 400-pixel pull is full power.
        const float PowerPerPixel = 0.25f;
        MM2Duel duel;
        Vector2 start;

        void Start() { duel = GetComponent<MM2Duel>(); }

        void Update() {
            Vector2 now = Input.mousePosition;
            if (Input.GetMouseButton(0)) {
                if (!duel.PointerAimHeld) start = now;
                duel.PointerAimHeld = true;
                Vector2 pull = start - now;
                if (pull.magnitude > 0f)
                    duel.SetAim(Mathf.Atan2(pull.y, Mathf.Abs(pull.x)) * Mathf.Rad2Deg, pull.magnitude * PowerPerPixel);
            } else if (duel.PointerAimHeld) {
                duel.PointerAimHeld = false;
                duel.Fire();
            }
        }

        // Lets a pull go mid-flight without firing.
        void OnDisable() {
            if (duel != null) duel.PointerAimHeld = false;
        }
    }
}
