#nullable disable
using System;

namespace NorteDor.AkPlayer
{
    public static class HircParser
    {
        public static object Parse(HircObject o) { throw new NotImplementedException(); }
    }
}
