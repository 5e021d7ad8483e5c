/*
 * Plain data record holding ids, flags, a cookie, a live-instance count and an end flag.
 */
namespace NorteDor.AkPlayer
{
    public sealed class Playing
    {
        public uint Id, EventId;
        public ulong Go;
        public uint Flags;
        public int Cookie;
        public int Active;          // number of live SFX instances
        public bool Ended;
    }
}
