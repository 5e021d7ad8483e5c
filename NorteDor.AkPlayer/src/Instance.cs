namespace NorteDor.AkPlayer
{
    // One decoding instance: a sound leaf or a (random) container instance
    public sealed class Instance
    {
        public uint NodeId;
        public Instance Parent;
        public Playing Owner;
        public GameObj Go;
        public bool Stopped;
        public bool Under(uint id)
        {
            for (Instance n = this; n != null; n = n.Parent) if (n.NodeId == id) return true;
            return false;
        }
    }
}
