/*
 * Walks a music playlist tree one segment at a time. A leaf plays its segment once per pass; a
 * group plays its children per pass by RsType: 0 all in order, 1 the next in order, 2 all in a
 * random order, 3 one at random. Loop counts the passes an item makes, 0 for ever. Step positions
 * and recent random picks last for the cursor's life, so re-entering a group carries on from them.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace NorteDor.AkPlayer
{
    public sealed class PlaylistCursor
    {
        private sealed class Item
        {
            public PlaylistItem It;
            public Item[] Kids;
            /// <summary>
            /// Passes made since the item was entered, picks left in the current pass, the next
            /// child of a step sequence, and the child now playing.
            /// </summary>
            public int Passes, Left, Step;
            public Item Cur;
            public readonly List<int> Recent = new List<int>();
        }

        private readonly Item root;
        private readonly Random rnd;

        public PlaylistCursor(PlaylistItem root, Random rnd)
        {
            this.root = Wrap(root);
            this.rnd = rnd;
        }

        private static Item Wrap(PlaylistItem it)
        {
            var kids = new Item[it.Children.Count];
            for (int i = 0; i < kids.Length; i++) kids[i] = Wrap(it.Children[i]);
            return new Item { It = it, Kids = kids };
        }

        // 0 once the root's passes are done; the root is never re-entered, so it stays 0.
        public uint Next() { return Next(root); }

        // The next segment of n, or 0 when n has made its passes.
        private uint Next(Item n)
        {
            bool fresh = false;
            while (true)
            {
                if (n.Cur != null)
                {
                    uint id = Next(n.Cur);
                    if (id != 0) return id;
                    n.Cur = null;
                }
                if (n.Left == 0)
                {
                    // A pass begun in this call that played nothing ends the item, so an empty
                    // group looping for ever can't spin.
                    if (fresh || n.It.Loop != 0 && n.Passes >= n.It.Loop) return 0;
                    fresh = true;
                    n.Passes++;
                    if (n.Kids.Length == 0) return n.It.SegmentId;
                    n.Left = n.It.RsType == 0 || n.It.RsType == 2 ? n.Kids.Length : 1;
                }
                n.Cur = n.Kids[Pick(n)];
                n.Left--;
                n.Cur.Passes = 0;
            }
        }

        private int Pick(Item n)
        {
            int count = n.Kids.Length;
            if (n.It.RsType == 0) return count - n.Left;
            if (n.It.RsType == 1) { int s = n.Step; n.Step = (s + 1) % count; return s; }
            // Random: a weighted pick among the children not in Recent. Shuffle keeps every pick
            // until all children have played; otherwise the last AvoidRepeat stay out, capped at
            // count - 1 so one child always remains.
            var recent = n.Recent;
            if (n.It.Shuffle != 0 && recent.Count >= count) recent.Clear();
            double total = 0;
            for (int i = 0; i < count; i++) if (!recent.Contains(i)) total += Weight(n, i);
            double pick = rnd.NextDouble() * total;
            int chosen = 0;
            for (int i = 0; i < count; i++)
            {
                if (recent.Contains(i)) continue;
                chosen = i;
                if ((pick -= Weight(n, i)) < 0) break;
            }
            recent.Add(chosen);
            int keep = n.It.Shuffle != 0 ? count : Math.Min(n.It.AvoidRepeat, count - 1);
            while (recent.Count > keep) recent.RemoveAt(0);
            return chosen;
        }

        private static double Weight(Item n, int i) { return n.It.UseWeight != 0 ? n.Kids[i].It.Weight : 1; }
    }
}
