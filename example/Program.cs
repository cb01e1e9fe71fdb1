// Runs the game on the engine stand-in: the scene and its player loop are the engine's part, and
// typed commands on standard input are the remote's and the system's.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Moonmail2.Example {
    /// <summary>
    /// The scene as the engine loads it, run at 60 frames a second, with one remote.
    /// </summary>
    public sealed class Game {
        /// <summary>
        /// Every Run advances time in whole frames of this length, so any duration a command gives
        /// becomes a count of sixtieths of a second.
        /// </summary>
        public const float FrameSeconds = 1f / 60f;
        /// <summary>
        /// Report looks these up by Menu.MainFocus, so the name printed for a focus is the item at
        /// that index, and a focus outside 0 to 3 would throw.
        /// </summary>
        static readonly string[] MainItems = { "Duel", "Online", "Crew", "Settings" };

        public readonly PlayerLoop Loop = new PlayerLoop();
        public readonly MM2Menu Menu;
        public readonly MM2Duel Duel;
        public readonly MM2DragLaunch Drag;
        public readonly MM2PowerMeter Meter;
        public readonly MM2RemoteDriver Driver;
        readonly Dictionary<string, string> shown = new Dictionary<string, string>();

        public Gamepad Pad { get; private set; }
        // The system has taken the app home.
        public bool Home { get; private set; }

        /// <summary>
        /// The static platform, focus, screen and pipeline are set before the scene is built. Those
        /// statics outlive any one Game, so each construction also clears pads left by earlier ones
        /// and starts with exactly one.
        /// </summary>
        public Game(RuntimePlatform platform, int width, int height) {
            Application.platform = platform;
            Application.isFocused = true;
            Screen.width = width;
            Screen.height = height;
            // The project's pipeline asset, with its own MSAA and HDR.
            GraphicsSettings.defaultRenderPipeline = new UniversalRenderPipelineAsset {
                name = "MM2 pipeline", msaaSampleCount = 2, supportsHDR = true
            };
            // A launch starts with one remote.
            foreach (var pad in new List<Gamepad>(Gamepad.all)) InputSystem.RemoveDevice(pad);
            Pad = InputSystem.AddDevice<Gamepad>();
            var scene = new GameObject("MM2 duel");
            var arena = new Camera { name = "Arena camera" };
            Menu = scene.AddComponent<MM2Menu>();
            Duel = scene.AddComponent<MM2Duel>();
            Drag = scene.AddComponent<MM2DragLaunch>();
            Meter = scene.AddComponent<MM2PowerMeter>();
            // Without a driver this field stays null, and Report then returns before the
            // exit-to-home lines, so Home can never become true.
            if (MM2RemoteDriver.PlatformSupported) Driver = scene.AddComponent<MM2RemoteDriver>();
            Duel.arenaCamera = arena;
            Duel.background = new Material { name = "MM2 background" };
            // All components share one GameObject, so the loop orders them only by
            // DefaultExecutionOrder; the arena camera is the one the loop passes to
            // beginCameraRendering each frame.
            Loop.Objects.Add(scene);
            Loop.Cameras.Add(arena);
        }

        /// <summary>
        /// Runs one typed command; false once the system has taken the app home.
        /// </summary>
        public bool Command(string line) {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // rest keeps the text after the command word with its inner spaces, e.g. "drop peer
            // left" gives "peer left"; a lone word gives an empty rest.
            string rest = w.Length > 1 ? line.Trim().Substring(w[0].Length).Trim() : "";
            try {
                // A missing argument word indexes past w and throws IndexOutOfRangeException,
                // which, like a bad number or an unknown word, is caught below and printed as an
                // unknown command.
                switch (w.Length > 0 ? w[0] : "") {
                    case "": return true;
                    case "hold": Hold(w[1], w.Length > 2 ? Number(w[2]) : FrameSeconds); break;
                    case "stick":
                        Pad.leftStick.WriteValue(new Vector2(Number(w[1]), Number(w[2])));
                        Run(Number(w[3]));
                        Pad.leftStick.WriteValue(new Vector2(0f, 0f));
                        Run(FrameSeconds);
                        break;
                    case "wait": Run(Number(w[1])); break;
                    case "focus": Loop.Focus(On(w[1])); Run(FrameSeconds); break;
                    case "pause": Loop.Pause(On(w[1])); Run(FrameSeconds); break;
                    case "remote":
                        // A pad is added only while the current one is gone, so "remote on" twice
                        // keeps one pad; "remote off" removes the device, but Pad still refers to
                        // it.
                        if (On(w[1]) && !Pad.added) Pad = InputSystem.AddDevice<Gamepad>();
                        else if (!On(w[1])) InputSystem.RemoveDevice(Pad);
                        Run(FrameSeconds);
                        break;
                    case "type": TouchScreenKeyboard.Type(rest); Run(FrameSeconds); break;
                    // The game's server ends the online link.
                    case "drop": Duel.NetworkEndReason = rest; Run(FrameSeconds); break;
                    default: throw new FormatException();
                }
            } catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) {
                Console.WriteLine("unknown command: " + line);
            }
            // Home is set inside Report, so a command whose frames sent the app home already
            // returns false.
            return !Home;
        }

        /// <summary>
        /// The invariant culture makes "0.5" parse the same whatever the machine's locale; text
        /// that is not a number throws FormatException.
        /// </summary>
        static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        static bool On(string s) {
            if (s != "on" && s != "off") throw new FormatException();
            return s == "on";
        }

        /// <summary>
        /// Names joined by '+' press together, e.g. "select+up"; one more frame runs after release,
        /// so the next hold is seen as a new press.
        /// </summary>
        void Hold(string buttons, float seconds) {
            string[] names = buttons.Split('+');
            foreach (string name in names) Button(name).isPressed = true;
            Run(seconds);
            foreach (string name in names) Button(name).isPressed = false;
            Run(FrameSeconds);
        }

        ButtonControl Button(string name) {
            switch (name) {
                case "up": return Pad.dpad.up;
                case "down": return Pad.dpad.down;
                case "left": return Pad.dpad.left;
                case "right": return Pad.dpad.right;
                case "select": return Pad.buttonSouth;
                case "playpause": return Pad.buttonWest;
                case "back": return Pad.buttonEast;
            }
            throw new FormatException();
        }

        /// <summary>
        /// Runs whole frames for about this long, at least one, printing what a player would see change.
        /// </summary>
        public void Run(float seconds) {
            // Rounds to the nearest frame count, at least one: 0.2 s gives 12 frames, 0.5 s gives
            // 30, and 0.001 s still gives 1.
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameSeconds));
            for (int i = 0; i < frames; i++) {
                Loop.Frame(FrameSeconds);
                Report();
            }
        }

        void Report() {
            string page = Menu.Current.ToString();
            if (Menu.Current == MM2Menu.Page.Main) page += " focus=" + MainItems[Menu.MainFocus];
            if (Menu.Current == MM2Menu.Page.Crew) page += " focus=" + Menu.CrewFocus;
            if (Menu.Current == MM2Menu.Page.Online) page += " focus=" + Menu.OnlineFocus + (Menu.RetryShown ? " retry shown" : "");
            Show("page", page);
            Show("settings", Menu.SettingsOpen ? "open" : "closed");
            Show("keyboard", Menu.RemoteKeyboardOpen ? "open" : "closed");
            Show("crew", Menu.ChosenCrew.ToString());
            Show("code", "'" + Menu.Code + "' online=" + Menu.OnlineMatchActive);
            if (Duel.MatchId > 0) {
                bool charging = Driver != null && Driver.ChargeShown;
                Show("unit", "match " + Duel.MatchId + " turn " + Duel.TurnNumber + " player " + Duel.ActivePlayer
                    + " angle " + Duel.AimDegrees.ToString("0") + " power " + (charging ? "charging" : Duel.Power.ToString("0"))
                    + " at " + Duel.Position.ToString("0"));
                Show("finished", Duel.IsFinished ? "player " + Duel.ActivePlayer + " wins" : "no");
                Show("link", Duel.NetworkEndReason.Length > 0 ? "ended: " + Duel.NetworkEndReason : "up");
            }
            Show("meter", Meter.Shown.Mode + (Meter.Shown.Live ? " " + Meter.Shown.Caption : ""));
            if (Driver == null) return;
            Show("exitToHome", Driver.ExitToHome.ToString());
            // The driver sets the policy; the system acts on it.
            if (Driver.ExitToHome && Driver.Input.Back.Pressed && !Home) {
                Home = true;
                Console.WriteLine("home: Back on Main, the system takes the app home");
            }
        }

        void Show(string key, string value) {
            string old;
            if (shown.TryGetValue(key, out old) && old == value) return;
            shown[key] = value;
            Console.WriteLine(key + ": " + value);
        }

        /// <summary>
        /// [PLATFORM] [WIDTHxHEIGHT] [launch arguments], or "checks" for MM2RemoteChecks alone.
        /// </summary>
        static int Main(string[] args) {
            // This mode runs no game: the process exits 0 when the checks pass, and 1 with the
            // message when they throw InvalidOperationException.
            if (args.Length > 0 && args[0] == "checks") {
                try {
                    MM2RemoteChecks.Run(Console.WriteLine);
                    return 0;
                } catch (InvalidOperationException e) {
                    Console.WriteLine(e.Message);
                    return 1;
                }
            }
            // Both leading arguments are optional and positional, e.g. "OSXPlayer 5120x2880"; if
            // the first is not a platform name, the size is looked for in its place. Later
            // arguments are not read here, though MM2LaunchArgs sees them as part of the whole
            // command line.
            var platform = RuntimePlatform.tvOS;
            int width = 1920, height = 1080, i = 0;
            RuntimePlatform p;
            if (i < args.Length && Enum.TryParse(args[i], out p)) { platform = p; i++; }
            string[] size = i < args.Length ? args[i].Split('x') : new string[0];
            int w, h;
            if (size.Length == 2 && int.TryParse(size[0], out w) && int.TryParse(size[1], out h)) {
                width = w;
                height = h;
            }
            var game = new Game(platform, width, height);
            // One frame before the first command lets every component run Start and prints the
            // starting state.
            game.Run(FrameSeconds);
            string line;
            while (!game.Home && (line = Console.ReadLine()) != null) game.Command(line);
            return 0;
        }
    }
}
