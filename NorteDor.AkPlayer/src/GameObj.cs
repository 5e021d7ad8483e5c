/*
 * Plain state holder with no behaviour: an id, coordinate fields and four uint-keyed maps.
 */
using System.Collections.Generic;

namespace NorteDor.AkPlayer
{
    // Per-object game state: position, orientation, switches and RTPC values
    public sealed class GameObj
    {
        public ulong Id;
        /// <summary>
        /// FZ and TY start at 1, so FX..FZ default to (0,0,1) and TX..TZ to (0,1,0).
        /// </summary>
        public float X, Y, Z, FX, FY, FZ = 1, TX, TY = 1, TZ;
        public readonly Dictionary<uint, uint> Switches = new Dictionary<uint, uint>(); // group -> state
        public readonly Dictionary<uint, float> Rtpcs = new Dictionary<uint, float>();
        public readonly Dictionary<uint, int> SeqPos = new Dictionary<uint, int>();
        public readonly Dictionary<uint, List<int>> Recent = new Dictionary<uint, List<int>>();
    }
}
