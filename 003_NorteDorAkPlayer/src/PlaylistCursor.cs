#nullable disable
using System;

namespace NorteDor.AkPlayer
{
    public sealed class PlaylistCursor
    {
        public PlaylistCursor(PlaylistItem root, Random rnd) { throw new NotImplementedException(); }
        public uint Next() { throw new NotImplementedException(); }
    }
}
