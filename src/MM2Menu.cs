using UnityEngine;

namespace Moonmail2 {
    /// <summary>
    /// The game's pages as the remote drives them, starting matches on the MM2Duel beside it.
    /// </summary>
    public sealed class MM2Menu : MonoBehaviour {
        public enum Page { Main, Crew, Online, Playing }
        public const int CrewCount = 12;
        // The arenas in their plainest form: the units' start distance.
        static readonly float[] Arenas = { 40f, 30f, 48f };

        MM2Duel duel;
        TouchScreenKeyboard keyboard;
        int arena;

        public Page Current { get; private set; }
        // Main's items top to bottom: Duel, Online, Crew, Settings.
        public int MainFocus { get; private set; }
        public int CrewFocus { get; private set; }
        public MM2RemoteFocus.Online OnlineFocus { get; private set; }
        public int ChosenCrew { get; private set; }
        public bool SettingsOpen { get; private set; }
        public bool RemoteKeyboardOpen { get { return keyboard != null; } }
        public bool OnlineMatchActive { get; private set; }
        // The online field's match code, and the code an ended online match keeps for Retry.
        public string Code { get; private set; } = "";
        public string RetryCode { get; private set; } = "";
        public bool RetryShown { get { return Code.Length == 0 && RetryCode.Length > 0; } }

        void Start() { duel = GetComponent<MM2Duel>(); }

        /// <summary>
        /// Runs off the Playing page: focus moves on each Repeat pulse, Select takes the focused
        /// item and Back goes up a page.
        /// </summary>
        public void RemoteStep(MM2RemoteInput input) {
            if (keyboard != null) {
                // The system keyboard has the remote until it is done.
                if (keyboard.status == TouchScreenKeyboard.Status.Visible) return;
                Code = keyboard.text;
                keyboard = null;
                return;
            }
            int dx = Axis(input.Left, input.Right), dy = Axis(input.Up, input.Down);
            bool select = input.Select.Pressed, back = input.Back.Pressed;
            if (Current == Page.Main) {
                // Back on Main is the system's: it takes the app home.
                if (SettingsOpen) {
                    if (select || back) SettingsOpen = false;
                    return;
                }
                MainFocus = MM2RemoteFocus.Main(MainFocus, dy);
                if (!select) return;
                if (MainFocus == 0) StartMatch(false);
                else if (MainFocus == 1) Current = Page.Online;
                else if (MainFocus == 2) Current = Page.Crew;
                else SettingsOpen = true;
            } else if (Current == Page.Crew) {
                CrewFocus = MM2RemoteFocus.Crew(CrewFocus, dx, dy, CrewCount);
                if (select) ChosenCrew = CrewFocus;
                if (select || back) Current = Page.Main;
            } else if (Current == Page.Online) {
                OnlineFocus = MM2RemoteFocus.OnlineMove(OnlineFocus, dx, dy, RetryShown);
                if (back) Current = Page.Main;
                else if (!select) return;
                else if (OnlineFocus == MM2RemoteFocus.Online.Field) keyboard = TouchScreenKeyboard.Open(Code);
                else if (OnlineFocus == MM2RemoteFocus.Online.Retry) Connect(RetryCode);
                else if (Code.Length > 0) Connect(Code);
            }
        }

        static int Axis(MM2RemoteButton negative, MM2RemoteButton positive) {
            return (positive.Repeat ? 1 : 0) - (negative.Repeat ? 1 : 0);
        }

        // The link itself goes through the game's server.
        void Connect(string code) {
            Code = code;
            StartMatch(true);
        }

        void StartMatch(bool online) {
            OnlineMatchActive = online;
            Current = Page.Playing;
            duel.NewMatch(Arenas[arena]);
        }

        /// <summary>
        /// Main with settings and keyboard closed and no online match; an online match's code is
        /// kept for Retry and the field emptied.
        /// </summary>
        public void OpenMain() {
            if (OnlineMatchActive) {
                RetryCode = Code;
                Code = "";
            }
            OnlineMatchActive = false;
            SettingsOpen = false;
            keyboard = null;
            Current = Page.Main;
        }

        // The in-game Back leaves the duel for Main.
        public void RemoteBack() { OpenMain(); }

        public void Rematch() { duel.NewMatch(Arenas[arena]); }

        /// <summary>
        /// The next arena and a new match; false in an online match, whose players share the arena.
        /// </summary>
        public bool RematchNewArena() {
            if (OnlineMatchActive) return false;
            arena = (arena + 1) % Arenas.Length;
            Rematch();
            return true;
        }
    }
}
