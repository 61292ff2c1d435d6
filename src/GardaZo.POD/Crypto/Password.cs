using System;
using System.Text;
using System.Security.Cryptography;
using GardaZo.POD.Logging;

namespace GardaZo.POD.Crypto
{
    /// <summary>
    /// Encapsulates Password class with methods for creating and using passwords.
    /// </summary>
    public sealed class Password
    {
        /// <summary>
        /// Generates a key for using with the specified encryption type.
        /// </summary>
        /// <param name="password">The password used to seed the key.</param>
        /// <param name="salt">The salt used to create the password</param>
        /// <param name="keyLength">Length of the key.</param>
        /// <param name="iterations">Number of iterations to generate the key.</param>
        /// <returns>Byte array containing the key.</returns>
        public static ByteArray GenerateKey(string password, ByteArray salt, int keyLength, int iterations)
        {
            // A null salt becomes 8 zero bytes, so the same password always yields the same key.
            // Rfc2898DeriveBytes rejects salts shorter than 8 bytes.
            if (salt == null)
                salt = new ByteArray(8, 0);
            // This is PBKDF2 with HMAC-SHA1. iterations must be positive, or the constructor
            // throws ArgumentOutOfRangeException.
            using (Rfc2898DeriveBytes m = new Rfc2898DeriveBytes(password, salt.Bytes, iterations))
            {
                // keyLength bytes are taken from the derived stream. For example, 32 gives a
                // 256-bit key.
                return new ByteArray(m.GetBytes(keyLength));
            }
        }

        /// <summary>
        /// Generates an encryption algorithm of the specified type keyed from the password.
        /// </summary>
        /// <param name="password">The password used to seed the algorithm.</param>
        /// <param name="type">Type of cipher to use.</param>
        /// <returns>The keyed symmetric algorithm.</returns>
        public static SymmetricAlgorithm GenerateAlgorithm(string password, CipherType type = CipherType.AES256)
        {
            // This overload defaults to a null salt and 111 iterations. Changing either changes
            // every key derived from a given password.
            return GenerateAlgorithm(password, null, 111, type);
        }
        
        /// <summary>
        /// Generates an encryption algorithm of the specified type keyed from the password and salt.
        /// </summary>
        /// <param name="password">The password used to seed the algorithm.</param>
        /// <param name="salt">The salt used to create the password</param>
        /// <param name="type">Type of cipher to use.</param>
        /// <returns>The keyed symmetric algorithm.</returns>
        public static SymmetricAlgorithm GenerateAlgorithm(string password, ByteArray salt, CipherType type = CipherType.AES256)
        {
            return GenerateAlgorithm(password, salt, 111, type);
        }

        /// <summary>
        /// Generates an encryption algorithm of the specified type, with the password, salt and iterations provided.
        /// </summary>
        /// <param name="password">The password used to seed the algorithm.</param>
        /// <param name="salt">The salt used to create the password</param>
        /// <param name="iterations">Number of iterations to generate the key.</param>
        /// <param name="type">Type of cipher to use.</param>
        /// <returns>The keyed symmetric algorithm.</returns>
        public static SymmetricAlgorithm GenerateAlgorithm(string password, ByteArray salt, int iterations, CipherType type = CipherType.AES256)
        {
            // RijndaelManaged with a 128-bit block is AES.
            RijndaelManaged algorithm = new RijndaelManaged();

            if (type == CipherType.AES256)
            {
                algorithm.IV = new ByteArray(16, 0).Bytes;
                algorithm.BlockSize = 128;
                // KeySize must be set before Key is derived below, since KeySize/8 fixes the
                // derived length.
                algorithm.KeySize = 256; // CipherType.AES256
            }
            else
            {
                // CipherType has a single member, so this branch configures the same AES-256
                // settings.
                algorithm.IV = new ByteArray(16, 0).Bytes;
                algorithm.BlockSize = 128;
                algorithm.KeySize = 256;
            }

            // 256 / 8 = 32 bytes of key are derived.
            algorithm.Key = GenerateKey(password,
                salt, algorithm.KeySize / 8, iterations).Bytes;

            return algorithm;
        }
    }
}
