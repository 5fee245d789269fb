/*
 * Checks that the mod turns extraction into a button-confirmed step. Each test loads the mod
 * through ModHost, optionally with one config line (null keeps the defaults), and builds a level.
 * It then drives frames or presses and reads private ExtractionPoint fields by name. Some tests
 * flip SemiFunc static flags (halloweenEvent, multiplayer, masterClient) after loading the level,
 * so those flags act only on what happens after they are set.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;
using State = ExtractionPoint.State;

namespace ExtractionButtonMod.Tests
{
    public class ConfirmationTests
    {
        /// <summary>
        /// Under default settings a normal level keeps the pedestal without becoming a shop, and a
        /// shop level shows it and stays a shop; with the mod disabled, or with only the machine
        /// button in use, the game's own setup hides the pedestal on a normal level.
        /// </summary>
        [Theory]
        [InlineData(null, false, true, false)]
        [InlineData(null, true, true, true)]
        [InlineData("Enabled = false", false, false, false)]
        [InlineData("ButtonMode = ExtractionPointButton", false, false, false)]
        public void Setup_KeepsPedestalOnNormalLevels_ElseRunsTheGamesSetup(string? config, bool shop, bool pedestalShown, bool isShop)
        {
            using ModHost host = ModHost.Loaded(config);

            ExtractionLevel level = host.Level(shop);

            Assert.Equal(pedestalShown, level.PedestalShown);
            Assert.Equal(isShop, level.Point.Get<bool>("isShop"));
        }

        /// <summary>
        /// A met goal (5000 of 5000) held for 600 frames stays Active under the mod, while with the
        /// mod disabled the game's haul check reaches Success on its own.
        /// </summary>
        [Theory]
        [InlineData(null, State.Active)]
        [InlineData("Enabled = false", State.Success)]
        public void HaulAtGoal_DoesNotExtractByItself(string? config, State expected)
        {
            using ModHost host = ModHost.Loaded(config);
            ExtractionLevel level = host.ActiveLevel(5000, 5000);

            level.Frames(600);

            Assert.Equal(expected, level.Point.CurrentState);
        }

        [Fact]
        public void TruckAutoActivation_StartsOnlyAnIdlePoint()
        {
            using ModHost host = ModHost.Loaded();
            ExtractionLevel level = host.ActiveLevel(0, 5000);
            Assert.Equal(State.Active, level.Point.CurrentState);

            // A press with a haul of 0 against 5000 is rejected, which leaves the point Complete;
            // the auto-activation call after it must then leave that non-Idle point alone.
            level.Press(pedestal: false);
            level.Point.ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck();
            Assert.Equal(State.Complete, level.Point.CurrentState);
        }

        /// <summary>
        /// Ten frames after activation the tube is still coming down and the button is off. The
        /// button is then pushed in to z -0.7 by hand, so the later checks show whether the mod
        /// brought it back up to -0.6 together with light, grab object and material, which happens
        /// only in modes that use the machine button.
        /// </summary>
        [Theory]
        [InlineData("ButtonMode = Both", true)]
        [InlineData("ButtonMode = ExtractionPointButton", true)]
        [InlineData("ButtonMode = ShopPedestalButton", false)]
        public void MachineButton_IsRearmedOnceTheTubeIsDown(string? config, bool armed)
        {
            using ModHost host = ModHost.Loaded(config);
            ExtractionLevel level = host.Level();
            ExtractionPoint point = level.Point;
            point.ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck();
            level.Frames(10);
            Assert.False(point.Get<bool>("buttonActive"));
            point.button.transform.localPosition = new Vector3(0f, 1f, -0.7f);

            level.Frames(30);

            Assert.Equal(armed, point.Get<bool>("buttonActive"));
            Assert.Equal(armed, point.buttonLight.enabled);
            Assert.Equal(armed, point.buttonGrabObject.enabled);
            Assert.Equal(armed ? "Button" : "Button Off", point.button.material.name);
            Assert.Equal(armed ? -0.6f : -0.7f, point.button.transform.localPosition.z, 4);
        }

        /// <summary>
        /// A one-second deny cooldown set after the first frame must still block rearming at frame
        /// 41 and must have run out by frame 71.
        /// </summary>
        [Fact]
        public void MachineButton_WaitsForTheDenyCooldown()
        {
            using ModHost host = ModHost.Loaded();
            ExtractionLevel level = host.Level();
            level.Point.ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck();
            level.Frames(1);
            level.Point.Set("buttonDenyCooldown", 1f);

            level.Frames(40);
            Assert.False(level.Point.Get<bool>("buttonActive"));

            level.Frames(30);
            Assert.True(level.Point.Get<bool>("buttonActive"));
        }

        /// <summary>
        /// Both buttons give the same result: a haul at or above the goal ends in Success, and one
        /// dollar short ends in Complete, each with its own log line.
        /// </summary>
        [Theory]
        [InlineData(false, 5000, State.Success, "Extraction confirmed via button! Haul: $5000 / $5000.")]
        [InlineData(false, 4999, State.Complete, "Extraction rejected (insufficient haul): $4999 / $5000.")]
        [InlineData(true, 5000, State.Success, "Extraction confirmed via button! Haul: $5000 / $5000.")]
        [InlineData(true, 4999, State.Complete, "Extraction rejected (insufficient haul): $4999 / $5000.")]
        public void Press_WithTheTubeDown_ConfirmsOrRejectsByHaul(bool pedestal, int haul, State expected, string log)
        {
            using ModHost host = ModHost.Loaded();
            ExtractionLevel level = host.ActiveLevel(haul, 5000);

            level.Press(pedestal);

            Assert.Equal(expected, level.Point.CurrentState);
            Assert.Contains(log, host.Log);
        }

        /// <summary>
        /// Five frames after activation the tube is still descending, so even a winning haul is not
        /// confirmed by an early press.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Press_WhileTheTubeComesDown_LeavesThePointActive(bool pedestal)
        {
            using ModHost host = ModHost.Loaded();
            ExtractionLevel level = host.Level();
            level.Point.haulItems.Add(5000);
            level.Point.haulGoal = 5000;
            level.Point.ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck();
            level.Frames(5);

            level.Press(pedestal);

            Assert.Equal(State.Active, level.Point.CurrentState);
        }

        /// <summary>
        /// The three rows are an Idle point, a locked Active point, and an Active point in
        /// pedestal-only mode. In each the mod does not act, so the only change is the game
        /// starting the Idle point.
        /// </summary>
        [Theory]
        [InlineData(null, false, false)]
        [InlineData(null, true, true)]
        [InlineData("ButtonMode = ShopPedestalButton", true, false)]
        public void MachineButton_LeavesIdleLockedOrUnusedButtonsToTheGame(string? config, bool active, bool locked)
        {
            using ModHost host = ModHost.Loaded(config);
            ExtractionLevel level = active ? host.ActiveLevel(5000, 5000) : host.Level();
            level.Point.isLocked = locked;

            level.Press(pedestal: false);

            // The game's click starts an Idle point and leaves an Active one as it is.
            Assert.Equal(State.Active, level.Point.CurrentState);
        }

        [Fact]
        public void Press_DisarmsAndSinksTheMachineButton_SquashesThePedestal_AndPlaysTheSound()
        {
            using ModHost host = ModHost.Loaded();
            ExtractionLevel level = host.ActiveLevel(5000, 5000);
            ExtractionPoint point = level.Point;

            // A pedestal press at once disarms the machine button, squashes the pedestal to a y
            // scale of 0.1 and plays the button sound twice.
            level.Press(pedestal: true);
            Assert.False(point.Get<bool>("buttonActive"));
            Assert.Equal(0.1f, point.shopButton.localScale.y);
            Assert.Equal(2, point.soundButton.playedAt.Count);

            // The machine button then sinks past z -0.65 within four frames and, by frame 64, is
            // back at -0.6 with the pedestal at full height.
            level.Frames(4);
            Assert.True(point.button.transform.localPosition.z < -0.65f);

            level.Frames(60);
            Assert.Equal(-0.6f, point.button.transform.localPosition.z, 4);
            Assert.Equal(1f, point.shopButton.localScale.y);
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void Completion_HidesThePedestalOnlyOnShopLevels(bool shop, bool pedestalShown)
        {
            using ModHost host = ModHost.Loaded();
            ExtractionLevel level = host.ActiveLevel(0, 5000, shop);
            Transform station = level.Point.shopStation;

            // Calls the private StateSet directly to reach Complete without a press, then gives
            // one frame for the completion handling.
            Traverse.Create(level.Point).Method("StateSet", State.Complete).GetValue();
            level.Frames(1);

            // The station Transform is hidden, not replaced, so the same reference must remain.
            Assert.Same(station, level.Point.shopStation);
            Assert.Equal(pedestalShown, level.PedestalShown);
        }

        /// <summary>
        /// With the Halloween event on, a tower still waiting turns an otherwise successful press
        /// into Complete.
        /// </summary>
        [Theory]
        [InlineData(true, State.Complete)]
        [InlineData(false, State.Success)]
        public void Press_AtHalloween_CompletesWhileTheTowerWaits(bool waiting, State expected)
        {
            using ModHost host = ModHost.Loaded();
            ExtractionLevel level = host.ActiveLevel(5000, 5000);
            SemiFunc.halloweenEvent = true;
            level.HalloweenTower.waiting = waiting;

            level.Press(pedestal: false);

            Assert.Equal(expected, level.Point.CurrentState);
        }

        /// <summary>
        /// Another player holds the pedestal's grab object before the press. Single-player and the
        /// master client release every holder and clear that player's static grab, while a plain
        /// client in multiplayer leaves both grabs (count 2) as they are.
        /// </summary>
        [Theory]
        [InlineData(false, false, true)]
        [InlineData(true, true, true)]
        [InlineData(true, false, false)]
        public void Press_MakesTheHoldersLetGo_AsTheClientMay(bool multiplayer, bool masterClient, bool released)
        {
            using ModHost host = ModHost.Loaded();
            ExtractionLevel level = host.ActiveLevel(5000, 5000);
            SemiFunc.multiplayer = multiplayer;
            SemiFunc.masterClient = masterClient;
            PhysGrabber other = level.AddPlayer(new Vector3(1f, 0f, -3f));
            level.Hold(other, level.PedestalGrabObject);

            level.Press(pedestal: true);

            Assert.Equal(released ? 0 : 2, level.PedestalGrabObject.playerGrabbing.Count);
            Assert.Equal(released, other.grabbedStaticObject == null);
        }
    }
}
