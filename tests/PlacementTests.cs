/*
 * Checks where the confirmation pedestal is placed on a level. The level is built with obstacles
 * added in a callback that runs before generation. Candidate spots in the point's local space are
 * tried in a fixed order and the first free one is used. When none is free, the spot with the
 * lowest penalty wins and the choice is logged. Placement runs after generation and once more on
 * activation, never every frame.
 */
using UnityEngine;
using Xunit;

namespace ExtractionButtonMod.Tests
{
    public class PlacementTests
    {
        /// <summary>
        /// Three of the candidate spots in their search order; the penalty test also blocks the
        /// mirrored front corner (-1.075, 2.35) and the spots at (±0.9, 2.72).
        /// </summary>
        private static readonly Vector3 OriginalSide = new Vector3(1.25f, 0f, 0.5f);
        private static readonly Vector3 OppositeSide = new Vector3(-1.25f, 0f, 0.5f);
        private static readonly Vector3 FrontCorner = new Vector3(1.075f, 0f, 2.35f);

        [Fact]
        public void Pedestal_BlockedByACrate_MovesAfterLevelGeneration_AndLogsIt()
        {
            using ModHost host = ModHost.Loaded();

            // A crate on the first spot moves the pedestal to the opposite side, which is free and
            // so has a penalty of 0.0.
            ExtractionLevel level = host.Level(beforeGeneration: l => l.AddCrate(OriginalSide));

            AssertAt(OppositeSide, level.Point.shopStation.position);
            Assert.Contains("Pedestal de confirmación reposicionado en 'Extraction Point' -> [Lado opuesto] (penalización: 0.0)", host.Log);
        }

        /// <summary>
        /// Nothing here counts as blocking: a player, a collider carrying PlayerController, a
        /// trigger collider, and low flat floor pieces. The first spot is therefore kept and no
        /// move is logged.
        /// </summary>
        [Fact]
        public void Pedestal_StaysOnAFreeFirstSpot_WhateverIgnoredThingsStandThere()
        {
            using ModHost host = ModHost.Loaded();

            ExtractionLevel level = host.Level(beforeGeneration: l =>
            {
                l.AddPlayer(OriginalSide);
                l.AddCrate(OriginalSide).AddComponent<PlayerController>();
                l.AddCrate(OriginalSide).GetComponent<BoxCollider>().isTrigger = true;

                // Low flat floor pieces: a mesh tile under the floor line, and a tilted plank whose
                // nearest part is under it.
                GameObject tile = l.AddCrate(OriginalSide);
                Object.Destroy(tile.GetComponent<BoxCollider>());
                MeshCollider mesh = tile.AddComponent<MeshCollider>();
                mesh.center = new Vector3(0f, 0.1f, 0f);
                mesh.size = new Vector3(1f, 0.2f, 1f);
                // The plank is only 0.05 thick and is tilted 8 degrees about z, so one end rises
                // above 0.15 while its nearest part stays low.
                BoxCollider plank = l.AddCrate(OriginalSide + new Vector3(0f, 0.15f, 0f)).GetComponent<BoxCollider>();
                plank.center = Vector3.zero;
                plank.size = new Vector3(2f, 0.05f, 0.3f);
                plank.transform.rotation = Quaternion.Euler(0f, 0f, 8f);
            });

            AssertAt(OriginalSide, level.Point.shopStation.position);
            Assert.DoesNotContain("reposicionado", host.Log);
        }

        /// <summary>
        /// With both side spots taken, the third candidate in order is chosen.
        /// </summary>
        [Fact]
        public void Pedestal_TakesTheFirstFreeSpotInOrder()
        {
            using ModHost host = ModHost.Loaded();

            ExtractionLevel level = host.Level(beforeGeneration: l =>
            {
                l.AddCrate(OriginalSide);
                l.AddCrate(OppositeSide);
            });

            AssertAt(FrontCorner, level.Point.shopStation.position);
            Assert.Contains("[Esquina frontal (lado original)]", host.Log);
        }

        /// <summary>
        /// Every candidate but the opposite side has a post on it. The opposite side has one post
        /// 0.45 away, inside its clearance but off the spot, which costs a penalty of 15.0 and
        /// still scores lowest.
        /// </summary>
        [Fact]
        public void Pedestal_WithEverySpotBlocked_TakesTheLowestPenalty()
        {
            using ModHost host = ModHost.Loaded();

            ExtractionLevel level = host.Level(beforeGeneration: l =>
            {
                foreach (float[] spot in new[] { new[] { 1.25f, 0.5f }, new[] { 1.075f, 2.35f }, new[] { -1.075f, 2.35f }, new[] { 0.9f, 2.72f }, new[] { -0.9f, 2.72f } })
                {
                    AddPost(l, new Vector3(spot[0], 0f, spot[1]));
                }

                // Beside the opposite side: inside its clearance only.
                AddPost(l, new Vector3(-1.7f, 0f, 0.5f));
            });

            AssertAt(OppositeSide, level.Point.shopStation.position);
            Assert.Contains("[Lado opuesto] (penalización: 15.0)", host.Log);
        }

        [Fact]
        public void Pedestal_IsPlacedAgainOnceOnActivation_NotEveryFrame()
        {
            using ModHost host = ModHost.Loaded();
            GameObject crate = null;
            ExtractionLevel level = host.Level(beforeGeneration: l => crate = l.AddCrate(OriginalSide));
            // Moving the crate after generation does not move the pedestal on its own. Ten frames
            // later it is still on the opposite side, and only activation places it again, now
            // back on the freed first spot.
            crate.transform.position = OppositeSide;

            level.Frames(10);
            AssertAt(OppositeSide, level.Point.shopStation.position);

            level.Point.ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck();
            level.Frames(1);
            AssertAt(OriginalSide, level.Point.shopStation.position);

            // Blocking the first spot after activation changes nothing, because placement does not
            // repeat.
            crate.transform.position = OriginalSide;
            level.Frames(10);
            AssertAt(OriginalSide, level.Point.shopStation.position);
        }

        /// <summary>
        /// A thin post 1.2 high standing on the floor: its center at 0.6 puts its base at y 0.
        /// </summary>
        private static void AddPost(ExtractionLevel level, Vector3 position)
        {
            BoxCollider post = level.AddCrate(position).GetComponent<BoxCollider>();
            post.center = new Vector3(0f, 0.6f, 0f);
            post.size = new Vector3(0.2f, 1.2f, 0.2f);
        }

        /// <summary>
        /// Positions count as equal within one millimetre, allowing for float rounding.
        /// </summary>
        private static void AssertAt(Vector3 expected, Vector3 actual)
        {
            Assert.True((expected - actual).magnitude < 0.001f, $"expected {expected}, was {actual}");
        }
    }
}
