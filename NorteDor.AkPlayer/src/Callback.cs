/*
 * One queued notification that Native fills when posting, loading or unloading and reads back
 * through its callback accessors.
 */
using System;

namespace NorteDor.AkPlayer
{
    public struct Callback
    {
        public uint Type;
        public uint PlayingId;
        public uint EventId;
        public ulong Go;
        public int Cookie;
        public uint BankId;
        public int Result;
    }
}
