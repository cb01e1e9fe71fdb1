/*
 * Drives the example Game the way a player would, through typed commands and direct writes to pad
 * buttons and the stick, and then checks the menu, duel, power meter, remote driver and Mac render
 * policy directly. Play builds a tvOS game and runs one frame before any command, so every
 * component has already run Start. The engine classes keep devices, screen and pipeline in
 * statics, so tests run one at a time and each new Game clears old pads. The launch-argument
 * theory runs the built example as a separate process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Moonmail2.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

// The engine stand-in keeps its devices and settings in statics, as one process has one engine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Moonmail2.Tests {
    public sealed class GameTests {
        const float Frame = Game.FrameSeconds;

        // A tvOS launch, its first frame run, then the typed commands.
        static Game Play(params string[] commands) {
            var game = new Game(RuntimePlatform.tvOS, 1920, 1080);
            game.Run(Frame);
            foreach (string command in commands) game.Command(command);
            return game;
        }

        // Main's Duel, with Select released long enough to charge.
        static Game InDuel() { return Play("hold select", "wait 0.2"); }

        [Fact]
        public void SelfChecksPass() {
            string line = null;
            // Only the last line the checks print is kept, and that summary line is what the
            // assertion matches.
            MM2RemoteChecks.Run(s => line = s);
            Assert.StartsWith("MM2_REMOTE_CHECKS_PASS assertions=", line);
        }

        [Fact]
        public void RemoteIsReadFromEveryPad() {
            var game = Play();
            // A second pad joins while the first stays: Up held on one and Select on the other
            // both register, so the driver reads every connected pad.
            var second = InputSystem.AddDevice<Gamepad>();
            var input = game.Driver.Input;
            second.dpad.up.isPressed = game.Pad.buttonSouth.isPressed = true;
            game.Run(Frame);
            Assert.True(input.Up.Held && input.Select.Held);
            second.dpad.up.isPressed = game.Pad.buttonSouth.isPressed = false;
            // A stick at 0.5 per axis stays below the driver's direction threshold, while 0.7
            // crosses it on both axes.
            game.Pad.leftStick.WriteValue(new Vector2(0.5f, -0.5f));
            game.Run(Frame);
            Assert.False(input.Right.Held || input.Down.Held);
            game.Pad.leftStick.WriteValue(new Vector2(0.7f, -0.7f));
            game.Run(Frame);
            Assert.True(input.Right.Held && input.Down.Held);
            game.Pad.leftStick.WriteValue(new Vector2(0f, 0f));
            // Start and Select on one pad and East on the other each read as Back; the released
            // frame between them makes each a fresh press.
            foreach (var back in new[] { game.Pad.startButton, game.Pad.selectButton, second.buttonEast }) {
                back.isPressed = true;
                game.Run(Frame);
                Assert.True(input.Back.Pressed);
                back.isPressed = false;
                game.Run(Frame);
            }
        }

        [Fact]
        public void MenuFollowsTheRemote() {
            // Four downs from Duel, index 0, end on Settings, index 3, and Select opens it.
            var game = Play("hold down", "hold down", "hold down", "hold down", "hold select");
            Assert.Equal(3, game.Menu.MainFocus);
            Assert.True(game.Menu.SettingsOpen);
            game.Command("hold back");
            Assert.False(game.Menu.SettingsOpen);
            // Crew: 0 left wraps to 11, and down from 11 wraps to 3.
            foreach (string c in new[] { "hold up", "hold select", "hold left", "hold down", "hold select" }) game.Command(c);
            Assert.Equal(3, game.Menu.ChosenCrew);
            Assert.Equal(MM2Menu.Page.Main, game.Menu.Current);
            // Online: Connect with no code stays; the field's keyboard holds the remote until done.
            foreach (string c in new[] { "hold up", "hold select", "hold right", "hold select" }) game.Command(c);
            Assert.Equal(MM2Menu.Page.Online, game.Menu.Current);
            // Left returns focus to the code field, and Select opens its keyboard.
            game.Command("hold left");
            game.Command("hold select");
            Assert.True(game.Menu.RemoteKeyboardOpen);
            // While the keyboard is open, Right leaves focus where it is, as the assertion after
            // typing shows.
            game.Command("hold right");
            game.Command("type AB12");
            Assert.Equal("AB12", game.Menu.Code);
            Assert.Equal(MM2RemoteFocus.Online.Field, game.Menu.OnlineFocus);
            game.Command("hold right");
            game.Command("hold select");
            Assert.Equal(MM2Menu.Page.Playing, game.Menu.Current);
            Assert.True(game.Menu.OnlineMatchActive);
        }

        [Fact]
        public void LocalDuelAimsWalksChargesAndFires() {
            var game = InDuel();
            game.Command("hold up");
            // A one-frame Up takes the starting 45 degrees to 46.
            Assert.Equal(46f, game.Duel.AimDegrees);
            float x = game.Duel.Position;
            game.Command("hold right 1");
            // Sixty frames of Right walk the unit about 2.5 units.
            Assert.InRange(game.Duel.Position - x, 2.4f, 2.6f);
            // Select is held straight on the pad: half a second shows Charge, two seconds in all
            // reach Max, and releasing fires; four seconds later the turn has passed to player 1.
            game.Pad.buttonSouth.isPressed = true;
            game.Run(0.5f);
            Assert.Equal(MM2PowerMeter.Mode.Charge, game.Meter.Shown.Mode);
            game.Run(1.5f);
            Assert.Equal(MM2PowerMeter.Mode.Max, game.Meter.Shown.Mode);
            game.Pad.buttonSouth.isPressed = false;
            game.Run(4f);
            Assert.Equal(2, game.Duel.TurnNumber);
            Assert.Equal(1, game.Duel.ActivePlayer);
        }

        [Fact]
        public void HitEndsTheDuelAndSelectRematchesAfterTheWait() {
            // A full charge at 45 degrees carries the first arena's distance.
            var game = Play("hold select", "wait 0.2", "hold select 2", "wait 3");
            Assert.True(game.Duel.IsFinished);
            // The winner is the shooting player 0, who is still the active one.
            Assert.Equal(0, game.Duel.ActivePlayer);
            int match = game.Duel.MatchId;
            // Select right after the hit leaves the match id unchanged; after one more second it
            // starts a rematch with the unit back at -15.
            game.Command("hold select");
            Assert.Equal(match, game.Duel.MatchId);
            game.Command("wait 1");
            game.Command("hold select");
            Assert.Equal(match + 1, game.Duel.MatchId);
            Assert.True(game.Duel.CanAct);
            Assert.Equal(-15f, game.Duel.Position);
        }

        [Fact]
        public void FocusLossAndPauseCancelACharge() {
            var game = InDuel();
            foreach (var (cancel, resume) in new[] { ("focus off", "focus on"), ("pause on", "pause off") }) {
                game.Pad.buttonSouth.isPressed = true;
                game.Run(0.5f);
                Assert.True(game.Driver.Gameplay.Charging);
                game.Command(cancel);
                Assert.False(game.Driver.Gameplay.Charging);
                Assert.Equal(45f, game.Duel.AimDegrees);
                Assert.Equal(80f, game.Duel.Power);
                game.Pad.buttonSouth.isPressed = false;
                game.Command(resume);
                // The release after the cancel fires nothing, so four seconds later it is still
                // turn 1.
                game.Command("wait 4");
                Assert.Equal(1, game.Duel.TurnNumber);
            }
        }

        [Fact]
        public void BackLeavesPlayAndExitToHomeWaitsForMain() {
            var game = InDuel();
            Assert.False(game.Driver.ExitToHome);
            // Back held in play returns to Main at once, but exit to home waits until that Back is
            // released.
            game.Pad.buttonEast.isPressed = true;
            game.Run(0.5f);
            Assert.Equal(MM2Menu.Page.Main, game.Menu.Current);
            Assert.False(game.Driver.ExitToHome);
            game.Pad.buttonEast.isPressed = false;
            game.Run(Frame);
            Assert.True(game.Driver.ExitToHome);
            // Opening Settings turns exit to home off; the Back that closes it does not send the
            // app home, and only the next Back does.
            foreach (string c in new[] { "hold down", "hold down", "hold down", "hold select" }) game.Command(c);
            Assert.False(game.Driver.ExitToHome);
            game.Command("hold back");
            Assert.False(game.Home);
            Assert.True(game.Driver.ExitToHome);
            Assert.False(game.Command("hold back"));
        }

        [Fact]
        public void EndedOnlineMatchOpensMainAndRetryReconnects() {
            // These commands connect online with the code AB12, and the drop then ends the link.
            var game = Play("hold down", "hold select", "hold select", "type AB12", "hold right", "hold select",
                "drop peer left");
            Assert.False(game.Duel.CanAct);
            // After the drop the duel refuses input, and Select leaves for Main with the code
            // cleared.
            game.Command("hold select");
            Assert.Equal(MM2Menu.Page.Main, game.Menu.Current);
            Assert.Equal("", game.Menu.Code);
            // The retry path reconnects with the code kept from the ended match.
            foreach (string c in new[] { "hold select", "hold up", "hold select" }) game.Command(c);
            Assert.Equal(MM2Menu.Page.Playing, game.Menu.Current);
            Assert.Equal("AB12", game.Menu.Code);
            Assert.True(game.Duel.CanAct);
            game.Command("drop peer left");
            game.Command("hold back");
            Assert.Equal(MM2Menu.Page.Main, game.Menu.Current);
            Assert.False(game.Home);
        }

        [Fact]
        public void DriverDisablesThePullAndAHeldPullNeverFires() {
            var game = InDuel();
            Assert.False(game.Drag.enabled);
            // A pull under way while the driver is off, then the driver back on.
            game.Driver.enabled = false;
            game.Drag.enabled = true;
            UnityEngine.Input.mousePosition = new Vector2(500f, 500f);
            UnityEngine.Input.SetMouseButton(0, true);
            game.Run(Frame);
            UnityEngine.Input.mousePosition = new Vector2(300f, 300f);
            game.Run(Frame);
            Assert.True(game.Duel.PointerAimHeld);
            // Turning the driver back on disables the pull and clears the held pointer aim.
            game.Driver.enabled = true;
            game.Run(Frame);
            Assert.False(game.Drag.enabled);
            Assert.False(game.Duel.PointerAimHeld);
            // The mouse is static, so releasing it here also keeps it out of later tests; the
            // release fires nothing, and four seconds later it is still turn 1.
            UnityEngine.Input.SetMouseButton(0, false);
            game.Run(4f);
            Assert.Equal(1, game.Duel.TurnNumber);
        }

        [Fact]
        public void MacPolicyScalesLargeOutputsOnTheArenaCameraOnly() {
            // At 5120x2880 the policy scales by 0.75, giving a 3840x2160 scene with 4 samples; at
            // 1920x1080 it keeps scale 1 and the pipeline's 2 samples.
            var game = new Game(RuntimePlatform.OSXPlayer, 5120, 2880);
            game.Run(Frame);
            Assert.Equal(0.75f, MM2RenderMac.CurrentScale);
            Assert.Equal(4, MM2RenderMac.CurrentSamples);
            Screen.width = 1920;
            Screen.height = 1080;
            game.Run(Frame);
            Assert.Equal(1f, MM2RenderMac.CurrentScale);
            Assert.Equal(2, MM2RenderMac.CurrentSamples);
            Screen.width = 5120;
            Screen.height = 2880;
            // With a second camera the scale still applies, yet the shared pipeline asset keeps
            // renderScale 1, so the scale is not written to the asset.
            game.Loop.Cameras.Add(new Camera());
            game.Run(Frame);
            Assert.Equal(0.75f, MM2RenderMac.CurrentScale);
            Assert.Equal(1f, ((UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline).renderScale);
        }

        // The policy reads its launch arguments once a process, so each runs the example anew.
        [Theory]
        [InlineData("--mm2-render-scale 0.5", "scale=fixed0.50;largeMsaa=4", "sceneScale=0.50 scene=2560x1440 msaa=4")]
        [InlineData("--mm2-render-budget 0", "scale=budget0;", "sceneScale=1.00 scene=5120x2880 msaa=2")]
        [InlineData("--mm2-render-msaa 2", "largeMsaa=2", "sceneScale=0.75 scene=3840x2160 msaa=2")]
        [InlineData("--mm2-render-reference-background", "background=reference73;", "sceneScale=0.75")]
        [InlineData("--mm2-render-reference", "reference73 mode=reference73", null)]
        public void LaunchArgumentsSetTheMacPolicy(string args, string mode, string output) {
            // Runs the built example for OSXPlayer at 5120x2880 with the case's arguments added,
            // so MM2LaunchArgs sees them on the command line.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            start.ArgumentList.Add("OSXPlayer");
            start.ArgumentList.Add("5120x2880");
            foreach (string arg in args.Split(' ')) start.ArgumentList.Add(arg);
            string printed;
            using (var process = Process.Start(start)) {
                // With stdin closed, the example's ReadLine returns null after its first frame and
                // the process exits; reading all output before WaitForExit keeps a full pipe from
                // blocking it.
                process.StandardInput.Close();
                printed = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            Assert.Contains(mode, printed);
            string line = printed.Split('\n').FirstOrDefault(l => l.StartsWith("MM2_RENDER_MAC output"));
            if (output == null) Assert.Null(line);
            else Assert.Contains(output, line);
        }

        [Fact]
        public void DuelClampsAndRefuses() {
            var duel = InDuel().Duel;
            // Aim clamps to 10 through 80 degrees and power to 10 through 100.
            duel.SetAim(90f, 120f);
            Assert.Equal(80f, duel.AimDegrees);
            Assert.Equal(100f, duel.Power);
            duel.SetAim(0f, 0f);
            Assert.Equal(10f, duel.AimDegrees);
            Assert.Equal(10f, duel.Power);
            duel.PointerAimHeld = true;
            Assert.False(duel.Fire());
            duel.PointerAimHeld = false;
            Assert.True(duel.Fire());
            // In flight nothing the active unit does counts.
            float x = duel.Position;
            duel.SetAim(45f, 50f);
            duel.MoveActive(3f);
            Assert.Equal(10f, duel.AimDegrees);
            Assert.Equal(x, duel.Position);
            Assert.False(duel.Fire());
        }

        [Fact]
        public void ScaleNeverUpscalesAndClampsAtTheMinimum() {
            long budget = MM2RenderMac.SceneBudgetPixels;
            // ScaleFor gives 1 when the output fits the budget, when a size is not positive and
            // when the budget is 0, as with --mm2-render-budget 0; a huge output over the real
            // budget stops at MinScale.
            Assert.Equal(1f, MM2RenderMac.ScaleFor(1280, 720, budget));
            Assert.Equal(1f, MM2RenderMac.ScaleFor(0, -5, 1));
            Assert.Equal(1f, MM2RenderMac.ScaleFor(20000, 20000, 0));
            Assert.Equal(MM2RenderMac.MinScale, MM2RenderMac.ScaleFor(20000, 20000, budget));
        }
    }
}
