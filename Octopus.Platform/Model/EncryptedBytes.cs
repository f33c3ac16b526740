namespace Octopus.Platform.Model
{
    /// <summary>
    /// Ciphertext with the initialization vector it was encrypted with.
    /// </summary>
    public class EncryptedBytes
    {
        public EncryptedBytes(byte[] ciphertext, byte[] salt)
        {
            Ciphertext = ciphertext;
            Salt = salt;
        }

        public byte[] Ciphertext { get; private set; }
        public byte[] Salt { get; private set; }
    }
}
