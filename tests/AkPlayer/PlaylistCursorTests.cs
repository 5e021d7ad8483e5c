/*
 * PlaylistCursor order for each playlist type, with loops on segments, groups and the root.
 */
using System;
using System.Linq;
using NorteDor.AkPlayer;
using Xunit;

namespace NorteDor.Tests
{
    public class PlaylistCursorTests
    {
        /// <summary>
        /// A segment leaf that plays once per entry with weight 1 unless given otherwise.
        /// </summary>
        static PlaylistItem S(uint id, short loop = 1, uint weight = 1) =>
            new PlaylistItem { SegmentId = id, Loop = loop, Weight = weight };

        static PlaylistItem G(uint type, short loop, params PlaylistItem[] kids)
        {
            var g = new PlaylistItem { RsType = type, Loop = loop };
            g.Children.AddRange(kids);
            return g;
        }

        /// <summary>
        /// The seeded Random makes random orders repeat, and Next returns 0 once the playlist has
        /// ended.
        /// </summary>
        static uint[] Run(PlaylistItem root, int n, int seed = 1)
        {
            var c = new PlaylistCursor(root, new Random(seed));
            return Enumerable.Range(0, n).Select(_ => c.Next()).ToArray();
        }

        [Fact]
        public void SequencesPlayInOrderAndStepAdvancesOnePerPass()
        {
            // The step group makes 3 passes per entry and carries on where it left off.
            var root = G(0, 2, G(1, 3, S(1), S(2)), S(3, 2));
            // On root pass one, the step group plays one child per pass for 3 passes (1, 2, 1),
            // then segment 3 plays twice. Pass two resumes the step group at 2 (2, 1, 2), then
            // plays 3, 3. After the root's two passes only 0 remains.
            Assert.Equal(new uint[] { 1, 2, 1, 3, 3, 2, 1, 2, 3, 3, 0, 0 }, Run(root, 12));
        }

        [Fact]
        public void ShufflePlaysEachChildOncePerPass()
        {
            var root = G(2, 3, S(1), S(2), S(3), S(4));
            root.Shuffle = 1;
            for (int seed = 0; seed < 20; seed++)
            {
                // 13 draws: three passes of the four children, then 0.
                var ids = Run(root, 13, seed);
                for (int p = 0; p < 3; p++)
                    Assert.Equal(new uint[] { 1, 2, 3, 4 }, ids.Skip(p * 4).Take(4).OrderBy(x => x));
                Assert.Equal(0u, ids[12]);
            }
        }

        [Fact]
        public void StepRandomWeighsAvoidsRepeatsAndLoopZeroNeverEnds()
        {
            // Loop 0 repeats forever. Segment 1 has weight 0 so it never plays, and avoiding
            // repeats leaves 2 and 3 alternating.
            var root = G(3, 0, S(1, 1, 0), S(2), S(3));
            root.UseWeight = 1;
            root.AvoidRepeat = 1;
            var ids = Run(root, 200);
            Assert.DoesNotContain(0u, ids);
            Assert.DoesNotContain(1u, ids);
            for (int i = 1; i < ids.Length; i++) Assert.NotEqual(ids[i - 1], ids[i]);
        }
    }
}
