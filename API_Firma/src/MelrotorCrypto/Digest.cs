namespace Org.Melrotor.MelrotorSign.MelrotorCrypto
{
    /// <summary>
    /// A hash and the algorithm that made it.
    /// </summary>
    public class Digest
    {
        public readonly DigestAlgorithm Algorithm;
        private readonly byte[] hash;

        public Digest(DigestAlgorithm algorithm, byte[] hash)
        {
            Algorithm = algorithm;
            this.hash = hash;
        }

        public byte[] getHash()
        {
            return hash;
        }
    }
}
