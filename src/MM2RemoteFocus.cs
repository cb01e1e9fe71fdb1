using UnityEngine;

namespace Moonmail2 {
    /// <summary>
    /// Where the remote's arrows move the menu focus. Up is -1 on both axes.
    /// </summary>
    public static class MM2RemoteFocus {
        public enum Online { Field, Connect, Retry }

        /// <summary>
        /// Main's four items, top to bottom, with Settings last; clamps at both ends.
        /// </summary>
        public static int Main(int index, int delta) {
            return Mathf.Clamp(index + delta, 0, 3);
        }

        /// <summary>
        /// The crew grid, four a row; both axes wrap.
        /// </summary>
        public static int Crew(int index, int dx, int dy, int count) {
            return ((index + dx + 4 * dy) % count + count) % count;
        }

        /// <summary>
        /// The online page: Retry stands above the field and Connect, Connect beside the field.
        /// </summary>
        public static Online OnlineMove(Online focus, int dx, int dy, bool retryShown) {
            if (focus == Online.Retry && !retryShown) focus = Online.Field;
            if (dy < 0 && retryShown) return Online.Retry;
            if (dy > 0 && focus == Online.Retry) return Online.Field;
            if (dx > 0 && focus == Online.Field) return Online.Connect;
            if (dx < 0 && focus == Online.Connect) return Online.Field;
            return focus;
        }
    }

    /// <summary>
    /// Whether the app has the user: focused and not paused, with pause outranking focus. A new
    /// state is active.
    /// </summary>
    public struct MM2RemoteAppState {
        bool paused, unfocused;

        public bool Active { get { return !paused && !unfocused; } }

        // Read every frame, so a resume needs no OnApplicationFocus(true) to count.
        public void Sync(bool focused) { unfocused = !focused; }
        public void Focus(bool focused) { unfocused = !focused; }
        public void Pause(bool value) { paused = value; }
    }
}
