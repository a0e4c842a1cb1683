/*
 * Drives a running TestGame through console commands and host steps to check three game
 * behaviours: how far the scrap eater reaches, how a climb is handed from one ladder to the next
 * ladder in line, and how a custom item whose object has no child is handled. Each fact builds its
 * scene from plain GameObjects with the helpers here. It then lets the host step frames and reads
 * component state and positions. The custom-item fact hooks a first-chance exception counter for
 * the length of the fact and unhooks it in finally.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using UnityEngine;
using Xunit;

namespace CustomStructures.Tests
{
    public class PatchTests
    {
        private static Item Scrap(Vector2 position)
        {
            var scrap = new GameObject("scrap");
            scrap.transform.position = position;
            var item = scrap.AddComponent<Item>();
            item.id = "scrap";
            return item;
        }

        /// <summary>
        /// A ladder that goes straight up, with its top at the same x as its foot; the other
        /// overload takes a separate top x, so a leaning ladder can be built.
        /// </summary>
        private static Climbable Ladder(float x, float bottom, float top) => Ladder(x, bottom, x, top);

        private static Climbable Ladder(float x, float bottom, float topX, float top)
        {
            var ladder = new GameObject("ladder").AddComponent<Climbable>();
            ladder.points = new List<Vector2> { new Vector2(x, bottom), new Vector2(topX, top) };
            // Runs after the points are assigned, because they can only be set once AddComponent
            // has created the component.
            ladder.CalculateTotalLength();
            return ladder;
        }

        /// <summary>
        /// Compares in 2D within 0.01 units, so the transform's z is ignored and small float drift
        /// after hundreds of steps still passes.
        /// </summary>
        private static void AssertAt(Vector2 expected, Body body) =>
            Assert.True(Vector2.Distance(expected, body.transform.position) < 0.01f, $"The player is at {(Vector2)body.transform.position}, not {expected}.");

        [Fact]
        public void J28_TheScrapEaterEatsScrapUpToSixUnitsAway()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.Host.Start();
            game.Run("startrun 1");
            game.Host.Step(5);
            game.Run("tp 3 0");

            // The eater stands under the mouse at the middle of the screen.
            Vector2 at = Camera.main.transform.position;
            var eater = new GameObject("scrapeater");
            eater.transform.position = at;
            eater.AddComponent<BoxCollider2D>();
            eater.AddComponent<UsableObject>();
            var script = eater.AddComponent<ScrapEaterScript>();
            // The near scrap lies 4 units above the eater and the far one 7 below, on either side
            // of the six-unit reach named by the fact.
            var near = Scrap(at + new Vector2(0f, 4f));
            var far = Scrap(at + new Vector2(0f, -7f));

            game.Run("mouse 960 540");
            game.Run("key E");
            game.Host.Step();

            Assert.Equal(1, script.scrapEaten);
            // Unity's overloaded == makes a destroyed object compare equal to null, so this holds
            // once the eaten scrap has been destroyed.
            Assert.True(near == null);
            Assert.False(far == null);
        }

        [Fact]
        public void J29_ClimbingPastTheTopOfALadderCarriesOnOntoTheLadderAbove()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.Host.Start();
            game.Run("startrun 1");
            game.Host.Step(5);
            var lower = Ladder(200f, 0f, 4f);
            // The upper ladder starts 0.3 above the lower one's top, and the climb crosses that
            // gap; after 200 steps the player has climbed both and stands at the upper top (200,
            // 8).
            var upper = Ladder(200f, 4.3f, 8f);
            game.Run("tp 200 0.5");

            Assert.Contains("Climbing up from (200.00, 0.50).", game.Run("climb up"));
            game.Host.Step(200);

            var body = PlayerCamera.main.body;
            Assert.Same(upper, body.currentClimbable);
            AssertAt(new Vector2(200f, 8f), body);
        }

        [Fact]
        public void J29_TheHandoffTakesTheNearestLadderInLineEitherWayAndNoOtherOne()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.Host.Start();
            game.Run("startrun 1");
            game.Host.Step(5);
            var bottom = Ladder(200f, 0f, 4f);
            Ladder(200.5f, 4.1f, 8f);              // 0.5 to the side
            Ladder(200f, 3.9f, 7.9f);              // overlaps by 0.1
            Ladder(200.1f, 4.7f, 8.7f);            // a gap of 0.7
            var middle = Ladder(200.3f, 4.6f, 8.6f); // a gap of 0.6 and 0.3 to the side: the one taken
            Ladder(200.3f, 9.4f, 12f);             // a gap of 0.8 above the middle one
            Ladder(300f, 0f, 300.5f, 4f);           // leans 0.5: never handed over from or to
            Ladder(300.5f, 4.2f, 8f);
            var body = PlayerCamera.main.body;

            game.Run("tp 200 0.5");
            game.Run("climb up");
            game.Host.Step(240);
            // From the bottom ladder's top at 4, the ladder taken is the one 0.6 above and 0.3
            // aside, while 0.7 above, 0.5 aside and a 0.1 overlap are all refused; the next ladder
            // is 0.8 above its top at 8.6, so the climb stops there.
            Assert.Same(middle, body.currentClimbable);
            AssertAt(new Vector2(200.3f, 8.6f), body);

            // From the middle ladder's foot at 4.6, going down hands back to the bottom ladder,
            // whose top lies 0.6 below and 0.3 aside, and the climb ends at its foot (200, 0).
            game.Run("climb down");
            game.Host.Step(240);
            Assert.Same(bottom, body.currentClimbable);
            AssertAt(new Vector2(200f, 0f), body);

            // The ladder above starts 0.2 over the leaning ladder's top and in line with it at x
            // 300.5, yet the climb stops at (300.5, 4) on the leaning ladder.
            game.Run("tp 300 0.5");
            game.Run("climb up");
            game.Host.Step(120);
            AssertAt(new Vector2(300.5f, 4f), body);
        }

        [Fact]
        public void J30_AChildlessCustomItemThrowsOnceAndIsThenSkipped()
        {
            if (Isolated.Run()) return;
            using var game = new TestGame();
            game.Host.Start();

            int throws = 0;
            // Counts every first-chance exception that carries the child-out-of-bounds message,
            // whether caught or not, so an exception thrown and swallowed inside the behaviour is
            // still seen.
            EventHandler<FirstChanceExceptionEventArgs> count = (_, e) =>
            {
                if (e.Exception.Message.Contains("Transform child out of bounds")) throws++;
            };
            AppDomain.CurrentDomain.FirstChanceException += count;
            try
            {
                var malformed = new GameObject("oddthing");
                malformed.AddComponent<Item>().id = "oddthing";
                malformed.AddComponent<CustomItemBehaviour>();
                // Ten frames pass with no child and the count stays at one, so the behaviour fails
                // on its first frame and is not run on the later ones.
                game.Host.Step(10);
                Assert.Equal(1, throws);

                // The same id in other letters is skipped from its first frame; one with its visual runs.
                var twin = new GameObject("ODDTHING");
                twin.AddComponent<Item>().id = "ODDTHING";
                twin.AddComponent<CustomItemBehaviour>();
                var whole = new GameObject("oddthing");
                whole.AddComponent<Item>().id = "oddthing";
                var visual = new GameObject("visual");
                visual.transform.SetParent(whole.transform, false);
                // The child starts at (1, 1), so the reset to a zero local position can be seen
                // after the frames.
                visual.transform.localPosition = new Vector3(1f, 1f);
                whole.AddComponent<CustomItemBehaviour>();
                game.Host.Step(10);
                Assert.Equal(1, throws);
                Assert.Equal(Vector3.zero, visual.transform.localPosition);
            }
            finally
            {
                // Removed in finally so that the handler, which captures this fact's counter,
                // stops counting once the fact ends, even when an assertion has failed.
                AppDomain.CurrentDomain.FirstChanceException -= count;
            }
            // The thrown exception also never reaches the game's output.
            Assert.DoesNotContain("Transform child out of bounds", game.Output);
        }
    }
}
