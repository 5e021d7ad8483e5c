/*
 * Groups a 3D flag with the float fields VolDb, Lpf and Pan.
 */
using UnityEngine;

namespace NorteDor.AkPlayer
{
    public struct Spatial
    {
        public bool Is3D;
        public float VolDb;
        public float Lpf;
        public float Pan;
    }
}
