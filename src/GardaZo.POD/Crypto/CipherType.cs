namespace GardaZo.POD.Crypto
{
    /// <summary>
    /// The ciphers that Password can key.
    /// </summary>
    public enum CipherType
    {
        /// <summary>AES with a 256 bit key.</summary>
        AES256,
    }
}
