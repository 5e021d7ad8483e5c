/*
 * Holds one curve point: an X,Y pair of floats and an Interp code stored as a uint.
 */
namespace NorteDor.AkPlayer
{
    public struct CurvePoint
    {
        public float X;
        public float Y;
        public uint Interp;
    }
}
